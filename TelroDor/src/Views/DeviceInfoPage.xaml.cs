/*
 * Code-behind for a device information screen that forwards button taps to a DeviceInfoViewModel
 * taken from the binding context. OnBindingContextChanged must run before any handler, because
 * every handler dereferences viewModel and the model receives the page's Navigation there. The
 * password and settings buttons act only while the laser is connected and otherwise show a short
 * error toast. The first settings entry, while viewModel.isFirstOpen is true, goes through
 * password dialogs: either the initial password plus a new confirmed one, or the saved password
 * with an offer to reset it.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TelroDor.ViewModels;
using TelroDor.Views;
using Plugin.BLE.Abstractions.Contracts;
using TelroDor.Extensions;
using Acr.UserDialogs;

namespace TelroDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceInfoPage : ContentPage
    {
        /// <summary>
        /// Set only in OnBindingContextChanged; null until a DeviceInfoViewModel is bound.
        /// </summary>
        DeviceInfoViewModel viewModel;

        public DeviceInfoPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            viewModel = BindingContext as DeviceInfoViewModel;

            // Hands the page's navigation stack to the view model so it can push pages itself.
            viewModel.navigation = Navigation;
        }

        async void InputPassword_Click(object sender, EventArgs e)
        {
            if (viewModel.IsLaserConnected)
            {
                // Builds the password page from the view model's device values as read at tap
                // time; later changes to those properties are not re-read by this call.
                await Navigation.PushAsync(new PasswordPage(new PasswordViewModel(
                    viewModel.DvM, viewModel.SNNum, viewModel.ProductNum, viewModel.StrPCB, viewModel.FPGAVersion
                    , viewModel.absoluteTimeStr, viewModel.remainDays, viewModel.SoftVersion, viewModel.RfsValue, viewModel.StrAPPVersion, viewModel.isMainSecret
                    , 0, ""), true));
            }
            else
            {
                App.gUserDialogs.ErrorToast("Error", "Laser not connected！", TimeSpan.FromSeconds(1));
            }
        }

        void OpenDevice_Click(object sender, EventArgs e)
        {
            viewModel.OpenDevice();
        }

        private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
            {
                return;
            }

            //Don't want to show a selected color
            ((ListView)sender).SelectedItem = null;
        }

        private void NavigationToAlarm_Click(object sender, EventArgs e)
        {
            if (!viewModel.IsWarning)
            {
                return;
            }

            // Assumes this page sits two parents below MainPage; index 3 selects its fourth child
            // page.
            MultiPage<Page> multipage = (Parent.Parent as MainPage);
            //移动到的页面
            // 使用Navigation.PushAsync()无法移动到导航栏的页面，只能用了这个方法。
            multipage.CurrentPage = multipage.GetPageByIndex(3);
        }

        /// <summary>
        /// Switching to the settings page requires a connected laser; the password flow below runs
        /// only while isFirstOpen is true.
        /// </summary>
        async void Setting_Click(object sender, EventArgs e)
        {
            if (viewModel.IsLaserConnected)
            {
                if (viewModel.isFirstOpen)
                {
                    // Counts attempts in the current prompt loop; any value above 1 prepends an
                    // error message to the prompt.
                    int inputCount = 1;

                    // A saved password still equal to the initial one means it was never changed
                    // or was reset, so a new password is forced.
                    if (viewModel.SavedPassword.Equals(App.InitialPassword))
                    {
                        // Repeats until the initial password is entered; Cancel returns with
                        // isFirstOpen unchanged. One wrong entry makes inputCount 2, so the next
                        // prompt starts with "Password error！".
                        while (true)
                        {
                            PromptResult promptResult = await App.gUserDialogs.PromptAsync(
                                "", (inputCount == 1 ? "" : "Password error！") + "Please enter the initial password",
                                "OK", "Cancel", "", InputType.Password);

                            if (promptResult.Ok)
                            {
                                if (promptResult.Text.Equals(App.InitialPassword))
                                {
                                    inputCount = 1;
                                    string password;

                                    // Rejects an empty new password by re-prompting; Cancel here
                                    // abandons the change, leaving the saved password as the
                                    // initial one.
                                    while (true)
                                    {
                                        promptResult = await App.gUserDialogs.PromptAsync(
                                            "", inputCount == 1 ? "Change password for first use" : "Setting password cannot be empty！",
                                            "OK", "Cancel", "", InputType.Password);

                                        if (promptResult.Ok)
                                        {
                                            if (!string.IsNullOrEmpty(promptResult.Text))
                                            {
                                                password = promptResult.Text;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            return;
                                        }

                                        inputCount++;
                                    }

                                    // The counter restarts so the first confirm prompt carries no
                                    // mismatch message.
                                    inputCount = 1;
                                    while (true)
                                    {
                                        promptResult = await App.gUserDialogs.PromptAsync(
                                            "", (inputCount == 1 ? "" : "The password is different from before！") + "Please confirm the password",
                                            "OK", "Cancel", "", InputType.Password);

                                        if (promptResult.Ok)
                                        {
                                            if (promptResult.Text.Equals(password))
                                            {
                                                // The new password is stored only after the
                                                // confirmation text matches the first entry exactly.
                                                viewModel.SavedPassword = password;
                                                App.gUserDialogs.Toast("Change successful！", TimeSpan.FromSeconds(1));
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            return;
                                        }
                                        inputCount++;
                                    }

                                    // Leaves the outer initial-password loop so execution
                                    // continues to clearing isFirstOpen.
                                    break;
                                }

                            }
                            else
                            {
                                return;
                            }

                            inputCount++;
                        }
                    }
                    else
                    {
                        // Loops until the saved password matches; each mismatch offers a reset
                        // before prompting again.
                        while (true)
                        {
                            PromptResult promptResult = await App.gUserDialogs.PromptAsync(
                                "", (inputCount == 1 ? "" : "Password error！") + "Please input a password",
                                "OK", "Cancel", "", InputType.Password);

                            if (promptResult.Ok)
                            {
                                if (promptResult.Text.Equals(viewModel.SavedPassword))
                                {
                                    break;
                                }
                                else
                                {
                                    // Answering No re-prompts with an error prefix; Yes restores
                                    // the initial password and returns, so the next tap enters the
                                    // change-password branch.
                                    var isResetPassword = await App.gUserDialogs.ConfirmAsync("Password error！Do you want to reset the password？", "Notice", "Yes", "No");

                                    if (isResetPassword)
                                    {
                                        viewModel.SavedPassword = App.InitialPassword;
                                        App.gUserDialogs.Toast("Reset successful！", TimeSpan.FromSeconds(1));

                                        return;
                                    }
                                }
                            }
                            else
                            {
                                return;
                            }

                            inputCount++;
                        }
                    }

                    // Reached only after a successful login or password change, so later taps skip
                    // the prompts.
                    viewModel.isFirstOpen = false;
                }
                
                // Set before the push so the settings page can see it is being shown freshly, then
                // cleared once the push completes.
                viewModel.SettingsVM.isFirstShow = true;
                
                await Navigation.PushAsync(new AfterSaleSettingPage(viewModel.SettingsVM));

                viewModel.SettingsVM.isFirstShow = false;
            }
            else
            {
                App.gUserDialogs.ErrorToast("Error", "Laser not connected！", TimeSpan.FromSeconds(1));
            }
        }
    }
}
