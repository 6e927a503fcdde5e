using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Plugin.BLE.StandIn;
using TelroDor.Models;
using TelroDor.Phone;
using Xunit;

namespace TelroDor.Tests
{
    public class AlarmTests : AppTest
    {
        public AlarmTests(AppFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void Refresh_turns_the_next_fault_state_into_one_line()
        {
            Connect();
            Do("tab 4");
            Touch("Refresh");
            WaitScreen("No fault");
            // The refresh line is expected to start with the date as UTC plus eight hours,
            // formatted yyyy/MM/dd and followed by a space.
            Assert.Contains(DateTime.UtcNow.AddHours(8).ToString("yyyy/MM/dd "), Screen());

            // Two values in one RFS reading are expected to give two texts on one line, each ended
            // by a semicolon.
            StandInLaser.Set("RFS", "10 12");
            Touch("Refresh");
            WaitScreen("Water cooler fault;QBH fault;");
        }

        [Fact]
        public void Reset_clears_the_lasers_faults()
        {
            StandInLaser.Set("RFS", "10");
            Connect();
            Do("tab 4");
            Touch("Reset");
            // Reset is checked only on the laser side: the RFS reading that was set to 10 must
            // come back as 0.
            WaitFor(() => StandInLaser.Readings["RFS"] == "0");
        }

        [Fact]
        public void Free_command_logs_the_answer_and_checks_the_command()
        {
            Do("tab 4");
            Touch("Send command");
            // Before Connect the command is refused with an error that is printed to the log, not
            // shown on the screen.
            WaitPrinted("[error] ERROR: Laser not connected！");

            Do("tab 1");
            Connect();
            Do("tab 4");
            Type("Enter command", "RSN");
            Touch("Send command");
            WaitScreen("RSN:" + SN);

            // The empty, unknown and ZMKM commands are each checked only by the message printed
            // for them.
            Type("Enter command", "");
            Touch("Send command");
            WaitPrinted("Command cannot be empty！");
            Type("Enter command", "XYZ");
            Touch("Send command");
            WaitPrinted("Illegal Command！");
            Type("Enter command", "ZMKM");
            Touch("Send command");
            WaitPrinted("The door is open^_^");
        }

        [Fact]
        public async Task Live_loop_logs_the_identity_once_sends_one_record_then_the_ticked_readings()
        {
            // Binding the app's broadcast port (19527 under AppFixture) before connecting lets the
            // test catch the datagrams the live loop sends.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, UdpAdapter.BroadcastPort)))
            {
                Connect();
                Do("tab 4");
                // The box after the PD label is the one of A (RI).
                Touch("PD  (14)", "CheckBox");
                Touch("Live Status(ON)");
                WaitScreen("RPD:", 10);
                var log = Screen();
                foreach (var line in new[] { "RSN:" + SN, "RPN:FL-1000W", "RPCB:230", "RSWV:V1.2.3", "RFPGA:V1.0.5", "RFS:0", "RFRAM:99", "RATIME:", "DTTIME:", "RT:25.1 26.3 24.8" })
                    Assert.Contains(line, log);
                Assert.DoesNotContain("RI:", Screen());

                string record = null;
                // Other datagrams on the port are skipped until one starts with LaserLog, and each
                // receive is capped at five seconds.
                while (record == null || !record.StartsWith("LaserLog"))
                {
                    var received = await server.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
                    record = Encoding.UTF8.GetString(received.Buffer);
                }
                Assert.Contains("$SN:" + SN + "$PN:FL-1000W$PCB:230$", record);

                Touch("Live Status(OFF)");
                Touch("PD  (14)", "CheckBox");
                // With Live Status off, the screen length is taken once the loop has settled and
                // must not grow over the next second, so no further readings are being logged.
                PhoneHost.Loop.Settle(600);
                int length = Screen().Length;
                PhoneHost.Loop.Settle(1000);
                Assert.Equal(length, Screen().Length);
            }
        }
    }
}
