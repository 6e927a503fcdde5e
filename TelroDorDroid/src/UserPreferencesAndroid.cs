/*
 * Keeps string settings in the private "MySharedPrefs" file, reopening it from the application
 * context on every call, so each instance shares the same store.
 */
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using TelroDor.Extensions;

namespace TelroDor.Droid
{
    public class UserPreferencesAndroid : IUserPreferences
    {

        public UserPreferencesAndroid()
        {

        }

        public void SetString(string key, string value)
        {
            ISharedPreferences pref = Application.Context.GetSharedPreferences("MySharedPrefs", FileCreationMode.Private);
            var editor = pref.Edit();
            editor.PutString(key, value);
            // Commit writes synchronously, so a GetString right afterwards sees the new value.
            editor.Commit();
        }

        public string GetString(string key)
        {
            ISharedPreferences pref = Application.Context.GetSharedPreferences("MySharedPrefs", FileCreationMode.Private);
            // A missing key yields an empty string, not null.
            return pref.GetString(key, "");
        }

        public void DeleteString(string key)
        {
            ISharedPreferences pref = Application.Context.GetSharedPreferences("MySharedPrefs", FileCreationMode.Private);
            pref.Edit().Remove(key).Commit();
        }
    }
}
