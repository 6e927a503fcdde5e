namespace TelroDor.Extensions
{
    /// <summary>
    /// Key/value store for the password and the typeface; the host sets App.UserPreferences.
    /// </summary>
    public interface IUserPreferences
    {
        void SetString(string key, string value);
        string GetString(string key);
        void DeleteString(string key);
    }
}
