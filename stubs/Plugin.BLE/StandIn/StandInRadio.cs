// Stand-in radio: the phone's Bluetooth as the replacement for Plugin.BLE sees it. It can be switched
// off and on, scans the two devices in range (the stand-in laser and a headset) and keeps the
// connections. Nothing here touches a real radio or the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.StandIn
{
    /// <summary>
    /// What the phone stand-in and the tests use to drive the radio.
    /// </summary>
    public static class StandInRadio
    {
        internal static readonly StandInBluetoothLE Radio = new StandInBluetoothLE();

        /// <summary>
        /// Switches the phone's Bluetooth. Off: every connected device is lost
        /// (DeviceConnectionLost, "Bluetooth turned off"), a scan stops, then StateChanged.
        /// On: StateChanged. The events are raised on the calling thread, in that order,
        /// before this returns. Switching to the state it already has does nothing.
        /// </summary>
        public static void SetOn(bool on)
        {
            Radio.SetOn(on);
        }
    }

    internal sealed class StandInBluetoothLE : IBluetoothLE
    {
        private readonly object gate = new object();
        private readonly StandInAdapter adapter;
        private volatile bool isOn = true;

        public StandInBluetoothLE()
        {
            adapter = new StandInAdapter(this);
        }

        public bool IsOn
        {
            get { return isOn; }
        }

        public IAdapter Adapter
        {
            get { return adapter; }
        }

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        internal void SetOn(bool on)
        {
            lock (gate)
            {
                if (on == isOn)
                {
                    return;
                }
                isOn = on;
                if (!on)
                {
                    adapter.LoseAllConnections("Bluetooth turned off");
                    adapter.StopScanningForDevicesAsync();
                }
                StateChanged?.Invoke(this, new BluetoothStateChangedArgs());
            }
        }
    }

    internal sealed class StandInAdapter : IAdapter
    {
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan DiscoveryGap = TimeSpan.FromMilliseconds(20);
        private static readonly TimeSpan ConnectTime = TimeSpan.FromMilliseconds(50);

        private readonly object gate = new object();
        private readonly StandInBluetoothLE radio;
        private readonly List<StandInDevice> inRange = new List<StandInDevice>();
        private readonly List<StandInDevice> connected = new List<StandInDevice>();
        private CancellationTokenSource scanStop;
        private TaskCompletionSource<bool> scanDone;

        public StandInAdapter(StandInBluetoothLE radio)
        {
            this.radio = radio;
            inRange.Add(new StandInDevice(StandInLaser.DeviceId, StandInLaser.DeviceName, true));
            inRange.Add(new StandInDevice(new Guid("00000000-0000-0000-0000-a0b1c2d3e4f5"), "Headset", false));
        }

        public bool IsScanning
        {
            get
            {
                lock (gate)
                {
                    return scanStop != null;
                }
            }
        }

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get
            {
                lock (gate)
                {
                    return connected.Cast<IDevice>().ToList();
                }
            }
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        /// <summary>
        /// Scans for about two seconds; the task completes when the scan ends (by itself or by
        /// StopScanningForDevicesAsync). A scan already running is ended and a new one starts.
        /// With the radio off nothing is scanned.
        /// </summary>
        public Task StartScanningForDevicesAsync()
        {
            CancellationTokenSource stop;
            TaskCompletionSource<bool> done;
            lock (gate)
            {
                EndScan();
                if (!radio.IsOn)
                {
                    return Task.CompletedTask;
                }
                stop = scanStop = new CancellationTokenSource();
                done = scanDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            var thread = new Thread(() => RunScan(stop, done));
            thread.IsBackground = true;
            thread.Name = "Stand-in BLE scan";
            thread.Start();
            return done.Task;
        }

        public Task StopScanningForDevicesAsync()
        {
            lock (gate)
            {
                EndScan();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fails when the radio is off or the device is not one of the stand-in devices.
        /// Connecting to the headset works; it just has no serial service.
        /// </summary>
        public async Task ConnectToDeviceAsync(IDevice device)
        {
            var target = device as StandInDevice;
            if (target == null || !inRange.Contains(target))
            {
                throw new ArgumentException("Unknown device: " + (device == null ? "null" : device.Name));
            }
            if (!radio.IsOn)
            {
                throw new Exception("Bluetooth is off, cannot connect to " + target.Name);
            }
            await Task.Delay(ConnectTime).ConfigureAwait(false);
            lock (gate)
            {
                if (!radio.IsOn)
                {
                    throw new Exception("Bluetooth is off, cannot connect to " + target.Name);
                }
                if (!connected.Contains(target))
                {
                    connected.Add(target);
                    target.SetConnected(true);
                }
            }
        }

        /// <summary>
        /// Marks the device disconnected and raises DeviceDisconnected on a background thread;
        /// the task completes when the handlers have run. Does nothing for a device that is not
        /// connected.
        /// </summary>
        public Task DisconnectDeviceAsync(IDevice device)
        {
            var target = device as StandInDevice;
            lock (gate)
            {
                if (target == null || !connected.Remove(target))
                {
                    return Task.CompletedTask;
                }
                target.SetConnected(false);
            }
            return Task.Run(() => DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = target }));
        }

        internal void LoseAllConnections(string message)
        {
            List<StandInDevice> lost;
            lock (gate)
            {
                lost = new List<StandInDevice>(connected);
                connected.Clear();
                foreach (var device in lost)
                {
                    device.SetConnected(false);
                }
            }
            foreach (var device in lost)
            {
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device, ErrorMessage = message });
            }
        }

        private void RunScan(CancellationTokenSource stop, TaskCompletionSource<bool> done)
        {
            foreach (var device in inRange)
            {
                if (stop.Token.WaitHandle.WaitOne(DiscoveryGap))
                {
                    break;
                }
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
            }
            stop.Token.WaitHandle.WaitOne(ScanTime);
            lock (gate)
            {
                if (scanStop == stop)
                {
                    EndScan();
                }
            }
            done.TrySetResult(true);
        }

        // Call with the gate held.
        private void EndScan()
        {
            if (scanStop != null)
            {
                scanStop.Cancel();
                scanDone.TrySetResult(true);
                scanStop = null;
                scanDone = null;
            }
        }
    }
}
