using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelroDor.Models
{
    /// <summary>
    /// UDP link: broadcasts the heartbeat and the log records, and hears the server that answers.
    /// </summary>
    public class UdpAdapter : CommAdapter
    {
        /// <summary>
        /// Where broadcasts go; stand-ins and tests set it to 127.0.0.1.
        /// </summary>
        public static string BroadcastAddress = "255.255.255.255";

        public static int BroadcastPort = 9527;

        private UdpClient client;

        /// <summary>
        /// Binds to an ephemeral local port and starts listening; false on failure.
        /// </summary>
        public override bool Open()
        {
            this.Close();
            try
            {
                UdpClient udp = new UdpClient(0);
                udp.EnableBroadcast = true;
                this.client = udp;
                Thread thread = new Thread(this.ReceiveLoop);
                thread.IsBackground = true;
                thread.Start(udp);
                return true;
            }
            catch (Exception)
            {
                this.Close();
                return false;
            }
        }

        public override void Close()
        {
            Drop(ref this.client, this.client);
        }

        public override bool IsOpened()
        {
            return this.client != null;
        }

        /// <summary>
        /// Sends the text to BroadcastAddress:BroadcastPort, from the open socket if there is one.
        /// </summary>
        public void Broadcast(string text)
        {
            this.WriteData(text);
        }

        public override void WriteData(byte[] data, int offset, int count)
        {
            UdpClient udp = this.client;
            UdpClient temp = null;
            try
            {
                if (udp == null)
                {
                    temp = udp = new UdpClient(0);
                    udp.EnableBroadcast = true;
                }
                IPEndPoint target = new IPEndPoint(IPAddress.Parse(BroadcastAddress), BroadcastPort);
                udp.Client.SendTo(data, offset, count, SocketFlags.None, target);
            }
            catch (Exception)
            {
                // A datagram that cannot go is left to the next one.
            }
            finally
            {
                temp?.Close();
            }
        }

        private void ReceiveLoop(object state)
        {
            UdpClient udp = (UdpClient)state;
            while (true)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref from);
                    TcpAdapter.ServerAddress = from.Address;
                    this.OnDataReceived(data, data.Length);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset && this.client == udp)
                {
                    // Windows reports an unanswered earlier send here; the socket is still usable.
                }
                catch (Exception ex)
                {
                    if (Drop(ref this.client, udp))
                    {
                        this.OnCommAdapterError(ex.Message);
                    }
                    return;
                }
            }
        }
    }
}
