// Stand-in for Android's SharedPreferences: App.UserPreferences kept as key=value lines in a file,
// so the next start finds the saved password and typeface.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelroDor.Extensions;

namespace TelroDor.Phone
{
    public class FilePreferences : IUserPreferences
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public FilePreferences(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path).Where(l => l.Contains('=')))
                    values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
        }

        public void SetString(string key, string value)
        {
            lock (values)
            {
                values[key] = value;
                Save();
            }
        }

        /// <summary>
        /// A missing key reads as "", as on Android.
        /// </summary>
        public string GetString(string key)
        {
            lock (values)
                return values.TryGetValue(key, out var value) ? value : "";
        }

        public void DeleteString(string key)
        {
            lock (values)
            {
                values.Remove(key);
                Save();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
