// Stand-in devices in range of the stand-in radio: the laser, whose serial service has one
// characteristic (written to, notifies) in front of StandInLaser, and a headset with no services.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.StandIn
{
    internal sealed class StandInDevice : IDevice
    {
        private readonly StandInSerialService serial;
        private volatile bool isConnected;

        public StandInDevice(Guid id, string name, bool isLaser)
        {
            Id = id;
            Name = name;
            if (isLaser)
            {
                serial = new StandInSerialService(this);
            }
        }

        public Guid Id { get; }

        public string Name { get; }

        internal bool IsConnected
        {
            get { return isConnected; }
        }

        /// <summary>
        /// Services are found only on a connected device.
        /// </summary>
        public Task<IService> GetServiceAsync(Guid id)
        {
            IService found = null;
            if (isConnected && serial != null && id == StandInLaser.SerialService)
            {
                found = serial;
            }
            return Task.FromResult(found);
        }

        internal void SetConnected(bool connected)
        {
            isConnected = connected;
            if (!connected && serial != null)
            {
                serial.Characteristic.Stop();
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal sealed class StandInSerialService : IService
    {
        public StandInSerialService(StandInDevice device)
        {
            Characteristic = new StandInSerialCharacteristic(device);
        }

        internal StandInSerialCharacteristic Characteristic { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            ICharacteristic found = id == StandInLaser.SerialCharacteristic ? Characteristic : null;
            return Task.FromResult(found);
        }
    }

    /// <summary>
    /// Takes ASCII command lines ending CR LF and notifies the laser's answer lines, each ending
    /// CR LF, in pieces of at most 20 bytes, in order, from one worker thread.
    /// </summary>
    internal sealed class StandInSerialCharacteristic : ICharacteristic
    {
        /// <summary>
        /// Each answer line is cut into notifications of at most 20 bytes, the payload that fits a
        /// default 23-byte ATT MTU. Plugin.BLE itself does not cut or join notifications; it passes
        /// on each value the peripheral sends. A reader must therefore join the pieces and split
        /// them on CR LF, because one line can arrive as several events.
        /// </summary>
        private const int PieceSize = 20;
        private static readonly TimeSpan LineDelay = TimeSpan.FromMilliseconds(2);

        private readonly StandInDevice device;
        private readonly object gate = new object();
        private readonly StringBuilder received = new StringBuilder();
        private readonly BlockingCollection<Piece> outgoing = new BlockingCollection<Piece>();
        private Thread worker;
        private bool notifying;
        private int session;
        private volatile byte[] value = new byte[0];

        public StandInSerialCharacteristic(StandInDevice device)
        {
            this.device = device;
        }

        public byte[] Value
        {
            get { return value; }
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task StartUpdatesAsync()
        {
            lock (gate)
            {
                if (!device.IsConnected)
                {
                    return Task.FromException(new Exception("Device not connected: " + device.Name));
                }
                notifying = true;
                if (worker == null)
                {
                    worker = new Thread(Run);
                    worker.IsBackground = true;
                    worker.Name = "Stand-in laser notifications";
                    worker.Start();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false when the device is not connected. Answers are only queued here; the
        /// worker thread sends them.
        /// </summary>
        public Task<bool> WriteAsync(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            lock (gate)
            {
                if (!device.IsConnected)
                {
                    return Task.FromResult(false);
                }
                received.Append(Encoding.ASCII.GetString(data));
                string text = received.ToString();
                int start = 0;
                int end;
                while ((end = text.IndexOf("\r\n", start, StringComparison.Ordinal)) >= 0)
                {
                    string command = text.Substring(start, end - start);
                    start = end + 2;
                    foreach (string line in StandInLaser.Answer(command))
                    {
                        Queue(line);
                    }
                }
                received.Remove(0, start);
            }
            return Task.FromResult(true);
        }

        // Disconnected: notifications stop, and what was queued or half written is dropped.
        internal void Stop()
        {
            lock (gate)
            {
                notifying = false;
                session++;
                received.Clear();
            }
        }

        // Call with the gate held.
        private void Queue(string line)
        {
            if (!notifying)
            {
                return;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            for (int offset = 0; offset < bytes.Length; offset += PieceSize)
            {
                int count = Math.Min(PieceSize, bytes.Length - offset);
                byte[] piece = new byte[count];
                Array.Copy(bytes, offset, piece, 0, count);
                outgoing.Add(new Piece(session, piece, offset == 0));
            }
        }

        private void Run()
        {
            foreach (Piece piece in outgoing.GetConsumingEnumerable())
            {
                if (piece.LineStart)
                {
                    Thread.Sleep(LineDelay);
                }
                lock (gate)
                {
                    if (!notifying || piece.Session != session)
                    {
                        continue;
                    }
                }
                value = piece.Bytes;
                try
                {
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[ble] a ValueUpdated handler threw: " + ex);
                }
            }
        }

        private sealed class Piece
        {
            public Piece(int session, byte[] bytes, bool lineStart)
            {
                Session = session;
                Bytes = bytes;
                LineStart = lineStart;
            }

            public int Session { get; }
            public byte[] Bytes { get; }
            public bool LineStart { get; }
        }
    }
}
