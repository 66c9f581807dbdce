/*
 * Each test starts the update-server stub serving version 1.1 and a package, then seeds the
 * registry with an installed version, an app folder and one terminal folder, and runs
 * SetupUpdates. When the installed version is 1.0, both folders must receive the package files,
 * Version must become 1.1 and the temporary download must be gone. When it is already 1.1, the
 * folders, the temp area and Version must stay as they were.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    // One class, so the two tests never share the stand-in server's port at once.
    public class SetupUpdatesTests
    {
        [Fact]
        public void InstallsANewerPackageIntoEveryFolder()
        {
            using (var box = new Sandbox())
            {
                Serve(box);
                string app = box.Dir("app"), mql = box.Dir("terminal");
                Seed(box, "1.0", app, mql);

                box.Tool("SetupUpdates.exe");

                foreach (string folder in new[] { app, mql })
                {
                    // Both the root file and the file in the subfolder are checked, so nested
                    // folders in the package must be extracted too.
                    Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "news.ex5")));
                    Assert.Equal("deep", File.ReadAllText(Path.Combine(folder, "Include", "feed.mqh")));
                }
                Assert.Equal("1.1", box.Query(Sandbox.Key, "Version"));
                // The temp area lies under the sandbox's TMPDIR, so these checks see only this
                // test's files.
                string temp = Path.Combine(box.Home, "tmp", "CytevexUpdates");
                Assert.False(Directory.Exists(Path.Combine(temp, "package")));
                Assert.False(File.Exists(Path.Combine(temp, "package.zip")));
            }
        }

        [Fact]
        public void LeavesEverythingWhenNotNewer()
        {
            using (var box = new Sandbox())
            {
                Serve(box);
                string app = box.Dir("app"), mql = box.Dir("terminal");
                Seed(box, "1.1", app, mql);

                box.Tool("SetupUpdates.exe");

                // Seed left both folders empty, so any entry here would mean files were installed.
                Assert.Empty(Directory.GetFileSystemEntries(app));
                Assert.Empty(Directory.GetFileSystemEntries(mql));
                Assert.False(Directory.Exists(Path.Combine(box.Home, "tmp", "CytevexUpdates")));
                Assert.Equal("1.1", box.Query(Sandbox.Key, "Version"));
            }
        }

        static void Seed(Sandbox box, string version, string app, string mql)
        {
            box.Reg(Sandbox.Key, "Version", version);
            box.Reg(Sandbox.Key, "AppPath", app);
            box.Reg(Sandbox.Key, "MqlCount", "1");
            box.Reg(Sandbox.Key, "MqlPath0", mql);
            // The config is copied beside the tool in the test binaries folder, replacing any
            // earlier copy.
            File.Copy(Path.Combine(Sandbox.Stubs, "SetupUpdates.exe.config"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupUpdates.exe.config"), true);
        }

        // Starts stubs/update-server on a folder with version.txt offering 1.1 and a package.zip holding a
        // file and a subfolder, and waits until it answers.
        static void Serve(Sandbox box)
        {
            string package = box.Dir("build", "package", "Include");
            File.WriteAllText(Path.Combine(package, "feed.mqh"), "deep");
            // Going up from Include puts news.ex5 at the package root.
            File.WriteAllText(Path.Combine(package, "..", "news.ex5"), "new");
            string site = box.Dir("site");
            // The served text starts with 1.1, the version both tests compare against.
            File.WriteAllText(Path.Combine(site, "version.txt"), "1.1@2026-12-01");
            // Passing true puts the package folder itself into the archive, so entries start with
            // package/, while the assertions expect news.ex5 directly in each target folder.
            ZipFile.CreateFromDirectory(Path.Combine(box.Home, "build", "package"), Path.Combine(site, "package.zip"),
                CompressionLevel.Optimal, true);

            box.Background(Path.Combine(Sandbox.Stubs, "update-server"), site);
            // Polls up to 100 times, sleeping 100 ms after each failed attempt, for about ten
            // seconds in all.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try
                {
                    // A successful connection to port 8765 means the server is listening, and the
                    // probe connection is closed at once.
                    using (new TcpClient("127.0.0.1", 8765)) return;
                }
                catch (SocketException) { }
            }
            throw new TimeoutException("update-server");
        }
    }
}
