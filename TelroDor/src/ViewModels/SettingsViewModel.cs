/*
 * Backs a settings screen for a Bluetooth-connected laser. It checks user input for power,
 * frequency, duty cycle, mode switches, waveform choice, enable/disable and free-form commands,
 * then sends them as text commands through a BleComManager that arrives over MessagingCenter. The
 * power, frequency, duty cycle, mode and enable methods each send a write command followed by a
 * matching read command. The device's replies come back as "UsefulInfo" messages, which the
 * constructor's handler parses to update the bound properties and the static limits. Connection
 * state also arrives by message, and losing the connection clears the entered values. The view
 * model also keeps the font size preference and runs a prompted password change.
 */
using Acr.UserDialogs;
using TelroDor.Extensions;
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TelroDor.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Null until the "bleManager" message arrives; every send below goes through this
        /// instance.
        /// </summary>
        BleComManager manager = null;
        private string strMessage = string.Empty;
        /// <summary>
        /// Holds "Enable" or "Disable". It is the button label and also the laser's last reported
        /// enable state, which OpenLaser reads to choose its action and to judge success.
        /// </summary>
        private string laserBtnContent;
        /// <summary>
        /// Null means the field is blank. ResetParas sets it to null on disconnect, and
        /// PowerSetAsync refuses to send while it is null.
        /// </summary>
        public int? SetPower
        {
            get { return setPower; }
            set
            {
                SetProperty(ref setPower, value);
            }
        }
        public int? SetFrequency
        {
            get { return setFrequency; }
            set
            {
               SetProperty(ref setFrequency, value);
            }
        }
        public int? SetDutyCycle
        {
            get { return setDutyCycle; }
            set
            {
                SetProperty(ref setDutyCycle, value);
            }
        }
        /// <summary>
        /// Nullable so the switch can show no state until the device reports one. The RMMODE reply
        /// sets it to true for "1" and false for "0".
        /// </summary>
        public bool? IsModuleInter
        {
            get { return isModuleInter; }
            set
            {
                // The comparison is on bool?, so changing from null to false also raises a change
                // notification.
                if (value != isModuleInter)
                {
                    isModuleInter = value;
                    OnPropertyChanged("IsModuleInter");
                }
            }
        }
        public bool? IsPowerInter
        {
            get { return isPowerInter; }
            set
            {
                if (value != isPowerInter)
                {
                    isPowerInter = value;
                    OnPropertyChanged("IsPowerInter");
                }
            }
        }
        public bool? IsEnableInter
        {
            get { return isEnableInter; }
            set
            {
                if (value != isEnableInter)
                {
                    isEnableInter = value;
                    OnPropertyChanged("IsEnableInter");
                }
            }
        }
        public string LaserBtnContent
        {
            get { return laserBtnContent; }
            set
            {
                SetProperty(ref laserBtnContent, value);
            }
        }
        public string StrFreeCmd
        {
            get { return strFreeCmd; }
            set
            {
                SetProperty(ref strFreeCmd, value);
            }
        }
        /// <summary>
        /// Starts at 1 when no preference is stored. A real change is broadcast as "FontSizeUpdate"
        /// and saved back as a string; setting the same value does neither.
        /// </summary>
        public int FontSizeSet
        {
            get { return fontSizeSet; }
            set
            {
                if (value != fontSizeSet)
                {
                    SetProperty(ref fontSizeSet, value);
                    MessagingCenter.Send<SettingsViewModel, int>(this, "FontSizeUpdate", value);
                    App.UserPreferences.SetString("FontSizeSet", value.ToString());
                }
            }
        }
        private int? setPower, setFrequency, setDutyCycle;
        private bool? isModuleInter, isPowerInter, isEnableInter;
        private bool isLaserConnected;
        /// <summary>
        /// The DeviceInfoViewModel "LaserConected" message sets this. Each command method checks
        /// the backing field and refuses to send while it is false.
        /// </summary>
        public bool IsLaserConnected {
            get { return isLaserConnected; }
            set
            {
                // Clearing runs before the flag changes, so the inputs are already blank when the
                // disconnected state is announced.
                if (!value)
                    ResetParas();
                SetProperty(ref isLaserConnected, value);
            }
        }
        /// <summary>
        /// Filled in the constructor with the strings "0" through "8", one per selectable waveform
        /// index.
        /// </summary>
        public ObservableCollection<string> WaveformNums;

        /// <summary>
        /// Static, so they are shared by all instances. Both stay 0 until the device answers RCMFH
        /// and RCDCL. With gFreMax at 0, no frequency passes the range check in FrequencySetAsync.
        /// </summary>
        public static int gFreMax = 0, gDutyCycleMin = 0;
        private int fontSizeSet;
        private string strFreeCmd;

        /// <summary>
        /// Goes through the property setters rather than the fields, so each blanked value raises a
        /// change notification.
        /// </summary>
        public void ResetParas()
        {
            SetPower = null;
            SetFrequency=null;
            SetDutyCycle=null;
            IsModuleInter=null;
            IsPowerInter=null;
            IsEnableInter=null;
        }
        /// <summary>
        /// While true, SwitchInterAsync ignores calls, so switch changes made while the page first
        /// loads send nothing.
        /// </summary>
        public bool isFirstShow = true;
        public SettingsViewModel()
        {
            Title = "Settings";
            laserBtnContent = "Enable";
            // Assigned to the field so that startup neither broadcasts nor re-saves the value. A
            // stored value that is not numeric makes int.Parse throw.
            fontSizeSet = string.IsNullOrEmpty(App.UserPreferences.GetString("FontSizeSet"))?1: int.Parse(App.UserPreferences.GetString("FontSizeSet"));
            WaveformNums = new ObservableCollection<string>();
            for (int i = 0; i < 9; i++)
                WaveformNums.Add(i.ToString());
            MessagingCenter.Subscribe<DeviceInfoViewModel, BleComManager>(this, "bleManager", (obj, item) =>
            {
                manager = item;
            });
            // Parses device replies by parameter name. "ERROR" and "No Power" replies are dropped.
            // Each value must match its pattern exactly, so a reply such as "2" for a 0/1 mode
            // leaves the property unchanged.
            MessagingCenter.Subscribe<BleComManager, ProtocolItem>(this, "UsefulInfo", (obj, item) =>
            {
                var ProtocolPara = item.para;
                if (item.value.Equals("ERROR") || item.value.Equals("No Power"))
                    return;
                if (ProtocolPara.Equals("RMMODE"))
                {
                    if (Regex.IsMatch(item.value, "^(0|1)$"))
                    {
                        IsModuleInter = item.value == "0" ? false : true;
                    }
                }
                else if (ProtocolPara.Equals("RENMODE"))
                {
                    if (Regex.IsMatch(item.value, "^(0|1)$"))
                    {
                        IsEnableInter = item.value == "0" ? false : true;
                    }
                }
                else if (ProtocolPara.Equals("RIMODE"))
                {
                    // The reply holds two 0/1 tokens, for example "0 1". Only the second token
                    // sets IsPowerInter, so "0 1" gives true.
                    if (Regex.IsMatch(item.value, "^(0|1) (0|1)$"))
                    {
                        var regs = item.value.Split(' ');
                        if (regs.Length == 2)
                            IsPowerInter = regs[1] == "0" ? false : true;
                    }
                }
                else if (ProtocolPara.Equals("REN"))
                {
                    // This is the read-back that OpenLaser waits for: "1" makes the label
                    // "Disable" and "0" makes it "Enable".
                    if (Regex.IsMatch(item.value, "^(0|1)$"))
                    {
                        if (item.value == "1")
                            LaserBtnContent = "Disable";
                        else if (item.value == "0")
                            LaserBtnContent = "Enable";
                    }
                }
                else if (ProtocolPara.Equals("RCMFH"))
                {
                    // Sets the upper frequency bound used by FrequencySetAsync. A digit string
                    // beyond the int range makes int.Parse throw.
                    if (Regex.IsMatch(item.value, "^[0-9]+$"))
                    {
                        gFreMax = int.Parse(item.value);
                    }
                }
                else if (ProtocolPara.Equals("RCDCL"))
                {
                    // Sets the lower duty-cycle bound used by DutyCycleSetAsync.
                    if (Regex.IsMatch(item.value, "^[0-9]+$"))
                    {
                        gDutyCycleMin = int.Parse(item.value);
                    }
                }
            });
            MessagingCenter.Subscribe<DeviceInfoViewModel, bool>(this, "LaserConected", (obj, item) =>
            {
                IsLaserConnected=item;
            });
        }

        /// <summary>
        /// Accepts 0 to 105 inclusive. A valid value is written with WCPR and read back with RCPR,
        /// so the reply refreshes the display through the message handler. Out-of-range values only
        /// produce a toast.
        /// </summary>
        public void PowerSetAsync()
        {
            if (!isLaserConnected)
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
                return;
            }
            if (setPower == null)
            {
                App.gUserDialogs.Toast("Please enter the power percentage！", TimeSpan.FromSeconds(1));
                return;
            }
            if (setPower <= 105 && setPower >= 0)
            {
                // The static flag on DeviceInfoViewModel is raised while the write and read-back
                // are sent, then lowered.
                DeviceInfoViewModel.IsStopImmediately = true;
                manager.SendMessage("WCPR " + setPower.ToString());
                manager.SendMessage("RCPR");
                DeviceInfoViewModel.IsStopImmediately = false;
                return;
            }
            App.gUserDialogs.Toast("Set the power percentage range to be between 0 (inclusive) and 105 (inclusive)", TimeSpan.FromSeconds(1));
        }

        public void FrequencySetAsync()
        {
            if (!isLaserConnected)
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
                return;
            }
            if (setFrequency == null)
            {
                App.gUserDialogs.Toast("Please enter a frequency value！", TimeSpan.FromSeconds(1));
                return;
            }
            // Accepts 1 to gFreMax inclusive. With gFreMax at 50, 50 is sent while 0 and 51 are
            // rejected.
            if (setFrequency < gFreMax + 1 && setFrequency > 0)
            {
                DeviceInfoViewModel.IsStopImmediately = true;
                manager.SendMessage("WCMF " + setFrequency.ToString());
                manager.SendMessage("RCMF");
                DeviceInfoViewModel.IsStopImmediately = false;
                return;
            }
            App.gUserDialogs.Toast(string.Format("The frequency range should be set between 0 (excluding) and {0:D} (including)", gFreMax), TimeSpan.FromSeconds(1));
        }

        public void DutyCycleSetAsync()
        {
            if (!isLaserConnected)
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
                return;
            }
            if (setDutyCycle == null)
            {
                App.gUserDialogs.Toast("Please enter the duty cycle value！", TimeSpan.FromSeconds(1));
                return;
            }
            // Accepts gDutyCycleMin to 100 inclusive. With gDutyCycleMin at 10, 10 and 100 are
            // sent while 9 and 101 are rejected.
            if (setDutyCycle < 101 && setDutyCycle > gDutyCycleMin - 1)
            {
                DeviceInfoViewModel.IsStopImmediately = true;
                manager.SendMessage("WCDC " + setDutyCycle.ToString());
                manager.SendMessage("RCDC");
                DeviceInfoViewModel.IsStopImmediately = false;
                return;
            }
            App.gUserDialogs.Toast(string.Format("Set the duty cycle range to be between {0:D} (inclusive) and 100 (inclusive)", gDutyCycleMin), TimeSpan.FromSeconds(1));
        }
        public bool isSwitchClik = false;
        /// <summary>
        /// Sends only when the view has set isSwitchClik and the first show is over. The flag is
        /// cleared before the connection check, so each click allows at most one send, even when
        /// the laser is disconnected.
        /// </summary>
        public void SwitchInterAsync(bool isInter, SettingType type)
        {
            if (!isSwitchClik || isFirstShow)
                return;
            isSwitchClik = false;
            if (!isLaserConnected)
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
                return;
            }
            DeviceInfoViewModel.IsStopImmediately = true;
            switch (type)
            {
                case SettingType.Module:
                    DeviceInfoViewModel.IsStopImmediately = true;
                    // Sends 1 when isInter is true and 0 otherwise, followed by the mode's read
                    // command. The Power and Enable cases below follow the same pattern with their
                    // own commands.
                    manager.SendMessage("WMMODE " + (isInter ? "1" : "0"));
                    manager.SendMessage("RMMODE");
                    DeviceInfoViewModel.IsStopImmediately = false;
                    break;
                case SettingType.Power:
                    DeviceInfoViewModel.IsStopImmediately = true;
                    manager.SendMessage("WPIMODE " + (isInter ? "1" : "0"));
                    manager.SendMessage("RPIMODE");
                    DeviceInfoViewModel.IsStopImmediately = false;
                    break;
                case SettingType.Enable:
                    DeviceInfoViewModel.IsStopImmediately = true;
                    manager.SendMessage("WENMODE " + (isInter ? "1" : "0"));
                    manager.SendMessage("RENMODE");
                    DeviceInfoViewModel.IsStopImmediately = false;
                    break;
                default:
                    break;
            }
            // Lowered once more after the switch, which also covers the default case, where
            // nothing is sent.
            DeviceInfoViewModel.IsStopImmediately = false;
        }

        /// <summary>
        /// Runs three nested prompt loops: the current password, then a non-empty new one, then a
        /// confirmation. Cancel at any prompt returns with no change. On a match the new password
        /// is broadcast as "PasswordUpdate", and this method does not store it itself.
        /// </summary>
        public async Task ChangePasswordAsync()
        {
            var inputcount = 1;
            while (true)
            {
                // After a wrong entry, inputcount is above 1, so the prompt is prefixed with an
                // error notice.
                var inputResult = await App.gUserDialogs.PromptAsync("", (inputcount == 1 ? "" : "Password error！") + "Please enter the current password", "OK", "Cancel", "", InputType.Password);
                if (!inputResult.Ok)
                    return;
                // Compared with the "Password" preference using an exact, case-sensitive match.
                if (inputResult.Text.Equals(App.UserPreferences.GetString("Password")))
                {
                    inputcount = 1;
                    while (true)
                    {
                        var inputcResult = await App.gUserDialogs.PromptAsync("", inputcount == 1 ? "Please change the password" : "Password cannot be empty！", "OK", "Cancel", "", InputType.Password);
                        if (!inputcResult.Ok)
                            return;
                        // An empty entry falls through to inputcount++ and the prompt repeats with
                        // the empty-password notice.
                        if (!string.IsNullOrEmpty(inputcResult.Text))
                        {
                            string password = inputcResult.Text;
                            inputcount = 1;
                            while (true)
                            {
                                // A mismatch increments inputcount and asks again for confirmation
                                // only. The new password entered earlier is kept.
                                inputcResult = await App.gUserDialogs.PromptAsync("", (inputcount == 1 ? "" : "Password was different before!") + "Please confirm the password", "OK", "Cancel", "", InputType.Password);
                                if (inputcResult.Ok)
                                {
                                    if (inputcResult.Text.Equals(password))
                                    {
                                        MessagingCenter.Send<SettingsViewModel, string>(this, "PasswordUpdate", password);
                                        App.gUserDialogs.Toast("Change successful！", TimeSpan.FromSeconds(1));
                                        return;
                                    }
                                    else
                                    {
                                        inputcount++;
                                        continue;
                                    }

                                }
                                return;
                            }
                        }
                        inputcount++;
                    }
                }
                // A wrong current password gets here and loops back to ask again.
                inputcount++;
            }
        }

        /// <summary>
        /// Shows a fixed text in one alert, listing third-party library notices and the permissions
        /// the app uses.
        /// </summary>
        public async Task About()
        {
            var strAbout = string.Format("License：\r\nName：AndHUD\r\nDescription：AndHUD is a Progress / HUD library for Android which allows you to easily add amazing HUDs to your app!\r\nVersion：1.4.2\r\nAuthor：Alex Morgan\r\nProject URL：https://projects.example/andhud\r\nLicense: https://projects.example/andhud/LICENSE\r\n\r\nName：Acr.UserDialogs\r\nDescription：A cross platform library that allows you to call for standard user dialogs from a shared/portable library. Supports Android, iOS, and UWP\r\nVersion：7.0.30\r\nAuthor：Chris Baker\r\nProject UR：https://projects.example/userdialogs\r\nLicense: https://licenses.nuget.org/MIT\r\n\r\nName：MvvmCross\r\nDescription：MvvmCross is the .NET MVVM framework for cross-platform solutions, including Xamarin iOS, Xamarin Android, Xamarin Forms, Windows and Mac.\r\nThis package contains the 'Core' libraries for MvvmCross\r\nVersion：6.4.1\r\nAuthor：.NET Foundation and Contributors\r\nProject UR：https://github.com/MvvmCross/MvvmCross\r\nLicense: https://licenses.nuget.org/MS-PL\r\n\r\nName：MvvmCross.Forms\r\nDescription：MvvmCross is the .NET MVVM framework for cross-platform solutions, including Xamarin iOS, Xamarin Android, Xamarin Forms, Windows and Mac.\r\nThis package contains MvvmCross to use with Xamarin.Forms\r\nVersion：6.4.1\r\nAuthor：.NET Foundation and Contributors\r\nProject UR：https://github.com/MvvmCross/MvvmCross\r\nLicense: https://licenses.nuget.org/MS-PL\r\n\r\n\u2003\r\nName：MvvmCross.Plugin.BLE\r\nDescription：MVVMCross Plugin to access Bluetooth Low Energy functionality on Android, iOS, macOS, and Windows.\r\nRead the full documentation on the projects page.\r\nVersion：2.1.1\r\nAuthor：Pat Kim, Robin Fox, Taylor Reed\r\nProject UR：https://github.com/dotnet-bluetooth-le/dotnet-bluetooth-le/\r\nLicense: https://www.apache.org/licenses/LICENSE-2.0\r\n\r\nName：Plugin.Permissions\r\nDescription：Check to see if your users have granted or denied permissions for common permission groups on iOS and Android.\r\nAdditionally, you can request permissions with a simple cross-platform async/awaitified API.\r\nVersion：3.0.0.12\r\nAuthor：Jordan Lee\r\nProject UR：https://projects.example/permissionsplugin\r\nLicense: https://projects.example/permissionsplugin/LICENSE\r\n\r\nName：Xam.Plugins.Settings\r\nDescription：Settings Plugin for Xamarin and Windows provides a consistent, cross platform settings/preferences plugin.\r\n        This makes it easier to create cross-platform .NET apps and have cross platform settings.\r\n        Manage and use all settings from one PCL/NetStandard library and save natively on each platform.\r\n        **This plugin stores settings natively on each platform and does NOT save them to Json.\r\n        This allows you to use native functionality such as PreferenceActivity on Android.\r\n        Support for: Int, Int64, Double, String, DateTime, Bool, Float, Decimal, Guid\r\n        You can always serialize and deserialize a string out if needed.**.\r\nVersion：3.1.1\r\nAuthor：Jordan Lee\r\nProject UR：https://projects.example/settingsplugin\r\nLicense: https://projects.example/settingsplugin/LICENSE\r\n\r\nPrivacy：\r\nOur APP utilizes the following permissions\r\nLocation Permission(Used to assist with Bluetooth connections on devices)\r\nBluetooth Permission(Used for Bluetooth communication and monitoring device status)\r\nNetwork Permission(Used for remote troubleshooting)\r\nCopyright ©Example Optics Ltd.All Rights Reserved.");
            await App.gUserDialogs.AlertAsync(strAbout);
        }

        /// <summary>
        /// Sends RNWAVE with the index as a plain integer, for example "RNWAVE 3". No write command
        /// or range check comes before it.
        /// </summary>
        public void ChooseWaveFormAsync(int curveIndex)
        {
            if (!isLaserConnected)
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
                return;
            }
            manager.SendMessage(string.Format("RNWAVE {0:D}", curveIndex));
        }

        /// <summary>
        /// Enabling asks for the sum of two random numbers from 0 to 10 first. Disabling asks
        /// nothing. Both paths send WEN Y or WEN N, then REN.
        /// </summary>
        public async void OpenLaser()
        {
            if (!isLaserConnected)
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
                return;
            }
            if (laserBtnContent.Equals("Enable"))
            {
                Random rd = new Random();
                // Random.Next(11) returns 0 to 10, so the sum ranges from 0 to 20. For example, 3
                // + 7 needs the text "10"; the strings are compared, so "010" fails.
                int num1=rd.Next(11), num2= rd.Next(11);
                var sum=num1+num2;
                var inputcResult = await App.gUserDialogs.PromptAsync(num1.ToString()+" + "+num2.ToString()+" = ", "Please enter the results", "OK", "Cancel", "", InputType.Number);
                if (inputcResult.Ok)
                {
                    if (!inputcResult.Text.Equals(sum.ToString()))
                    {
                        App.gUserDialogs.ErrorToast( "Notice", "Verification code result error！", TimeSpan.FromSeconds(1));
                        return;
                    }
                    DeviceInfoViewModel.IsStopImmediately = true;
                    manager.SendMessage("WEN Y");
                    manager.SendMessage("REN");
                    DeviceInfoViewModel.IsStopImmediately = false;
                    // Gives the REN reply 500 ms to reach the message handler. If the label is
                    // still "Enable" after that, the REN reply did not change it in that time and
                    // a failure is shown.
                    await Task.Delay(500);
                    if (laserBtnContent.Equals("Enable"))
                    {
                        App.gUserDialogs.Toast("Enable Fail！", TimeSpan.FromSeconds(1));
                        return;
                    }
                    App.gUserDialogs.Toast("Enable Success！", TimeSpan.FromSeconds(1));
                    await App.gUserDialogs.AlertAsync("Please keep an eye on your phone's status after the light is out！", "Notice", "Confirm");
                }
            }
            else if (laserBtnContent.Equals("Disable"))
            {
                DeviceInfoViewModel.IsStopImmediately = true;
                manager.SendMessage("WEN N");
                manager.SendMessage("REN");
                DeviceInfoViewModel.IsStopImmediately = false;
                await Task.Delay(500);
                // Same check after disabling: a label still reading "Disable" is reported as a
                // failure.
                if (laserBtnContent.Equals("Disable"))
                {
                    App.gUserDialogs.Toast("Disable Fail！", TimeSpan.FromSeconds(1));
                    return;
                }
                App.gUserDialogs.Toast("Disable Success！", TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Cleans and upper-cases the typed command, then forwards it with the tag "Free" only if
        /// it starts with W, R, O or L. Other commands are dropped with no message.
        /// </summary>
        public void SendFreeCmd()
        {
            // Trimming happens before the connection check, so the bound text is cleaned even when
            // nothing is sent. For example, " wen y\r\n" becomes "wen y", which is later
            // upper-cased to "WEN Y".
            StrFreeCmd = StrFreeCmd?.Trim('\r');
            StrFreeCmd = StrFreeCmd?.Trim('\n');
            StrFreeCmd = StrFreeCmd?.Trim();
            if (!isLaserConnected)
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(2));
                return;
            }
            if (string.IsNullOrEmpty(StrFreeCmd))
            {
                App.gUserDialogs.Toast("Command cannot be empty！", TimeSpan.FromSeconds(2));
                return;
            }
            StrFreeCmd = StrFreeCmd.ToUpper();
            // The flag is raised and lowered even when the prefix check rejects the command.
            DeviceInfoViewModel.IsStopImmediately = true;
            if (StrFreeCmd.StartsWith("W") || StrFreeCmd.StartsWith("R") || StrFreeCmd.StartsWith("O") || StrFreeCmd.StartsWith("L"))
            {
                manager.SendFreeCmd(StrFreeCmd,"Free");
            }
            DeviceInfoViewModel.IsStopImmediately = false;
        }
    }
}
