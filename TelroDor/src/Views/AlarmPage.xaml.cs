/*
 * Code-behind for an alarm page that hides the navigation bar and hands its scroll view to the
 * bound view model. Each button tap reaches the view model only while the shared laser-connected
 * flag is set; otherwise a one-second error toast appears. The live-status button flips its own
 * caption and passes the resulting on/off state to the view model. Double-tapping a label copies
 * its text to the clipboard.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TelroDor.Extensions;
using TelroDor.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlarmPage : ContentPage
    {
        AlarmViewModel viewModel;
        bool bLoopReading = false;

        public AlarmPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Expects the binding context to be an AlarmViewModel; any other object leaves
            // viewModel null, and the next line then throws.
            viewModel = BindingContext as AlarmViewModel;
            viewModel.scrollView = MyScrollView;
        }

        void UpdateAlarm_Click(object sender, EventArgs e)
        {
            if (DeviceInfoViewModel.g_IsLaserConected)
            {
                viewModel.UpdateAlarm();
            }
            else
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
            }
        }

        void Reset_Click(object sender, EventArgs e)
        {
            if (DeviceInfoViewModel.g_IsLaserConected)
            {
                viewModel.Reset();
            }
            else
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
            }
        }

        void SendFreeCmd_Click(object sender, EventArgs e)
        {
            if (DeviceInfoViewModel.g_IsLaserConected)
            {
                viewModel.SendFreeCmd();
            }
            else
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
            }
        }

        void LoopReading_Click(object sender, EventArgs e)
        {
            if (DeviceInfoViewModel.g_IsLaserConected)
            {
                // The caption holds the state: "Live Status(ON)" contains "ON", so reading starts
                // and the caption becomes "Live Status(OFF)". That caption lacks "ON", so the next
                // tap stops reading.
                if (viewModel.BtnName.Contains("ON"))
                {
                    bLoopReading = true;
                    viewModel.BtnName = "Live Status(OFF)";
                }
                else
                {
                    bLoopReading = false;
                    viewModel.BtnName = "Live Status(ON)";
                }

                viewModel.LoopReading(bLoopReading);
            }
            else
            {
                App.gUserDialogs.ErrorToast("ERROR", "Laser not connected！", TimeSpan.FromSeconds(1));
            }
        }

        void OnLabelDoubleTapped(object sender, EventArgs e)
        {
            var label = (Label)sender;

            if (!string.IsNullOrEmpty(label.Text))
            {
                // The copy is not awaited, so the notice can show before the clipboard write
                // finishes.
                Clipboard.SetTextAsync(label.Text);
                DisplayAlert("Notice", "The content has been copied", "OK");
            }
        }
    }
}
