/*
 * Records, in the current user's registry, the parent folders of every platform-named directory
 * found under the roaming terminal data folder. Main walks down nested company, platform and
 * product keys, then writes one numbered path value per match plus a count.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SetMqlPath
{
    static class Program
    {
        public static string _platform = "MQL5";
        public static string _product = "news-feed";
        public static string _company = "Cytevex";


        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software",true);
            try
            {
                rk.CreateSubKey(_company);
                // Each reopen moves rk one level deeper with write access, so later values land in
                // the deepest key.
                rk = rk.OpenSubKey(_company, true);
                rk.CreateSubKey(_platform);
                rk = rk.OpenSubKey(_platform, true);
                rk.CreateSubKey(_product);
                rk = rk.OpenSubKey(_product, true);
                string terminalPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MetaQuotes\\Terminal";
                // The search is recursive; a missing terminal folder throws and ends in the catch.
                var arrayPath = System.IO.Directory.GetDirectories(terminalPath, _platform, SearchOption.AllDirectories);

                if (arrayPath.Length > 0)
                {
                    for (int i = 0; i < arrayPath.Length; i++)
                    {
                        // Strips only the last segment, the platform folder's own name; the stored
                        // value keeps a trailing backslash.
                        rk.SetValue("MqlPath" + i, arrayPath[i].Substring(0, arrayPath[i].Length - _platform.Length));
                    }
                    // Two matches give MqlPath0, MqlPath1 and the string count "2".
                    rk.SetValue("MqlCount", arrayPath.Length.ToString());
                }
                else
                {
                    rk.SetValue("MqlCount", "0");
                }
            }
            catch (Exception)
            {
                // rk still points to the last key opened, so an early failure writes the count at
                // that higher level.
                rk.SetValue("MqlCount", "0");
            }
        }
    }
}
