/*
 * Keeps user settings in a key=value text file under the local application data folder and reads
 * them back into an AppSettings. Load returns defaults when the file is missing and overrides only
 * the keys it finds. Save rewrites the whole file. The API key is encrypted with Windows DPAPI for
 * the current user before writing and decrypted on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FrameTranslatePc
{
    internal static class SettingsStore
    {
        private static readonly string DirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FrameTranslatePc");
        private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.ini");

        public static AppSettings Load()
        {
            AppSettings settings = new AppSettings();

            if (!File.Exists(FilePath))
            {
                // With no file, every setting keeps its AppSettings default.
                return settings;
            }

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
            foreach (string line in lines)
            {
                // Splitting at the first '=' keeps later '=' characters in the value, such as
                // Base64 padding in the encrypted key. Lines with no '=' or starting with '=' are
                // skipped.
                int index = line.IndexOf('=');
                if (index > 0)
                {
                    // Keys ignore case, and a repeated key overwrites the earlier one, so the last
                    // occurrence wins.
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }

            if (values.ContainsKey("target")) settings.TargetLanguageKey = values["target"];
            if (values.ContainsKey("mode")) settings.SelectionMode = values["mode"];
            if (values.ContainsKey("deepl")) settings.DeepLApiKey = Unprotect(values["deepl"]);
            // A missing or unparseable coordinate becomes int.MinValue.
            if (values.ContainsKey("fabX")) settings.FloatingButtonX = ParseInt(values["fabX"], int.MinValue);
            if (values.ContainsKey("fabY")) settings.FloatingButtonY = ParseInt(values["fabY"], int.MinValue);

            return settings;
        }

        public static void Save(AppSettings settings)
        {
            if (!Directory.Exists(DirectoryPath))
            {
                Directory.CreateDirectory(DirectoryPath);
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("target=" + Clean(settings.TargetLanguageKey));
            builder.AppendLine("mode=" + Clean(settings.SelectionMode));
            builder.AppendLine("deepl=" + Protect(settings.DeepLApiKey));
            builder.AppendLine("fabX=" + settings.FloatingButtonX);
            builder.AppendLine("fabY=" + settings.FloatingButtonY);

            // Replaces the whole file on each save, so keys written elsewhere are lost.
            File.WriteAllText(FilePath, builder.ToString(), Encoding.UTF8);
        }

        private static string Clean(string value)
        {
            // Removing line breaks stops a value from spilling onto a new line that Load would
            // read as another key. Null becomes empty.
            return (value ?? "").Replace("\r", "").Replace("\n", "").Trim();
        }

        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            return int.TryParse(value, out parsed) ? parsed : fallback;
        }

        private static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            byte[] data = Encoding.UTF8.GetBytes(plainText);
            // CurrentUser scope means only the same Windows account can decrypt the value.
            byte[] encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        private static string Unprotect(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return "";
            }

            try
            {
                byte[] encrypted = Convert.FromBase64String(encoded);
                byte[] data = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // Bad Base64 or data that cannot be decrypted, for example a file copied from
                // another account, yields an empty key instead of an exception.
                return "";
            }
        }
    }
}
