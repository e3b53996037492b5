using System;
using System.IO;
using System.Text.RegularExpressions;

namespace LorneRen.OemFrameworkNET
{
    /// <summary>
    /// The OEM preferences of this installation, loaded once per process from the preferences
    /// file that lies beside this assembly.
    /// </summary>
    public class OemFramework
    {
        public const String PreferencesFileName = "LorneRen.OemPreferences.dat";

        private static readonly Regex s_tokenRegex = new Regex(@"\$\((?<path>[^)]+)\)");
        private static OemFramework s_instance;

        private readonly OemPreferences m_preferences;

        private OemFramework()
        {
            m_preferences = new OemPreferences();
            m_preferences.Load(Path.Combine(Path.GetDirectoryName(typeof(OemFramework).Assembly.Location), PreferencesFileName));
        }

        public static OemFramework Instance
        {
            get
            {
                if (s_instance == null)
                {
                    lock (typeof(OemFramework))
                    {
                        if (s_instance == null)
                        {
                            s_instance = new OemFramework();
                        }
                    }
                }

                return s_instance;
            }
        }

        /// <summary>Gets the loaded preferences</summary>
        public static OemPreferences Preferences
        {
            get { return Instance.m_preferences; }
        }

        /// <summary>
        /// Replaces each $(path) token with the string value of that preference, for example
        /// $(OEM/ProductDir); a token naming no string preference is left as it is.
        /// </summary>
        public String ExpandString(String text)
        {
            return s_tokenRegex.Replace(text, match =>
            {
                String value;
                return m_preferences.TryGetValue(match.Groups["path"].Value, out value) ? value : match.Value;
            });
        }
    }
}
