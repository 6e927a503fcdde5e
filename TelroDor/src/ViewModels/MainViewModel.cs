/*
 * Creates the alarm and device-info child view models and keeps both at one shared label font
 * size. The size comes from the saved "FontSizeSet" preference at start-up and later from
 * "FontSizeUpdate" messages sent by SettingsViewModel. The class also passes page navigation to
 * the device-info model and acts on that model's laser connection when the app sleeps.
 */
namespace TelroDor.ViewModels
{
    using System;
    using System.Text;
    using Xamarin.Forms;
    using Acr.UserDialogs;

    internal class MainViewModel
    {
        public AlarmViewModel AlarmVM { get; set; }
        public DeviceInfoViewModel DeviceInfoVM { get; set; }

        public MainViewModel()
        {
            this.AlarmVM = new AlarmViewModel();
            this.DeviceInfoVM = new DeviceInfoViewModel();

            // With no saved preference, both children default to the platform's Medium label size.
            if (string.IsNullOrEmpty(App.UserPreferences.GetString("FontSizeSet")))
            {
                this.DeviceInfoVM.FontSizeSet = this.AlarmVM.FontSizeSet = Device.GetNamedSize(NamedSize.Medium, typeof(Label)); 
            }
            else
            {
                //set font size
                SetFontSize(int.Parse(App.UserPreferences.GetString("FontSizeSet")));
            }

            // The int carried by the message goes through the same mapping used at start-up.
            MessagingCenter.Subscribe<SettingsViewModel, int>(this, "FontSizeUpdate", (obj, item) =>
            {
                this.SetFontSize(item);
            });
        }

        public void SetFontSize(int fontSize)
        {
            // The level maps to a named size, so 2 gives Large. Any value outside 0–2 leaves both
            // sizes as they were.
            switch (fontSize)
            {
                case 0:
                    this.DeviceInfoVM.FontSizeSet = this.AlarmVM.FontSizeSet = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    break;

                case 1:
                    this.DeviceInfoVM.FontSizeSet = this.AlarmVM.FontSizeSet = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    break;

                case 2:
                    this.DeviceInfoVM.FontSizeSet = this.AlarmVM.FontSizeSet = Device.GetNamedSize(NamedSize.Large, typeof(Label));
                    break;
            }
        }

        public void SetNavigation(INavigation nav)
        {
            this.DeviceInfoVM.GlobalNavigation = nav;
        }

        public void SleepApp()
        {
            // Sleeping the app closes the laser link; OpenDevice disconnects a connected laser.
            if (this.DeviceInfoVM.IsLaserConnected)
            {
                this.DeviceInfoVM.OpenDevice();
            }
        }
    }
}
