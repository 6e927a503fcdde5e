using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroDor.Views
{
    /// <summary>
    /// Other status: the laser's settings, temperatures and run times.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
