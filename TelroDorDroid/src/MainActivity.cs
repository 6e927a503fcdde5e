using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace TelroDor.Droid
{
    /// <summary>
    /// Started by SplashActivity. Sets up Essentials, Forms and the dialogs, gives App its
    /// preferences store, asks for the permissions that BLE scanning needs, then loads App.
    /// </summary>
    [Activity(Label = "TelroDor", Icon = "@mipmap/icon", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Acr.UserDialogs.UserDialogs.Init(this);

            // App reads the password and the typeface from here as it starts.
            App.UserPreferences = new UserPreferencesAndroid();

            RequestBlePermissions();

            LoadApplication(new App());
        }

        /// <summary>
        /// Location is needed to scan from API 23; from API 31 scanning and connecting need their
        /// own runtime permissions as well.
        /// </summary>
        private void RequestBlePermissions()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                return;

            string[] permissions = Build.VERSION.SdkInt >= BuildVersionCodes.S
                ? new[] { Manifest.Permission.AccessFineLocation, Manifest.Permission.AccessCoarseLocation, Manifest.Permission.BluetoothScan, Manifest.Permission.BluetoothConnect }
                : new[] { Manifest.Permission.AccessFineLocation, Manifest.Permission.AccessCoarseLocation };

            foreach (var permission in permissions)
            {
                if (CheckSelfPermission(permission) != Permission.Granted)
                {
                    RequestPermissions(permissions, 0);
                    return;
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
