/*
 * Gives each test its own temporary home folder with a tmp subfolder, and starts every child
 * process with HOME and TMPDIR pointing there, so registry values and per-user folders written
 * under Mono stay inside it. Run waits for a process and hands back its output, or null on
 * failure. Background processes are kept in a list until Dispose kills them and deletes the home.
 * Registry reads and writes go through the reg stub, found by walking up from the test binaries to
 * the folder that holds stubs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// A fresh HOME (so a fresh Mono registry and ApplicationData) and TMPDIR for one test, in
    /// which the built tools and the stubs run.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        public const string Key = @"HKCU\Software\Cytevex\MQL5\news-feed";
        public static readonly string Stubs = Path.Combine(FindRoot(), "stubs");
        public readonly string Home = Path.Combine(Path.GetTempPath(), "sandbox-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> background = new List<Process>();

        public Sandbox()
        {
            Directory.CreateDirectory(Path.Combine(Home, "tmp"));
        }

        ProcessStartInfo Start(string file, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(Home, "tmp");
            // Mono's MONO_IOMAP=all lets programs reach files by paths that differ in case or use
            // backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Without XDG_CONFIG_HOME, programs fall back to HOME/.config, which is where the
            // tests build their folder trees.
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            return info;
        }

        public string Run(string file, params string[] args)
        {
            using (var process = Process.Start(Start(file, args)))
            {
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // block while this side waits.
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000)) throw new TimeoutException(file);
                // A nonzero exit gives null, so Query returns null for a value that does not
                // exist.
                return process.ExitCode == 0 ? output.TrimEnd('\n') : null;
            }
        }

        // Starts a process that runs until it ends itself or the sandbox is disposed.
        public Process Background(string file, params string[] args)
        {
            var info = Start(file, args);
            // Output is not redirected, so nothing has to drain it while the process runs.
            info.RedirectStandardOutput = false;
            var process = Process.Start(info);
            background.Add(process);
            return process;
        }

        /// <summary>
        /// The exit code and output are discarded, so a failing tool shows up only through the
        /// assertions that follow.
        /// </summary>
        public void Tool(string exe) => Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe));

        public void Reg(string key, string name, string value) => Run(Path.Combine(Stubs, "reg"), "add", key, name, value);

        public string Query(string key, string name) => Run(Path.Combine(Stubs, "reg"), "query", key, name);

        public string Dir(params string[] parts)
        {
            // For example, Dir("app", "x") creates and returns Home/app/x, including any missing
            // parents.
            string path = Path.Combine(new[] { Home }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        public void Dispose()
        {
            // Background processes are ended before the home is deleted, so none of them outlives
            // the test.
            foreach (var process in background)
            {
                if (!process.HasExited) process.Kill();
                process.Dispose();
            }
            Directory.Delete(Home, true);
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
