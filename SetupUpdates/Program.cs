/*
 * Updates an installed product from a web package when a newer version is published. Main calls
 * CheckUpdates, which compares the version stored under the current user's registry key with a
 * number fetched from url_check_version. When the remote number is higher, it shows a tray balloon
 * and runs DownloadFiles. DownloadFiles reads the target folders from the same key, downloads and
 * extracts the package into a fixed temp folder, grants the current user full control on each
 * target, copies the extracted tree over it and writes the new version back. Static fields carry
 * state between these steps, so the steps depend on this call order; a failure at any step leaves
 * the stored version as it was.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Configuration;
using System.Security.AccessControl;
using System.Security.Principal;
using SetupUpdates.Properties;

namespace SetupUpdates
{
    static class Program
    {
        #region Variables
        public static string _platform = "MQL5";
        public static string _product = "news-feed";
        public static string _company = "Cytevex";
        /// <summary>
        /// Each URL comes from the app config when present and falls back to the built-in address
        /// otherwise.
        /// </summary>
        public static string url_check_version = ConfigurationManager.AppSettings["url_check_version"] ?? "https://downloads.example/products/mt5/news-feed/version.txt";
        public static string url_package_download = ConfigurationManager.AppSettings["url_package_download"] ?? "https://downloads.example/products/mt5/news-feed/package.zip";
        public static string url_check_connection = ConfigurationManager.AppSettings["url_check_connection"] ?? "http://www.google.com";
        /// <summary>
        /// Stays empty until DownloadLatest runs; the cleanup in DownloadFiles checks for the empty
        /// value before deleting the zip.
        /// </summary>
        public static string temppath = "";
        public static string extractfolderpath = "";
        /// <summary>
        /// Filled by GetAppInstalledPath: AppPath first, then one entry per MqlPath value.
        /// </summary>
        public static List<string> applicationpath = new List<string>();
        /// <summary>
        /// Zero means no version was read; CheckUpdates treats a zero in either field as "do
        /// nothing".
        /// </summary>
        public static float oldversion = 0;
        public static float newversion = 0;
        public static bool AppPathFound = false;
        public static bool FilesDownloaded = false;
        /// <summary>
        /// Created once when the type loads; ShowTips makes it visible and DownloadFiles' finally
        /// hides it again.
        /// </summary>
        private static NotifyIcon notifyIcon1 = new NotifyIcon();
        #endregion

        [STAThread]
        static void Main()
        {
            // Any exception that escapes CheckUpdates ends the program silently.
            try
            {            
                //Check Updates
                CheckUpdates();
            }
            catch (Exception ex)
            {
              
            }
        }

        private static void CheckUpdates()
        {
            try
            {
                GetOldVersion();
                GetNewVersion();
                // Both values stay 0 when the registry has no Version or the fetch or parse
                // failed. For example, stored "1.2" and remote "1.3@..." give 1.2 < 1.3, so the
                // update runs; equal or lower remote numbers exit.
                if (oldversion != 0 && newversion != 0)
                {
                    if (oldversion < newversion)
                    {
                        ShowTips();
                        DownloadFiles();
                    }
                    else
                    {
                        Application.Exit();
                    }
                }
                else
                {                 
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {

            }
        }

        private static void ShowTips()
        {
            notifyIcon1.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon1.Icon = Properties.Resources.cytevex;
            notifyIcon1.Text = _company + " " + _product + " Updates";
            notifyIcon1.Visible = true;

            // Handlers.
            notifyIcon1.BalloonTipClicked += delegate (object sender, EventArgs e)
            {
                // Handle balloon tip clicked.
                MessageBox.Show("cool");
            };
            notifyIcon1.Click += delegate (object sender, EventArgs e)
            {
                // Handle icon clicked.
                MessageBox.Show("cool");
            };

            notifyIcon1.BalloonTipClicked += new System.EventHandler(notifyIcon1_Click);
            notifyIcon1.Click += new System.EventHandler(notifyIcon1_Click);

            notifyIcon1.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon1.BalloonTipText = "Updating " + _product;
            notifyIcon1.BalloonTipTitle = _company + " " + _product + " Updates";
            // The balloon is shown with a 10000 ms timeout, and the update below starts without
            // waiting for it.
            notifyIcon1.ShowBalloonTip(10000);
        }

        private static void notifyIcon1_Click(object sender, EventArgs e)
        {
        }

        private static void GetOldVersion()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);          
                // Each level is opened only after checking that it exists. A missing company,
                // platform or product key leaves oldversion at 0.
                if (rk.OpenSubKey(_company, true) != null)
                {
                    rk = rk.OpenSubKey(_company, true);
                    if (rk.OpenSubKey(_platform, true) != null)
                    {
                        rk = rk.OpenSubKey(_platform, true);
                        if (rk.OpenSubKey(_product, true) != null)
                        {
                            rk = rk.OpenSubKey(_product, true);
                            if (rk.GetValue("Version") != null)
                            {
                                // Invariant culture makes "1.2" parse the same way on machines
                                // whose decimal separator is a comma.
                                oldversion = float.Parse(rk.GetValue("Version").ToString(), System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        private static void GetNewVersion()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    if (CheckForInternetConnection())
                    {
                        // Sets the process-wide protocol, so the later package download also uses
                        // TLS 1.2.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        // Only the text before the first '@' is the version. For example,
                        // "2.1@notes" gives "2.1"; text without '@' is used whole.
                        string version = wc.DownloadString(url_check_version).Split('@')[0];

                        newversion = float.Parse(version, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    else
                    {
                        Application.Exit();
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        public static bool CheckForInternetConnection()
        {
            try
            {
                // A probe is treated as connected as soon as the stream opens; any exception, such
                // as a DNS or HTTP failure, returns false.
                using (var client = new WebClient())
                {
                    using (var stream = client.OpenRead(url_check_connection))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static void DownloadFiles()
        {
            try
            {
                //Get App Path
                GetAppInstalledPath();
                // Set only when the registry has AppPath and an MqlCount above zero.
                if (AppPathFound == true)
                {
                    DownloadLatest();

                    // The version is written only after the loop, so a permission or copy
                    // exception, caught below, leaves the old version for the next run.
                    if (FilesDownloaded == true && applicationpath.Count > 0)
                    {
                        for (int i = 0; i < applicationpath.Count; i++)
                        {
                            string path = applicationpath[i];
                            // A target is copied only if this returns true. An access-control
                            // exception thrown here skips every remaining target.
                            if (SetPermissions(path))
                            {
                                // Copies the extracted "package" folder's contents into the
                                // target, overwriting files of the same name.
                                DirectoryCopy(extractfolderpath, path + "\\", true);
                            }                        
                        }

                        //Update new version
                        SetNewVersion();

                        Application.Exit();
                    }
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                // Also when a step above failed: the Version stays old, so the next run tries again.
                if (Directory.Exists(extractfolderpath))
                {
                    // Runs after success and failure alike, so the fixed temp folder does not keep
                    // stale files for the next run.
                    Directory.Delete(extractfolderpath, true);
                }

                /////Delete temp file
                if (temppath != "" && File.Exists(temppath + "\\package.zip"))
                {
                    File.Delete(temppath + "\\package.zip");
                }

                // Hides the tray icon so it does not linger after the process ends.
                notifyIcon1.Visible = false;
                notifyIcon1.Icon = null;
            }
        }

        private static void GetAppInstalledPath()
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
            if (rk.OpenSubKey(_company, true) != null)
            {
                rk = rk.OpenSubKey(_company, true);
                if (rk.OpenSubKey(_platform, true) != null)
                {
                    rk = rk.OpenSubKey(_platform, true);
                    if (rk.OpenSubKey(_product, true) != null)
                    {
                        rk = rk.OpenSubKey(_product, true);
                        if (rk.GetValue("AppPath") != null)
                        {
                            // AppPath is added even if MqlCount later turns out to be zero, but
                            // AppPathFound then stays false and nothing is copied.
                            applicationpath.Add(rk.GetValue("AppPath").ToString());
                        
                            if (rk.GetValue("MqlCount") != null)
                            {                              
                                // MqlCount is stored as a string, so it is parsed back. A
                                // non-numeric value throws here and is caught by DownloadFiles.
                                int mqlcount = Convert.ToInt32(rk.GetValue("MqlCount").ToString());
                                if(mqlcount > 0)
                                {
                                    for (int i = 0; i < mqlcount; i++)
                                    {
                                        // Expects MqlPath0 to MqlPath(count-1) to exist; a missing
                                        // one throws on ToString and ends the update.
                                        applicationpath.Add(rk.GetValue("MqlPath" + i.ToString()).ToString());
                                    }
                                    AppPathFound = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void DownloadLatest()
        {
            try
            {
                if (CheckForInternetConnection())
                {
                    temppath = GetTemporaryDirectory();
                    extractfolderpath = temppath + "\\package";

                    string originalpath = temppath + "\\package.zip";
                    using (WebClient wclient = new WebClient())
                    {
                        // Any old zip is removed first, so a failed download leaves no file,
                        // extraction throws, and FilesDownloaded stays false.
                        if (File.Exists(originalpath))
                        {
                            File.Delete(originalpath);
                        }
                        try
                        {
                            wclient.DownloadFile(url_package_download, originalpath);
                        }
                        catch (Exception ex)
                        {

                        }

                        // ExtractToDirectory does not overwrite existing files, so an earlier
                        // extraction must be removed first.
                        if (Directory.Exists(extractfolderpath))
                        {
                            Directory.Delete(extractfolderpath, true);
                        }

                        // Extract zip file 
                        ZipFile.ExtractToDirectory(originalpath, temppath);
                        FilesDownloaded = true;
                    }
                }
                else
                {
                    Application.Exit();
                }

            }
            catch (Exception ex)
            {

            }
        }

        public static string GetTemporaryDirectory()
        {
            // The folder name is the same on every run, and CreateDirectory does nothing when it
            // already exists, so runs reuse one location.
            string tempDirectory = Path.Combine(Path.GetTempPath(), _company +  "Updates");
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            // Subdirectories are listed before the existence check, so a missing source throws
            // from GetDirectories rather than the exception below.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the source directory does not exist, throw an exception.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory does not exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }


            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {

                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);

                // Copy the file.
                file.CopyTo(temppath, true);
            }

            // If copySubDirs is true, copy the subdirectories.
            if (copySubDirs)
            {

                // Recurses into each subfolder, so the whole tree is mirrored; each file
                // overwrites an existing copy of the same name.
                foreach (DirectoryInfo subdir in dirs)
                {
                    // Create the subdirectory.
                    string temppath = Path.Combine(destDirName, subdir.Name);

                    // Copy the subdirectories.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        private static void SetNewVersion()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
                if (rk.OpenSubKey(_company, true) != null)
                {
                    rk = rk.OpenSubKey(_company, true);
                    if (rk.OpenSubKey(_platform, true) != null)
                    {
                        rk = rk.OpenSubKey(_platform, true);
                        if (rk.OpenSubKey(_product, true) != null)
                        {
                            rk = rk.OpenSubKey(_product, true);
                            // The new version is written only when a Version value already exists;
                            // the updater never creates one.
                            if (rk.GetValue("Version") != null)
                            {
                                // Written with invariant culture so GetOldVersion's invariant
                                // parse reads it back. For example, 1.3f is stored as "1.3".
                                rk.SetValue("Version", newversion.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
               
            }
        }

        private static bool SetPermissions(string dirPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(dirPath);
            WindowsIdentity self = System.Security.Principal.WindowsIdentity.GetCurrent();
            DirectorySecurity dSecurity;
            try
            {
                dSecurity = dInfo.GetAccessControl();
            }
            catch (PlatformNotSupportedException)
            {
                // No Windows ACLs here (Mono): the folder keeps its own permissions.
                return true;
            }
            // Grants the current user full control that is inherited by files and subfolders, so
            // the copy can overwrite what is inside.
            dSecurity.AddAccessRule(new FileSystemAccessRule(self.Name, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            // Failures in SetAccessControl are not caught here and propagate to DownloadFiles.
            dInfo.SetAccessControl(dSecurity);
            return true;
        }     
    }
}
