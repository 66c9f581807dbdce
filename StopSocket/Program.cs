/*
 * Stops a background server by reading its install folder from a nested key under the current
 * user's Software registry key. If the server's executable exists there, its startup entry is
 * removed from the current user's Run key and every process with its name is killed. GetServerPath
 * fills the static serverpath field that StopServer then reads, so it must run first. If any key
 * or the AppPath value is missing, serverpath stays empty and nothing is stopped.
 */
namespace StopSocket
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using Microsoft.Win32;

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {

       
            try
            {
                StopServer();

                Application.Exit();
            }
            catch (Exception ex)
            {
            }


        }

        private static void GetAppPath()
        {
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey("Software", true);
            if (subKey.OpenSubKey("Cytevex", true) != null)
            {
                subKey = subKey.OpenSubKey("Cytevex", true);
                if (subKey.OpenSubKey("MQL5", true) != null)
                {
                    subKey = subKey.OpenSubKey("MQL5", true);
                    if (subKey.OpenSubKey("news-feed", true) != null)
                    {
                        subKey = subKey.OpenSubKey("news-feed", true);
                        if (subKey.GetValue("AppPath") != null)
                        {
                            // Same key walk as GetServerPath, but builds the path of a different
                            // executable in the same folder and stores it in apppath.
                            apppath = subKey.GetValue("AppPath").ToString() + "\\SetupUpdates.exe";
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Opens one key level at a time and stops at the first missing subkey, so serverpath keeps
        /// its initial empty value unless AppPath is found.
        /// </summary>
        private static void GetServerPath()
        {
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey("Software", true);
            if (subKey.OpenSubKey("Cytevex", true) != null)
            {
                subKey = subKey.OpenSubKey("Cytevex", true);
                if (subKey.OpenSubKey("MQL5", true) != null)
                {
                    subKey = subKey.OpenSubKey("MQL5", true);
                    if (subKey.OpenSubKey("news-feed", true) != null)
                    {
                        subKey = subKey.OpenSubKey("news-feed", true);
                        if (subKey.GetValue("AppPath") != null)
                        {
                            serverpath = subKey.GetValue("AppPath").ToString() + "\\NewsfeedServiceMT5.exe";
                        }
                    }
                }
            }

        }

        private static void StopServer()
        {
            GetServerPath();
            const string _serverName = "NewsfeedServiceMT5";




            // An empty path means the registry lookup found nothing.
            if (serverpath != "")
            {
                // Collapses doubled backslashes, e.g. when the stored AppPath already ends in a
                // backslash and the appended "\\" makes "C:\App\\NewsfeedServiceMT5.exe"; the first
                // character is kept, so a network path's leading "\\" stays.
                serverpath = serverpath[0] + serverpath.Substring(1).Replace("\\\\", "\\");
                if (System.IO.File.Exists(serverpath))
                {
                    RegistryKey rk =
                        Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                    // Passing false makes a missing Run value a no-op instead of an exception.
                    rk.DeleteValue(_serverName, false);

                    // GetProcessesByName matches the name without its ".exe" extension, so
                    // _serverName is used here.
                    foreach (Process pr in Process.GetProcessesByName(_serverName))
                    {
                        pr.Kill();
                    }
                }
            }


        }

        /// <summary>
        /// Empty string marks "path not found" for the checks in StopServer.
        /// </summary>
        private static string apppath = "";
        private static string serverpath = "";
    }
}
