/*
 * Tests of the settings page and its password gate. The static Password shared through AppTest
 * tracks the password the app holds, so every test that changes it must update Password to match,
 * or later OpenSettings calls answer the gate wrongly. The tests in the App collection share one
 * app and do not run in parallel. Answer supplies the dialog replies in the order the gate and the
 * prompts ask for them, before the touch that opens them.
 */
using System.Text.RegularExpressions;
using Plugin.BLE.StandIn;
using Xunit;

namespace TelroDor.Tests
{
    public class SettingsTests : AppTest
    {
        public SettingsTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Backs out of Settings, then disconnects and connects again, so the next touch on
        /// settings.png is expected to ask for the password again.
        /// </summary>
        private static void Reconnect()
        {
            Do("back");
            Touch("bluetoothon.png");
            WaitScreen("bluetoothoff.png");
            Connect();
        }

        [Fact]
        public void The_gate_takes_the_saved_password_offers_a_reset_and_asks_a_new_one_at_first_use()
        {
            Touch("settings.png");
            // Without a laser the settings button only prints an error.
            WaitPrinted("[error] Error: Laser not connected！");

            Connect();
            OpenSettings();
            Reconnect();
            // A wrong password, then no to the reset offer, then the right password opens the
            // page.
            Answer("bad", "no", Password);
            Touch("settings.png");
            WaitScreen("== SettingPage");
            Assert.Contains("Do you want to reset the password", Printed());

            Reconnect();
            // A wrong password and yes reset the password. The next opening takes the first-use
            // path: nope is refused, the initial password is accepted, an empty new one is
            // refused, and pw1 confirmed as pw2 is refused before pw1 is confirmed.
            Answer("bad", "yes");
            Touch("settings.png");
            WaitPrinted("Reset successful！");
            // Mark makes Printed cover only the second opening.
            Mark();
            Answer("nope", App.InitialPassword, "", "pw1", "pw2", "pw1");
            Touch("settings.png");
            WaitScreen("== SettingPage");
            // Password follows the app's new password so that later tests pass the gate.
            Password = "pw1";
            var printed = Printed();
            Assert.Contains("Password error！Please enter the initial password", printed);
            Assert.Contains("Setting password cannot be empty！", printed);
            Assert.Contains("The password is different from before！Please confirm the password", printed);
            Assert.Contains("Change successful！", printed);
        }

        [Fact]
        public void Modulation_frequency_and_duty_cycle_within_the_lasers_bounds()
        {
            Connect();
            OpenSettings();
            Touch("Modulation mode", "Switch");
            WaitScreen("Set frequency");
            // Switching modulation on is read back on the laser as RMMODE 1.
            Assert.Equal("1", StandInLaser.Readings["RMMODE"]);

            Touch("Set frequency");
            WaitPrinted("Please enter a frequency value！");
            // The entry is expected to refuse 7a and stay empty, before any bound check runs.
            Type("Modulation mode", "7a");
            Assert.Contains("[2] Entry: \n", Screen());
            // 6000 is over the bound of 5000 and is refused with the range printed, while 3000
            // reaches RCMF.
            Type("Modulation mode", "6000");
            Touch("Set frequency");
            WaitPrinted("between 0 (excluding) and 5000 (including)");
            Type("Modulation mode", "3000");
            Touch("Set frequency");
            WaitFor(() => StandInLaser.Readings["RCMF"] == "3000");

            // Type takes the first Entry after the Set frequency row, which is the duty cycle
            // entry. 5 is under 10 and refused, and 60 reaches RCDC.
            Type("Set frequency", "5");
            Touch("Set duty cycle");
            WaitPrinted("between 10 (inclusive) and 100 (inclusive)");
            Type("Set frequency", "60");
            Touch("Set duty cycle");
            WaitFor(() => StandInLaser.Readings["RCDC"] == "60");
        }

