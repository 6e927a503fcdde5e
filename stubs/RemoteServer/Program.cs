// A stand-in for the server that commands the laser remotely (remote diagnosis).
// It hears the app's UDP datagrams on 127.0.0.1 (heartbeats "...FiberLasers <SN>" and "LaserLog$SN:..."
// records) and prints them, answers a heartbeat with "Connect <SN>", then takes the app's TCP link:
// each line typed on stdin goes to the app as a command (CR LF appended) and the answers are printed.
// `quit` ends. Usage: dotnet run --project stubs/RemoteServer [--udp PORT] [--tcp PORT]
// (defaults 9527 and 9528, as UdpAdapter.BroadcastPort and TcpAdapter.ServerPort). Binds to 127.0.0.1 only.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RemoteServer
{
    public static class Program
    {
        private static readonly object Gate = new object();
        private static TcpClient client;

        public static int Main(string[] args)
        {
            int udpPort = 9527;
            int tcpPort = 9528;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--udp" && i + 1 < args.Length)
                {
                    udpPort = int.Parse(args[++i]);
                }
                else if (args[i] == "--tcp" && i + 1 < args.Length)
                {
                    tcpPort = int.Parse(args[++i]);
                }
                else
                {
                    Console.Error.WriteLine("usage: RemoteServer [--udp PORT] [--tcp PORT]");
                    return 2;
                }
            }

            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            TcpListener listener = new TcpListener(IPAddress.Loopback, tcpPort);
            listener.Start();
            new Thread(() => UdpLoop(udp)) { IsBackground = true }.Start();
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
            Console.WriteLine("listening: udp 127.0.0.1:{0}, tcp 127.0.0.1:{1}", udpPort, tcpPort);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                {
                    break;
                }
                TcpClient current;
                lock (Gate)
                {
                    current = client;
                }
                if (current == null)
                {
                    Console.WriteLine("not connected");
                    continue;
                }
                try
                {
                    byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
                    current.GetStream().Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("send failed: " + ex.Message);
                }
            }

            listener.Stop();
            udp.Close();
            lock (Gate)
            {
                client?.Close();
            }
            return 0;
        }

        private static void UdpLoop(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = udp.Receive(ref from);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                string text = Encoding.UTF8.GetString(data);
                Console.WriteLine("udp {0}: {1}", from, Show(text));
                string trimmed = text.Trim();
                int space = trimmed.LastIndexOf(' ');
                if (!trimmed.StartsWith("LaserLog") && space >= 0 && space < trimmed.Length - 1)
                {
                    string answer = "Connect " + trimmed.Substring(space + 1);
                    byte[] reply = Encoding.UTF8.GetBytes(answer);
                    try
                    {
                        udp.Send(reply, reply.Length, from);
                        Console.WriteLine("answered: " + answer);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("answer failed: " + ex.Message);
                    }
                }
            }
        }

        private static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient accepted;
                try
                {
                    accepted = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (Gate)
                {
                    client?.Close();
                    client = accepted;
                }
                Console.WriteLine("connected");
                new Thread(() => ReadLoop(accepted)) { IsBackground = true }.Start();
            }
        }

        private static void ReadLoop(TcpClient tcp)
        {
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = tcp.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Console.WriteLine("received: " + Show(Encoding.UTF8.GetString(buffer, 0, count)));
                }
            }
            catch (Exception)
            {
            }
            lock (Gate)
            {
                if (client == tcp)
                {
                    client = null;
                }
            }
            tcp.Close();
            Console.WriteLine("disconnected");
        }

        /// <summary>
        /// The text on one line, with CR and LF made visible.
        /// </summary>
        private static string Show(string text)
        {
            return text.Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
