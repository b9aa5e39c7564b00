/*
 * Keeps the launcher's settings as one JSON dictionary in the user's local application data
 * folder. The static constructor builds the path, creates the folder and loads the file, so the
 * first use of any property reads from disk. Getters go through Get, which falls back to Defaults
 * when a key is missing or holds a value of another type. Setters change memory only, until Save
 * writes the whole dictionary back. The password is encrypted with Windows DPAPI for the current
 * user and stored behind a text prefix, and stored text without that prefix is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DDO_Launcher.Services
{
    public static class AppSettings
    {
        private static readonly string FilePath;
        private const string ProtectedPrefix = "dpapi:";
        /// <summary>
        /// Holds only keys loaded from the file or set since then. Keys compare case-insensitively,
        /// so "AccountText" and "accountText" are one entry. Keys in the file that no property uses
        /// are kept and written back by Save.
        /// </summary>
        private static Dictionary<string, object> _values =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Defaults are never written to the file. They take effect only through Get.
        /// </summary>
        private static readonly Dictionary<string, object> Defaults =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["accountText"]           = "",
                ["passwordText"]          = "",
                ["rememberMe"]            = false,
                ["installedTranslationPatchETag"] = "",
                ["translationPatchUrl"]   = "https://translations.example/DDON-translation/refs/heads/main/English/gmd.csv",
                ["translationLanguage"]   = "",
                ["firstInstalledTranslation"] = false,
                ["lastServerSelected"]    = 0,
                ["launcherUpdateHash"]    = "",
                ["installPath"]           = "",
                ["emailText"]             = "",
                ["lastSyncTimestamp"]     = "",
            };

        static AppSettings()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SyteNor");
            // Does nothing if the folder already exists. Save needs the folder in place before it
            // can write the file.
            Directory.CreateDirectory(dir);

            FilePath = Path.Combine(dir, "launcher_settings.json");

            Load();
        }

        private static void Load()
        {
            // If the file is unreadable or its JSON is malformed, the exception is thrown before
            // anything is merged. _values then stays empty and every property returns its default.
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    // Reading each value as a JsonElement keeps its JSON kind, so ConvertElement
                    // can turn it back into a string, bool or number.
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                    if (loaded != null)
                    {
                        foreach (var kvp in loaded)
                        {
                            _values[kvp.Key] = ConvertElement(kvp.Value);
                        }
                    }
                }
            }
            catch { }
        }

        public static void Save()
        {
            // Write errors are swallowed. A failed save gives no sign, and the changes live only
            // in memory.
            try
            {
                var json = JsonSerializer.Serialize(_values, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }

        private static T Get<T>(string key)
        {
            // A stored value of the wrong type is skipped. For example, a lastServerSelected
            // stored as "5" or 5.5 is not an int, so Get returns the default 0.
            if (_values.TryGetValue(key, out var val) && val is T typed)
                return typed;
            if (Defaults.TryGetValue(key, out var def) && def is T tdef)
                return tdef;
            // A key with neither a stored value nor a default gives default(T), which is null for
            // string.
            return default!;
        }

        private static void Set(string key, object value)
        {
            _values[key] = value;
        }

        private static object ConvertElement(JsonElement elem)
        {
            return elem.ValueKind switch
            {
                JsonValueKind.String => elem.GetString() ?? "",
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => elem.TryGetInt32(out int i) ? (object)i : elem.GetDouble(),
                _ => elem.ToString()
            };
        }

        private static string ProtectString(string value)
        {
            // A null or empty password is stored as it is, so clearing it stores no ciphertext.
            if (string.IsNullOrEmpty(value))
                return value;
            // CurrentUser scope means only the same Windows user can decrypt. For example, "abc"
            // is stored as "dpapi:" followed by the Base64 text of the encrypted bytes.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(bytes);
        }

        private static string UnprotectString(string stored)
        {
            // A value without the prefix is taken to be plain text and returned unchanged.
            if (string.IsNullOrEmpty(stored) || !stored.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
                return stored;
            try
            {
                var bytes = Convert.FromBase64String(stored.Substring(ProtectedPrefix.Length));
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        public static string AccountText
        {
            get => Get<string>("accountText");
            set => Set("accountText", value);
        }

        public static string PasswordText
        {
            // Decrypts on every read and encrypts on every write, so _values only ever holds the
            // protected form of a non-empty password.
            get => UnprotectString(Get<string>("passwordText"));
            set => Set("passwordText", ProtectString(value));
        }

        public static bool RememberMe
        {
            get => Get<bool>("rememberMe");
            set => Set("rememberMe", value);
        }

        public static string InstalledTranslationPatchETag
        {
            get => Get<string>("installedTranslationPatchETag");
            set => Set("installedTranslationPatchETag", value);
        }

        public static string TranslationPatchUrl
        {
            get => Get<string>("translationPatchUrl");
            set => Set("translationPatchUrl", value);
        }

        public static string TranslationLanguage
        {
            get => Get<string>("translationLanguage");
            set => Set("translationLanguage", value);
        }

        public static bool FirstInstalledTranslation
        {
            get => Get<bool>("firstInstalledTranslation");
            set => Set("firstInstalledTranslation", value);
        }

        public static int LastServerSelected
        {
            get => Get<int>("lastServerSelected");
            set => Set("lastServerSelected", value);
        }

        public static string LauncherUpdateHash
        {
            get => Get<string>("launcherUpdateHash");
            set => Set("launcherUpdateHash", value);
        }

        public static string InstallPath
        {
            get => Get<string>("installPath");
            set => Set("installPath", value);
        }

        public static string EmailText
        {
            get => Get<string>("emailText");
            set => Set("emailText", value);
        }

        public static string LastSyncTimestamp
        {
            get => Get<string>("lastSyncTimestamp");
            set => Set("lastSyncTimestamp", value);
        }
    }
}
