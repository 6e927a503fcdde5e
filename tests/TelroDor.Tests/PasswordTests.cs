/*
 * Tests of the password page, which is reached by tapping the remaining-days text or pushed by a
 * lock fault, and of the clock correction it offers. They check the messages printed for empty and
 * refused passwords, that Cancel cannot leave the pushed page, and that the laser's RATIME reading
 * takes the phone's time.
 */
using System;
using Plugin.BLE.StandIn;
using Xunit;

namespace TelroDor.Tests
{
    public class PasswordTests : AppTest
    {
        public PasswordTests(AppFixture fixture) : base(fixture)
        {
        }

        private static void OpenByTap()
        {
            Connect();
            Touch("30Days");
            WaitScreen("== Password (back) ==");
        }

        [Fact]
        public void Opened_by_tap_sends_the_password_and_shows_the_refusal()
        {
            OpenByTap();
            var screen = Screen();
            Assert.Contains("Remaining days: 30", screen);
            // The SN row has its own tap element [1], and the MCU version row adds a (V5) label.
            Assert.Contains("SN：  (22) | [1] (tap) " + SN, screen);
            Assert.Contains("MCU ver：  (22) | V1.2.3  (22) | (V5)", screen);

            Touch("Button: OK");
            WaitPrinted("Password cannot be empty！");
            Type("Password：", "1234");
            Touch("Button: OK");
            WaitPrinted("Password error！(ERROR)");
            Assert.Contains("== Password (back) ==", Screen());

            Touch("Button: Cancel");
            WaitScreen("== Device status ==");
        }

        [Fact]
        public void A_temperature_lock_pushes_the_page_for_good_and_the_release_is_refused()
        {
            Connect();
            // An RFS of 140 is expected to push the page without back, so Cancel leaves it open.
            // The test clears RFS and turns the radio off so that Dispose, which only goes back
            // from pages marked (back), can still reach Device status.
            StandInLaser.Set("RFS", "140");
            WaitScreen("Temperature 1 continuous alarm lock machine (unlock count: 3)");
            Assert.Contains("== Password ==", Screen());
            Touch("Button: Cancel");
            Assert.Contains("== Password ==", Screen());

            Type("Password：", "5678");
            Touch("Release the alarm lock");
            WaitPrinted("Password error！(ERROR)");
            Assert.Contains("== Password ==", Screen());

            StandInLaser.Set("RFS", "0");
            StandInRadio.SetOn(false);
            WaitScreen("== Device status ==");
        }

        [Fact]
        public void Correct_time_sets_the_lasers_clock_to_the_phones()
        {
            Connect();
            Do("tab 4");
            // The Correct absolute time button is expected only after ZMKM has been sent from the
            // Alarm tab.
            Type("Enter command", "ZMKM");
            Touch("Send command");
            Do("tab 1");
            Touch("30Days");
            WaitScreen("Correct absolute time");
            Touch("Correct absolute time");
            // Only the time down to the minute is compared, in the yy MM dd HH mm form of the
            // RATIME reading, taken as UTC plus eight hours.
            WaitFor(() => StandInLaser.Readings["RATIME"].StartsWith(DateTime.UtcNow.AddHours(8).ToString("yy MM dd HH mm")));
            Touch("Button: Cancel");
        }
    }
}
