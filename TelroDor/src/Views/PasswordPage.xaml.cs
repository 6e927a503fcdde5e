/*
 * Shows a password screen bound to a PasswordViewModel and forwards each button or tap handler to
 * that view model. While visible, it makes the enclosing MainPage's tab bar transparent, and
 * restores the app's bar colors when hidden. Without a back button the page is in deadline mode.
 */
using System;
using System.Collections.Concurrent;
using TelroDor.Models;
using TelroDor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordPage : ContentPage
    {
        private PasswordViewModel viewModel;
        private bool isdeadline; //true 时间截止

        public PasswordPage(PasswordViewModel vm, bool ishasbackBtn = true)
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, ishasbackBtn);
            // Hiding the back button turns on deadline mode, so Cancel_Click cannot pop the page
            // either.
            isdeadline = !ishasbackBtn;
            BindingContext = viewModel = vm;
            // The view model gets this page's Navigation so it can move between pages itself.
            viewModel.navigation = Navigation;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var parentPage = Parent as NavigationPage;
            // Expects a NavigationPage parent whose root sits two levels below a MainPage;
            // otherwise a null here throws NullReferenceException.
            MainPage mp = parentPage.RootPage.Parent.Parent as MainPage;
            mp.BarBackgroundColor = mp.SelectedTabColor = mp.UnselectedTabColor = Color.Transparent;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            var parentPage = Parent as NavigationPage;
            MainPage mp = parentPage.RootPage.Parent.Parent as MainPage;
            // Restores the colors cleared in OnAppearing from App's shared values.
            mp.UnselectedTabColor = App.BarUnSelectedColor;
            mp.SelectedTabColor = App.BarSelectedColor;
            mp.BarBackgroundColor = App.BarColor;
        }

        async private void Cancel_Click(object sender, System.EventArgs e)
        {
            // In deadline mode the user cannot leave this page.
            if (!isdeadline)
            {
                await Navigation.PopAsync();
            }
        }

        private void OK_Click(object sender, System.EventArgs e)
        {
            viewModel.SendPassword();
        }

        private void Correct_Click(object sender, System.EventArgs e)
        {
            viewModel.CorrectTime();
        }

        void OnSNNumTapped(object sender, System.EventArgs e)
        {
            viewModel.OnSNNumTapped(sender, e);
        }

        private void ReleaseTALM_Click(object sender, System.EventArgs e)
        {
            viewModel.ReleaseTALM();
        }
    }
}
