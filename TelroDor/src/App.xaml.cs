using Acr.UserDialogs;
using TelroDor.Extensions;
using TelroDor.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroDor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Set by the host before the App is created (MainActivity on Android).
        /// </summary>
        public static IUserPreferences UserPreferences { get; set; }

        public static IUserDialogs gUserDialogs => UserDialogs.Instance;

        /// <summary>
        /// The settings password until the user changes it at first use.
        /// </summary>
        public const string InitialPassword = "solderio";

        /// <summary>
        /// The tab bar colours MainPage starts with, restored by the pages that hide the bar.
        /// </summary>
        public static Color BarColor, BarSelectedColor, BarUnSelectedColor;

        public App()
        {
            InitializeComponent();

            BarColor = (Color)Resources["NavigationPrimary"];
            BarSelectedColor = (Color)Resources["BarSelectedColor"];
            BarUnSelectedColor = (Color)Resources["BarUnSelectedColor"];
            MainPage = new MainPage();
        }
    }
}
