/*
 * Keeps gain, AGC and language as shared static state that Load fills from a key=value text file
 * and Save writes back in the same format. I/O and permission errors are swallowed both ways, so
 * neither call throws for a bad file.
 */
using System;
using System.Globalization;
using System.IO;

namespace ScopeViewApp
{
    /// <summary>
    /// Gain, AGC and language, kept as key=value lines in the user's application-data folder.
    /// </summary>
    internal static class AppSettings
    {
        /// <summary>
        /// Not readonly, so callers such as the tests can point it at another file before Load or
        /// Save runs.
        /// </summary>
        internal static string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScopeView", "settings.txt");

        /// <summary>Tenths of a dB; 157 is the sources' own default.</summary>
        public static int GainTenths = 157;
        public static bool Agc;

        /// <summary>
        /// Reads the file and applies its language; a missing or unreadable file leaves the defaults.
        /// </summary>
        public static void Load()
        {
            // Resetting first means a second Load keeps nothing from an earlier file.
            GainTenths = 157;
            Agc = false;
            string language = "zh";
            try
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // Splits at the first '=', so "language=a=b" gives the value "a=b".
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    int n;
                    bool b;
                    // An unparsable value such as "15.7" is skipped, and a later duplicate key
                    // overrides an earlier one.
                    if (key == "gain" && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                        GainTenths = n;
                    else if (key == "agc" && bool.TryParse(value, out b))
                        Agc = b;
                    else if (key == "language")
                        language = value;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Runs even after a read error, so I18n then gets the default language.
            I18n.Language = language;
        }

        public static void Save()
        {
            try
            {
                // Without this, the first save would fail with an IOException that is silently
                // swallowed.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new[]
                {
                    "gain=" + GainTenths.ToString(CultureInfo.InvariantCulture),
                    "agc=" + (Agc ? "true" : "false"),
                    "language=" + I18n.Language
                });
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
