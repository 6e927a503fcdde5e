using Plugin.BLE.StandIn;
using Xunit;

namespace TelroDor.Tests
{
    public class DeviceStatusTests : AppTest
    {
        public DeviceStatusTests(AppFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void Launch_shows_the_four_tabs()
        {
            var screen = Screen();
            // The angle brackets mark the selected tab.
            Assert.Contains("<1 Device status>  2 Other status   3 I/O status   4 Alarm", screen);
            Assert.Contains("bluetoothoff.png", screen);
        }

        [Fact]
        public void Scan_lists_the_devices_in_range_and_bluetooth_off_gives_its_alert()
        {
            Touch("bluetoothoff.png");
            // The wait is for Headset because the list is expected to hold both it and the laser,
            // and after the pull gesture both must still show.
            WaitScreen("Headset");
            Assert.Contains("== Laser List (back) ==", Screen());
            Assert.Contains("BWT-LASER-01", Screen());
            Touch("List", how: "pull");
            Assert.Contains("Headset", Screen());

            // Turning the radio off while the list is open is expected to return to Device status,
            // and a second scan then only prints the alert.
            StandInRadio.SetOn(false);
            WaitScreen("== Device status ==");
            Touch("bluetoothoff.png");
            WaitPrinted("Bluetooth not turned on");
        }

        [Fact]
        public void Connect_fills_the_identity_and_polls_every_two_seconds()
        {
            Connect();
            var screen = Screen();
            Assert.Contains("== Device status ==", screen);
            // The number in parentheses follows the Typeface setting, 17 after picking 1 and 22
            // after picking 2, as SettingsTests checks.
            Assert.Contains("PN:  (17) | FL-1000W", screen);
            Assert.Contains("SN:  (17) | " + SN, screen);
            Assert.Contains("MCU ver:  (17) | V1.2.3", screen);
            StandInLaser.Set("RCPR", "70");
            // A reading of 70 is expected to show as a progress value of 0.70, and the five-second
            // wait covers more than one two-second poll.
            WaitScreen("ProgressBar: 0.70", 5);
        }

        [Fact]
        public void A_device_that_is_not_a_laser_gives_an_error_and_the_list_stays()
        {
            Touch("bluetoothoff.png");
            WaitScreen("Headset");
            Touch("Headset");
            WaitPrinted("[error] Connection failed");
            Assert.Contains("== Laser List (back) ==", Screen());
            Do("back");
            Assert.Contains("bluetoothoff.png", Screen());
        }

        [Fact]
        public void The_three_status_tabs_follow_the_laser()
        {
            // RLOCK 12 replaces the 30Days that Connect waits for, so this test connects by hand
            // and waits for 12Days instead.
            StandInLaser.Set("RLOCK", "12");
            StandInLaser.Set("RHUMI", "0 61");
            StandInLaser.Set("RT", "30.5 31.5 32.5");
            StandInLaser.Set("REXSIG", "0 1 1234");
            StandInLaser.Set("RRV", "2");
            Touch("bluetoothoff.png");
            WaitScreen("BWT-LASER-01");
            Touch("BWT-LASER-01");
            WaitScreen("12Days");

            Do("tab 2");
            // With RT set to three values only three temperatures show, the water temperature is
            // expected to repeat the third, and RRV 2 is expected to show as a frequency of 2000.
            WaitScreen("Humidity:  (17) | 61");
            var other = Screen();
            Assert.Contains("Temperature 3:  (17) | 32.5", other);
            Assert.DoesNotContain("Temperature 4", other);
            Assert.Contains("Water temperature:  (17) | 32.5", other);
            Assert.Contains("Frequency:  (17) | 2000", other);

            Do("tab 3");
            var io = Screen();
            Assert.Contains("AD value:  (17) | 1234", io);
            Assert.Contains("PWM:  (17) | True", io);
            Touch("Red light status");
            WaitPrinted("External control signal low red light mode");
        }

        [Fact]
        public void The_alarm_row_opens_the_alarm_tab_only_while_the_alarm_light_is_on()
        {
            Connect();
            // Before any fault, tapping the alarm row leaves the tab unchanged; an RFS of 10
            // lights the alarm, and the same tap then opens tab 4.
            Touch("alarmoff.png", "(tap)");
            Assert.Contains("<1 Device status>", Screen());

            StandInLaser.Set("RFS", "10");
            WaitScreen("alarmon.png");
            Touch("alarmon.png", "(tap)");
            Assert.Contains("<4 Alarm>", Screen());
        }

        [Fact]
        public void Disconnect_by_button_background_and_bluetooth_off_clears_everything()
        {
            Connect();
            Touch("bluetoothon.png");
            WaitScreen("bluetoothoff.png");
            Assert.DoesNotContain(SN, Screen());

            // Going home while Settings is open is expected to end the link: the power mode falls
            // back to Unknown, commands are refused, and after back the SN is gone.
            Connect();
            OpenSettings();
            Do("home");
            WaitScreen("Power mode  (17)\nUnknown");
            Assert.DoesNotContain("Set power", Screen());
            Touch("Send command");
            WaitPrinted("[error] ERROR: Laser not connected！");
            Do("back");
            Assert.DoesNotContain(SN, Screen());
            Do("home");
            Assert.DoesNotContain("Laser List", Screen());

            Connect();
            // Turning the radio off while the laser is connected is expected to end the link in
            // the same way.
            StandInRadio.SetOn(false);
            WaitScreen("bluetoothoff.png");
            Do("tab 4");
            Touch("Refresh");
            WaitPrinted("[error] ERROR: Laser not connected！");
        }
    }
}
