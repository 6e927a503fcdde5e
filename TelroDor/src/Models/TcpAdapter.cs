/*
 * Connects by TCP to the address UdpAdapter last heard from and reads on a background thread,
 * passing each received chunk to DataReceived. The client field holds the one live connection.
 * Close, a failed write and the read loop all end it through Drop, so only the first of them
 * disposes it. When that first one is the write or the read loop, it reports the end exactly once:
 * an empty DataReceived when the peer closed, CommAdapterError on a failure.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TelroDor.Models
{
    /// <summary>
    /// TCP link to the remote-diagnosis server, the one that answered the broadcast.
    /// </summary>
    public class TcpAdapter : CommAdapter
    {
        /// <summary>
        /// Set by UdpAdapter to the sender of the last datagram it received.
        /// </summary>
        public static IPAddress ServerAddress;

        public static int ServerPort = 9528;

        public static int ConnectTimeoutMs = 3000;

        private TcpClient client;

        /// <summary>
        /// Connects to ServerAddress:ServerPort and starts reading; false if the connection fails.
        /// </summary>
        public override bool Open()
        {
            // Dropping any earlier connection first means its read loop later fails Drop and
            // reports nothing.
            this.Close();
            IPAddress address = ServerAddress;
            if (address == null)
            {
                return false;
            }
            TcpClient tcp = new TcpClient(address.AddressFamily);
            try
            {
                // The connect is given ConnectTimeoutMs; on timeout the client is closed and the
                // pending connect abandoned. A refused connect surfaces from Wait as an exception,
                // handled below.
                if (!tcp.ConnectAsync(address, ServerPort).Wait(ConnectTimeoutMs))
                {
                    tcp.Close();
                    return false;
                }
                NetworkStream stream = tcp.GetStream();
                // The field is set before the thread starts, so the read loop's Drop can find it.
                this.client = tcp;
                Thread thread = new Thread(() => this.ReadLoop(tcp, stream));
                thread.IsBackground = true;
                thread.Start();
                return true;
            }
            catch (Exception)
            {
                this.client = null;
                tcp.Close();
                return false;
            }
        }

        public override void Close()
        {
            // Passing the current value as link drops it only if no other caller has already.
            Drop(ref this.client, this.client);
        }

        public override bool IsOpened()
        {
            return this.client != null;
        }

        public override void WriteData(byte[] data, int offset, int count)
        {
            TcpClient tcp = this.client;
            if (tcp == null)
            {
                return;
            }
            try
            {
                tcp.GetStream().Write(data, offset, count);
            }
            catch (Exception ex)
            {
                // Only the caller whose Drop succeeds reports, so a write failing while the read
                // loop also fails gives one error.
                if (Drop(ref this.client, tcp))
                {
                    this.OnCommAdapterError(ex.Message);
                }
            }
        }

        private void ReadLoop(TcpClient tcp, NetworkStream stream)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    this.OnDataReceived(buffer, count);
                }
                // Read returning 0 means the peer closed the connection, reported as an empty
                // DataReceived.
                if (Drop(ref this.client, tcp))
                {
                    this.OnDataReceived(buffer, 0);
                }
            }
            catch (Exception ex)
            {
                if (Drop(ref this.client, tcp))
                {
                    this.OnCommAdapterError(ex.Message);
                }
            }
        }
    }
}
