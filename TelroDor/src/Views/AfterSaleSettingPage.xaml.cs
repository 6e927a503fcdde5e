/*
 * Settings page that hands each button, picker and toggle event to one SettingsViewModel, which is
 * also its binding context. The constructor fills two pickers: three fixed size labels, and the
 * view model's waveform entries. OnAppearing makes the enclosing MainPage's tab bar colours
 * transparent, and OnDisappearing puts back the colours held on App, so the two calls work as a
 * pair. Each toggle handler sets isSwitchClik on the view model before calling SwitchInterAsync.
 */
using TelroDor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AfterSaleSettingPage : ContentPage
    {
        SettingsViewModel viewModel;

        public AfterSaleSettingPage(SettingsViewModel vm)
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, true);
            // The field and BindingContext point to the same instance, and the handlers call
            // through the field.
            BindingContext = viewModel = vm;

            // Items added in this order get indices 0, 1 and 2.
            MyPicker.Items.Add("Small");
            MyPicker.Items.Add("Middle");
            MyPicker.Items.Add("Large");
            // Each waveform's picker index matches its position in WaveformNums.
            foreach (var waveform in vm.WaveformNums)
                WavePicker.Items.Add(waveform);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The page must sit in a NavigationPage whose root page is two parents below a
            // MainPage; otherwise the cast yields null and the next line throws.
            var parent = (Parent as NavigationPage)
                            .RootPage.Parent.Parent as MainPage;

            parent.SelectedTabColor = parent.BarBackgroundColor = Color.Transparent;
            parent.UnselectedTabColor = Color.Transparent;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var parent = (Parent as NavigationPage)
                            .RootPage.Parent.Parent as MainPage;

            // These App values replace the transparent colours set in OnAppearing.
            parent.UnselectedTabColor = App.BarUnSelectedColor;
            parent.SelectedTabColor = App.BarSelectedColor;
            parent.BarBackgroundColor = App.BarColor;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        private void SetPower_Click(object sender, System.EventArgs e)
        {
            viewModel.PowerSetAsync();
        }

        private void SetFrequency_Click(object sender, System.EventArgs e)
        {            
            viewModel.FrequencySetAsync();
        }

        private void SetDutycycle_Click(object sender, System.EventArgs e)
        {
            viewModel.DutyCycleSetAsync();
        }

        private void OpenLaser_Click(object sender, System.EventArgs e)
        {
            viewModel.OpenLaser();
        }

        private void SelectWaveForm_Click(object sender, System.EventArgs e)
        {
            // SelectedIndex is passed unchanged, so it is -1 when nothing is selected.
            viewModel.ChooseWaveFormAsync((sender as Picker).SelectedIndex);
        }

        private void EnableInter_Click(object sender, ToggledEventArgs e)
        {
            // The three toggle handlers differ only in the SettingType they pass along with the
            // new switch value.
            viewModel.isSwitchClik = true;
            viewModel.SwitchInterAsync(e.Value, SettingType.Enable);
        }

        private void ModuleInter_Click(object sender, ToggledEventArgs e)
        {
            viewModel.isSwitchClik = true;
            viewModel.SwitchInterAsync(e.Value, SettingType.Module);
        }

        private void PowerInter_Click(object sender, ToggledEventArgs e)
        {
            viewModel.isSwitchClik = true;
            viewModel.SwitchInterAsync(e.Value, SettingType.Power);
        }

        private void ChangePassword_Click(object sender, System.EventArgs e)
        {
            viewModel.ChangePasswordAsync();
        }

        private void About_Click(object sender, System.EventArgs e)
        {
            viewModel.About();
        }

        private void SendFreeCmd_Click(object sender, System.EventArgs e)
        {
            viewModel.SendFreeCmd();
        }
    }
}
