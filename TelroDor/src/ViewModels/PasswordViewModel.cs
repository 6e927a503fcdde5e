/*
 * Backs the unlock page. The constructor fixes the texts shown from the values passed in and the
 * kind. The send methods write one command through BleComManager and read the laser's answer from
 * the UsefulInfo messages. Each send sets DeviceInfoViewModel.IsStopImmediately for the duration
 * of SendMessage, which blocks until an answer line arrives or its one-second waits run out.
 */
using System;
using TelroDor.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TelroDor.ViewModels
{
    /// <summary>
    /// The unlock page: shows what is locked and the laser's identity, sends the unlock password.
    /// kind 0: opened from the remaining days; 14: time lock; 1: PD lock; 2..9: temperature 1..8
    /// lock.
    /// </summary>
    public class PasswordViewModel : BaseViewModel
    {
        /// <summary>
        /// Must be set by the page before an OK answer arrives, since SendUnlock pops through it.
        /// </summary>
        public INavigation navigation;
        private readonly BleComManager manager;
        private readonly bool isMainSecret;

        public string HintContent { get; }
        public string AbsoluteTimeStr { get; }
        public string SNNum { get; }
        public string SoftVersion { get; }
        public string PasswordVersion { get; }
        public string StrAPPVersion { get; }
        public bool IsBtnCorrectShow { get; }
        public bool IsBtnTALMShow { get; }

        private string password;
        public string Password
        {
            get { return password; }
            set { SetProperty(ref password, value); }
        }

        public PasswordViewModel(BleComManager manager, string sn, string pn, string pcb, string fpga, string absoluteTime, string remainDays,
            string softVersion, string rfs, string appVersion, bool isMainSecret, int kind, string unlockCount)
        {
            Title = "Password";
            this.manager = manager;
            this.isMainSecret = isMainSecret;
            SNNum = sn;
            AbsoluteTimeStr = absoluteTime;
            SoftVersion = softVersion;
            StrAPPVersion = appVersion;
            PasswordVersion = DeviceInfoViewModel.g_PasswordVer;
            IsBtnCorrectShow = DeviceInfoViewModel.IsEquipmentMode;
            // The TALM release button is offered only for the temperature locks.
            IsBtnTALMShow = kind >= 2 && kind <= 9;
            // Example: kind 3 falls through to the last branch and reads "Temperature 2 continuous
            // alarm lock machine", since the text shows kind - 1.
            if (kind == 0)
                HintContent = "Remaining days: " + remainDays;
            else if (kind == 14)
                HintContent = "Time lock machine, please enter the unlock password";
            else if (kind == 1)
                HintContent = "PD continuous fault lockup, please enter the unlock password";
            else
                HintContent = string.Format("Temperature {0} continuous alarm lock machine (unlock count: {1}), please enter the unlock password", kind - 1, unlockCount);
        }

        public void SendPassword()
        {
            // isMainSecret chooses which password command the laser receives.
            SendUnlock(isMainSecret ? "WPWD " : "WKEY ");
        }

        public void ReleaseTALM()
        {
            SendUnlock("WTALM ");
        }

        /// <summary>
        /// Sends the phone's time (UTC+8) in the laser's RATIME order: yy MM dd HH mm ss.
        /// </summary>
        public void CorrectTime()
        {
            DeviceInfoViewModel.IsStopImmediately = true;
            // Example: a UTC time of 06:30:00 is sent as 14 30 00 in the last three fields. Adding
            // 8 hours past midnight also moves the date fields to the next day.
            manager.SendMessage("WATIME " + DateTime.UtcNow.AddHours(8).ToString("yy MM dd HH mm ss"));
            DeviceInfoViewModel.IsStopImmediately = false;
        }

        /// <summary>
        /// Sends the typed password after the command and shows the laser's verdict; OK leaves the
        /// page. An empty password sends nothing.
        /// </summary>
        private async void SendUnlock(string commandHead)
        {
            if (string.IsNullOrEmpty(Password))
            {
                App.gUserDialogs.Toast("Password cannot be empty！", TimeSpan.FromSeconds(1));
                return;
            }
            string command = commandHead + Password;
            string answer = null;
            // The subscription must exist before sending, because answer lines are published on
            // the notifying thread while SendMessage is still waiting. The null check keeps only
            // the first line that matches the command.
            MessagingCenter.Subscribe<BleComManager, ProtocolItem>(this, "UsefulInfo", (obj, item) =>
            {
                if (item.para == command && answer == null)
                    answer = item.value;
            });
            DeviceInfoViewModel.IsStopImmediately = true;
            manager.SendMessage(command);
            DeviceInfoViewModel.IsStopImmediately = false;
            // A line that arrives after SendMessage returns is no longer captured and counts as no
            // answer.
            MessagingCenter.Unsubscribe<BleComManager, ProtocolItem>(this, "UsefulInfo");

            // Only the exact answer "OK" unlocks; any other line, or none, is shown in the error
            // alert.
            if (answer == "OK")
            {
                App.gUserDialogs.Toast("Unlock successful！", TimeSpan.FromSeconds(1));
                DeviceInfoViewModel.isSecretShow = false;
                await navigation.PopAsync();
            }
            else
            {
                await App.gUserDialogs.AlertAsync("Password error！(" + (answer ?? "no answer") + ")", "Notice", "OK");
            }
        }

        public void OnSNNumTapped(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(SNNum))
            {
                // The copy is not awaited, so the notice can appear before the clipboard is
                // written.
                Clipboard.SetTextAsync(SNNum);
                App.gUserDialogs.AlertAsync("The SN has been copied", "Notice", "OK");
            }
        }
    }
}
