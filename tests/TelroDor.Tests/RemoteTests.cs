using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Plugin.BLE.StandIn;
using TelroDor.Models;
using Xunit;

namespace TelroDor.Tests
{
    /// <summary>
    /// The test plays the remote-diagnosis server on 127.0.0.1.
    /// </summary>
    public class RemoteTests : AppTest
    {
        public RemoteTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The answer is whatever one Read returns, at most 256 bytes decoded as ASCII, and
        /// ReadTimeout makes a missing answer throw after five seconds.
        /// </summary>
        private static string Ask(NetworkStream link, string command)
        {
            var bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            link.Write(bytes, 0, bytes.Length);
            var answer = new byte[256];
            link.ReadTimeout = 5000;
            return Encoding.ASCII.GetString(answer, 0, link.Read(answer, 0, answer.Length));
        }

        [Fact]
        public async Task Heartbeat_brings_the_link_whose_commands_reach_the_laser()
        {
            // The listener is started before the heartbeat reply goes out so that the later accept
            // finds the app's link, and finally stops it even when an assert fails.
            var listener = new TcpListener(IPAddress.Loopback, TcpAdapter.ServerPort);
            listener.Start();
            try
            {
                using (var heartbeats = new UdpClient(new IPEndPoint(IPAddress.Loopback, UdpAdapter.BroadcastPort)))
                {
                    // A disconnect stops the heartbeat until the next laser's SN is known.
                    Connect();
                    Touch("bluetoothon.png");
                    WaitScreen("bluetoothoff.png");
                    var next = heartbeats.ReceiveAsync();
                    // Thirty-three seconds without a datagram after disconnecting shows that
                    // heartbeats stop. The pending receive is kept and awaited after Connect, so
                    // no datagram is missed between the two waits.
                    Assert.False(next.Wait(TimeSpan.FromSeconds(33)), "a heartbeat while no laser is connected");
                    Connect();
                    UdpReceiveResult beat;
                    do
                    {
                        beat = await next.WaitAsync(TimeSpan.FromSeconds(40));
                        next = heartbeats.ReceiveAsync();
                    }
                    while (!Encoding.UTF8.GetString(beat.Buffer).EndsWith(" " + SN + "\r\n"));
                    var reply = Encoding.ASCII.GetBytes("Connect " + SN);
                    // The reply goes back to the endpoint the heartbeat came from.
                    heartbeats.Send(reply, reply.Length, beat.RemoteEndPoint);
                }

                using (var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)))
                {
                    var link = client.GetStream();
                    Assert.Equal(SN + "\r\n", Ask(link, "RSN"));
                    Assert.Equal("50\r\n", Ask(link, "RCPR"));
                    // A command the laser leaves unanswered gets an empty line, not the last answer.
                    StandInLaser.Set("RQ", "");
                    Assert.Equal("\r\n", Ask(link, "RQ"));
                    Assert.Equal("ERROR\r\n", Ask(link, "HELLO"));
                }
                // Closing the client at the end of the using block is expected to make the app
                // print the disconnection.
                WaitPrinted("Remote disconnection");
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