        [Fact]
        public void Power_mode_and_set_power_from_0_to_105()
        {
            Connect();
            OpenSettings();
            // The first switch turns power mode off on the laser (RPIMODE 0) and hides Set power,
            // and the second switch brings it back.
            Touch("Power mode", "Switch");
            WaitFor(() => StandInLaser.Readings["RPIMODE"] == "0");
            WaitFor(() => !Screen().Contains("Set power"));
            Touch("Power mode", "Switch");
            WaitScreen("Set power");

            // 106 is one over the limit of 105, and 105 itself is accepted.
            Type("Power mode", "106");
            Touch("Set power");
            WaitPrinted("between 0 (inclusive) and 105 (inclusive)");
            Type("Power mode", "105");
            Touch("Set power");
            WaitFor(() => StandInLaser.Readings["RCPR"] == "105");
        }

        [Fact]
        public void Enable_asks_a_sum_then_enables_and_disable_disables()
        {
            Connect();
            OpenSettings();
            Touch("Enable mode", "Switch");
            WaitScreen("Button: Enable");

            // 99 is queued as a wrong sum, so the printed error comes and REN stays 0.
            Answer("99");
            Touch("Button: Enable");
            WaitPrinted("[error] Notice: Verification code result error！");
            Assert.Equal("0", StandInLaser.Readings["REN"]);

            Mark();
            Touch("Button: Enable");
            WaitPrinted(" = (OK/Cancel)");
            // For a prompt such as "3 + 4 = (OK/Cancel)" the two numbers give the reply 7.
            var sum = Regex.Match(Printed(), @"(\d+) \+ (\d+) = ");
            Answer((int.Parse(sum.Groups[1].Value) + int.Parse(sum.Groups[2].Value)).ToString());
            WaitPrinted("Enable Success！");
            Assert.Equal("1", StandInLaser.Readings["REN"]);

            WaitScreen("Button: Disable");
            Touch("Button: Disable");
            WaitPrinted("Disable Success！");
            Assert.Equal("0", StandInLaser.Readings["REN"]);
        }

        [Fact]
        public void Typeface_changes_the_text_size_and_is_kept()
        {
            Connect();
            OpenSettings();
            // Picking 2 is saved under FontSizeSet and sizes labels at 22 on Device status and on
            // the Alarm tab, and picking 1 brings back 17.
            Touch("Typeface", "Picker", "pick", "2");
            Assert.Equal("2", App.UserPreferences.GetString("FontSizeSet"));
            Do("back");
            Assert.Contains("SN:  (22)", Screen());
            Do("tab 4");
            Assert.Contains("(tap)   (22)", Screen());

            Do("tab 1");
            // No answer is given here, because the page is expected to open without the gate while
            // the laser stays connected.
            Touch("settings.png");
            Touch("Typeface", "Picker", "pick", "1");
            Do("back");
            Assert.Contains("SN:  (17)", Screen());
        }

        [Fact]
        public void A_changed_password_opens_the_gate_next_time()
        {
            Connect();
            OpenSettings();
            // The change dialog takes the current password, then an empty one that is refused,
            // then pw2 twice.
            Answer(Password, "", "pw2", "pw2");
            Touch("Change");
            WaitPrinted("Change successful！");
            Assert.Contains("Password cannot be empty！", Printed());
            Password = "pw2";

            Reconnect();
            // After Reconnect only pw2 is answered, which shows that the gate uses the changed
            // password.
            Answer("pw2");
            Touch("settings.png");
            WaitScreen("== SettingPage");
        }

        [Fact]
        public void About_shows_the_licences_and_privacy()
        {
            Connect();
            OpenSettings();
            Touch("About");
            WaitPrinted("Privacy");
            // Acr.UserDialogs is expected among the printed licences.
            Assert.Contains("Acr.UserDialogs", Printed());
        }

        [Fact]
        public void Waveform_and_settings_command()
        {
            Connect();
            OpenSettings();
            // Picking 3 is sent as RWAVE 3 and later shows on tab 2 as the running waveform. The
            // settings command box then takes lowercase wcpr 33, which reaches RCPR.
            Touch("Waveform", "Picker", "pick", "3");
            WaitFor(() => StandInLaser.Readings["RWAVE"] == "3");

            Type("Enter command", "wcpr 33");
            Touch("Send command");
            WaitFor(() => StandInLaser.Readings["RCPR"] == "33");

            Do("back");
            Do("tab 2");
            WaitScreen("Running waveform:  (17) | 3");
        }
    }
}
