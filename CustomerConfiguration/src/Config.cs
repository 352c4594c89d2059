/*
 * Loads a pack's display and help settings from an INI file through the Win32 profile API. Each
 * property is read once in the constructor and keeps a built-in fallback colour or URL. Colour
 * strings go through ColorParser. Help paths are kept per supported locale and chosen at call time
 * from the current UI culture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;

namespace CustomerConfiguration
{
    public class Config
    {
        private static readonly string[] SupportingLocales = { "ja-JP", "en-US" };
        
        public string IdentityFileName { get; }
        public string ImageFileName { get; }
        public string CustomerUrl { get; }
        public Color CustomerStringColor { get; }
        public Color FrameColorStandby { get; }
        public Color FrameColorWorking { get; }
        public Color BackgroundColor { get; }
        public Dictionary<string, string> HelpFilePath { get; }

        [DllImport("kernel32.dll")]
        public static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName
        );

        /// <summary>
        /// Returns the value of key in [section]. If the key or file is missing, the library
        /// returns defaultValue. Values are truncated to fit the 1023 characters passed as the
        /// buffer size.
        /// </summary>
        public static string Read(string file, string section, string key, string defaultValue = null)
        {
            var sb = new StringBuilder(1024);
            GetPrivateProfileString(section, key, defaultValue, sb, 1023, file);
            return sb.ToString();
        }

        public Config(string configFilePath)
        {
            Contract.Requires(configFilePath != null);

            // [Authenticate] IdentityFile
            IdentityFileName = Read(configFilePath, "Authenticate", "IdentityFile");
            // [Resources] TitleImage
            ImageFileName = Read(configFilePath, "Resources", "TitleImage");
            // [Footer] Url
            CustomerUrl = Read(configFilePath, "Footer", "Url", "http://vendor.example");
            // [Footer] Color
            CustomerStringColor = ColorParser(Read(configFilePath, "Footer", "Color", ""), Colors.White);
            // [FrameColor] Standby
            FrameColorStandby = ColorParser(Read(configFilePath, "FrameColor", "Standby", ""), Colors.Blue);
            // [FrameColor] Working
            FrameColorWorking = ColorParser(Read(configFilePath, "FrameColor", "Working", ""), Colors.Orange);
            // [Background] Color
            BackgroundColor = ColorParser(Read(configFilePath, "Background", "Color", ""), Colors.White);
            // [Help]
            HelpFilePath = new Dictionary<string, string>();
            // Every supported locale gets an entry, and a missing INI key stores "". GetHelpPath
            // can therefore index "en-US" without a lookup failure.
            foreach (var locale in SupportingLocales)
            {
                HelpFilePath[locale] = Read(configFilePath, "Help", locale, "");
                Console.WriteLine("locale: " + locale + ", path: " + HelpFilePath[locale]);
            }
        }

        /// <summary>
        /// Only an exact culture name matches. For example, "ja-JP" gets its own path, while
        /// "fr-FR" or the neutral "ja" fall back to the "en-US" entry.
        /// </summary>
        public string GetHelpPath()
        {
            var culture = CultureInfo.CurrentUICulture.ToString();
            Console.WriteLine(String.Format("culture: {0}, exists: {1}", culture, HelpFilePath.ContainsKey(culture)));
            if (HelpFilePath.ContainsKey(culture))
            {
                return HelpFilePath[culture];
            }
            else
            {
                return HelpFilePath["en-US"];
            }
        }

        /// <summary>
        /// Accepts "#RRGGBB" or "#RRGGBBAA" once spaces are removed, with alpha last. For example,
        /// "# FF 80 00" gives R=255, G=128, B=0, A=255, and "#FF800080" gives A=128. Any other
        /// shape returns defaultColor unchanged. Non-hex digits of the right length make byte.Parse
        /// throw FormatException, which is not caught here.
        /// </summary>
        private static Color ColorParser(string color, Color defaultColor)
        {
            color =color.Replace(" ", "");
            // Color is a struct, so c is a copy, and setting its channels never alters the Colors
            // value that was passed in.
            var c = defaultColor;
            Console.WriteLine(color);
            if (color.StartsWith("#") && (color.Length == "#000000".Length || color.Length == "#00000000".Length))
            {
                c.R = byte.Parse(color.Substring(1, 2), NumberStyles.HexNumber);
                c.G = byte.Parse(color.Substring(3, 2), NumberStyles.HexNumber);
                c.B = byte.Parse(color.Substring(5, 2), NumberStyles.HexNumber);
                if (color.Length > "#000000".Length)
                {
                    c.A = byte.Parse(color.Substring(7, 2), NumberStyles.HexNumber);
                }
                else
                {
                    c.A = 255;
                }
            }
            return c;
        }
    }
}
