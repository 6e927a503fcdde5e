using System;
using TelroDor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroDor.Views
{
    /// <summary>
    /// I/O status: the external signal, PWM, AD value and the red light.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IOPage : ContentPage
    {
        public IOPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        async void RedlightStatus_Click(object sender, EventArgs e)
        {
            await (BindingContext as DeviceInfoViewModel).ExplainRedlightStatus();
        }
    }
}
