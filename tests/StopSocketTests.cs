using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    // One class, so the two tests never run at once: StopSocket ends every process of the name.
    public class StopSocketTests
    {
        const string Run = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "NewsfeedServiceMT5";

        [Fact]
        public void RemovesTheRunEntryAndEndsTheService()
        {
            using (var box = new Sandbox())
            {
                string app = box.Dir("app");
                // An empty file is enough to make the service executable exist in the app folder,
                // which the second test leaves out.
                File.WriteAllText(Path.Combine(app, Name + ".exe"), "");
                box.Reg(Sandbox.Key, "AppPath", app);
                box.Reg(Run, Name, Path.Combine(app, Name + ".exe"));
                // This unrelated entry shows that only the service's own value is removed.
                box.Reg(Run, "Other", "other.exe");
                var service = StartService(box);

                box.Tool("StopSocket.exe");

                Assert.True(service.WaitForExit(10000));
                Assert.Null(box.Query(Run, Name));
                Assert.Equal("other.exe", box.Query(Run, "Other"));
            }
        }

        [Fact]
        public void TouchesNothingWhenAppPathLacksTheService()
        {
            using (var box = new Sandbox())
            {
                box.Reg(Sandbox.Key, "AppPath", box.Dir("app"));
                box.Reg(Run, Name, "service.exe");
                var service = StartService(box);

                box.Tool("StopSocket.exe");

                // Still running after one second is taken to mean StopSocket left it alone.
                Assert.False(service.WaitForExit(1000));
                Assert.Equal("service.exe", box.Query(Run, Name));
            }
        }

        // A copy of sleep under the service's name stands in for the running service.
        static Process StartService(Sandbox box)
        {
            string exe = Path.Combine(box.Dir("bin"), Name);
            // Copying sleep under the service name makes the process carry that name, and with 300
            // it runs until it is killed or the sandbox is disposed.
            File.Copy("/bin/sleep", exe);
            return box.Background(exe, "300");
        }
    }
}
