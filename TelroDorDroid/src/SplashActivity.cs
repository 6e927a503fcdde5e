/*
 * Launcher activity shown under the splash theme; after one second it starts MainActivity and
 * finishes itself, while NoHistory keeps it off the back stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace TelroDor.Droid
{
    /// <summary>
    /// Handling orientation and size changes here stops rotation from recreating the activity and
    /// posting a second launch.
    /// </summary>
    [Activity(Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SplashActivity : Android.App.Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var thisversion = PackageManager.GetPackageInfo(PackageName, PackageInfoFlags.Activities).VersionName;

            ISharedPreferences pref = GetSharedPreferences("app_setting", FileCreationMode.Private);


            // A Handler created in OnCreate runs its callback on the UI thread after 1000 ms.
            new Handler().PostDelayed(() =>
            {
                Intent i = new Intent(this, typeof(MainActivity));
                StartActivity(i);
                // Finishing means Back from MainActivity does not return to the splash.
                Finish();
            }, 1000);

        }


        private void OnDataSettingDone()
        {
            Intent i = new Intent(this, typeof(MainActivity));
            StartActivity(i);
            Finish();

        }

    }
}
