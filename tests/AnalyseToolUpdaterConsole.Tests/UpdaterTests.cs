/*
 * Runs the built updater as a child process with command-line flags and checks its exit code,
 * stderr text, which processes it ended, the target file's contents and what it removed. Each test
 * instance has its own temporary root and executable name. Running targets are tracked in _started
 * so Dispose can end any that survive. A replacement is a shell script that records its arguments
 * to a file, which WaitForFile polls to confirm the updater launched it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AnalyseToolUpdaterConsole.Tests
{
    /// <summary>
    /// Starts the built updater as its callers do. Targets are copies of /bin/sleep under a unique
    /// name in a temporary folder, so only processes that a test started can match them.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid());
        private readonly string _name = "tool-" + Guid.NewGuid() + ".exe";
        private readonly List<Process> _started = new List<Process>();

        public UpdaterTests() => Directory.CreateDirectory(_root);

        public void Dispose()
        {
            // Only processes still running are killed, and every failure is swallowed so one error
            // cannot stop the rest of the cleanup or the recursive delete.
            foreach (var p in _started)
                try { if (!p.HasExited) p.Kill(); } catch { }
            try { Directory.Delete(_root, true); } catch { }
        }

        private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

        private string CopyOfSleep(string folder)
        {
            // Every copy gets the same _name, so copies in different folders differ only by path.
            string path = Path.Combine(folder, _name);
            File.Copy("/bin/sleep", path);
            return path;
        }

        private Process StartCopy(string path)
        {
            // The argument makes sleep wait 300 seconds, which outlasts any test unless something
            // ends the process.
            var p = Process.Start(new ProcessStartInfo(path, "300") { UseShellExecute = false });
            _started.Add(p);
            // Gives the copy time to be running before the updater is started against it.
            Thread.Sleep(300);
            return p;
        }

        /// <summary>An executable sh script that writes the arguments it gets to argsFile.</summary>
        private string NewVersion(string folder, string argsFile)
        {
            string path = Path.Combine(folder, _name);
            // "$@" joins all arguments with spaces, so the launch arguments "alpha beta" come back
            // as the line "alpha beta".
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > '" + argsFile + "'\n");
            // Waiting for chmod ensures the script is executable before the updater tries to start
            // it.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        private static (int code, string stdout, string stderr) Run(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnalyseToolUpdaterConsole.exe");
            var psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var p = Process.Start(psi))
            {
                // Stderr is read asynchronously while stdout is read to the end, so a full pipe on
                // either stream cannot block the child.
                var stderr = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "updater did not end");
                return (p.ExitCode, stdout, stderr.Result);
            }
        }

        private static string WaitForFile(string path)
        {
            // Polls up to 100 times at 100 ms, about ten seconds; the extra pause lets the script
            // finish writing, and reading throws if the file never appeared.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            Thread.Sleep(100);
            return File.ReadAllText(path).Trim();
        }

        [Fact]
        public void BadInputExitsWithOneAndTouchesNothing()
        {
            string target = CopyOfSleep(Folder("app"));
            byte[] before = File.ReadAllBytes(target);
            var running = StartCopy(target);

            var none = Run("");
            Assert.Equal(1, none.code);
            Assert.Contains("Missing --target", none.stderr);

            var noNew = Run($"--target=\"{target}\"");
            Assert.Equal(1, noNew.code);
            Assert.Contains("Missing --new", noNew.stderr);

            var missingNew = Run($"--target=\"{target}\" --new=\"{Path.Combine(_root, "absent.exe")}\"");
            Assert.Equal(1, missingNew.code);
            Assert.Contains("New exe not found", missingNew.stderr);

            // Neither the running copy nor the target's bytes may be affected by any rejected
            // call.
            Assert.False(running.HasExited);
            Assert.Equal(before, File.ReadAllBytes(target));
        }

        [Fact]
        public void UpdateEndsCopiesSwapsFileLaunchesAndCleansUp()
        {
            string target = CopyOfSleep(Folder("app"));
            var first = StartCopy(target);
            var second = StartCopy(target);
            string staging = Folder("staging");
            string argsFile = Path.Combine(_root, "args.txt");
            string newExe = NewVersion(staging, argsFile);
            string newContent = File.ReadAllText(newExe);

            // Only the first pid is passed, yet both copies must exit. The whole --launchArgs flag
            // is quoted so its space stays inside one argument.
            var run = Run($"--target=\"{target}\" --new=\"{newExe}\" --pid={first.Id} " +
                          $"\"--launchArgs=alpha beta\" --cleanup=\"{staging}\"");

            Assert.True(run.code == 0, run.stdout + run.stderr);
            Assert.True(first.WaitForExit(5000));
            Assert.True(second.WaitForExit(5000));
            Assert.Equal(newContent, File.ReadAllText(target));
            Assert.False(File.Exists(target + ".bak"));
            Assert.False(Directory.Exists(staging));
            Assert.Equal("alpha beta", WaitForFile(argsFile));
        }

        [Fact]
        public void UpdateSparesSameNameElsewhereAndClearsStaleBackup()
        {
            string target = CopyOfSleep(Folder("app"));
            File.WriteAllText(target + ".bak", "left by an earlier run");
            var elsewhere = StartCopy(CopyOfSleep(Folder("other")));
            string argsFile = Path.Combine(_root, "args.txt");
            string newExe = NewVersion(Folder("staging"), argsFile);

            var run = Run($"--target=\"{target}\" --new=\"{newExe}\"");

            Assert.True(run.code == 0, run.stdout + run.stderr);
            Assert.False(File.Exists(target + ".bak"));
            WaitForFile(argsFile);
            // A copy with the same file name in another folder must keep running, so only the
            // target's path may decide which processes end.
            Assert.False(elsewhere.HasExited);
        }
    }
}
