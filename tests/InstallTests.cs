/*
 * Each test redirects XDG_DATA_HOME to a fresh temporary folder in the constructor and computes
 * the installed path only afterwards, so installs and lookups land in that folder. The tests drive
 * EmbeddedSetupRunner and InstalledApplicationLauncher, find tray processes by reading their
 * command lines under /proc, and stop a tray by writing byte 2 to the activation pipe. Dispose
 * kills whatever was started or is still running from the installed path, then restores the
 * variable and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PochipetaSetupStub.Tests
{
    /// <summary>
    /// Runs the embedded stand-in setup and the installed stand-in application under Mono, with the
    /// local application data folder (XDG_DATA_HOME under Mono) pointed at a folder of the test's own.
    /// </summary>
    public sealed class InstallTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "PochipetaTests-" + Guid.NewGuid().ToString("N"));
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly List<Process> started = new List<Process>();
        private readonly string installedExecutable;

        public InstallTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            // Must follow the SetEnvironmentVariable call, since under Mono GetFolderPath reads
            // XDG_DATA_HOME when called.
            installedExecutable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pochipeta", "current", "Pochipeta.exe");
        }

        [Fact]
        public async Task SilentInstallInstallsTheSetupAndRestartsTheTray()
        {
            Assert.Equal(0, await EmbeddedSetupRunner.RunAsync());
            Assert.True(File.Exists(installedExecutable));
            // This searches the shared system temp folder, not the test's own folder, so any
            // matching leftover fails the test.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "PochipetaSetup-*.exe"));

            Assert.True(InstalledApplicationLauncher.RestartTrayOnly());
            // Exactly one process may run the installed file with --tray-only.
            var tray = Assert.Single(RunningTrayInstances());
            SendShutdown();
            Assert.True(tray.WaitForExit(5000));
        }

        [Fact]
        public void RestartTrayOnlyFailsWhenNothingIsInstalled()
        {
            Assert.False(InstalledApplicationLauncher.RestartTrayOnly());
        }

        [Fact]
        public async Task RestartTrayOnlyEndsAnOldInstanceThatDoesNotAnswerThePipe()
        {
            Assert.Equal(0, await EmbeddedSetupRunner.RunAsync());
            // A native process named Pochipeta that never listens on the pipe.
            var oldExecutable = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "old")).FullName, "Pochipeta");
            // Copying sleep under this name gives a process called Pochipeta that lives 60 seconds
            // and never opens the pipe.
            File.Copy("/bin/sleep", oldExecutable);
            var old = Process.Start(new ProcessStartInfo(oldExecutable, "60") { UseShellExecute = false });
            started.Add(old);

            Assert.True(InstalledApplicationLauncher.RestartTrayOnly());
            // The launcher must have ended the process before it returned true.
            Assert.True(old.HasExited);
            var tray = Assert.Single(RunningTrayInstances());
            SendShutdown();
            Assert.True(tray.WaitForExit(5000));
        }

        public void Dispose()
        {
            foreach (var process in started.Concat(RunningTrayInstances()))
            {
                // Kill can throw when the process exits in between; the error is ignored so the
                // remaining processes and the folder still get cleaned up.
                try { if (!process.HasExited) process.Kill(); } catch { }
                process.Dispose();
            }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            Directory.Delete(folder, true);
        }

        private List<Process> RunningTrayInstances()
        {
            // Mono runs the stand-in as mono-sgen, so it is found by its command line.
            var found = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                string commandLine;
                // Processes that have exited or cannot be read get an empty command line and so
                // never match.
                try { commandLine = File.ReadAllText("/proc/" + process.Id + "/cmdline"); } catch { commandLine = ""; }
                // Only matching Process objects are kept; the rest are disposed here, and the
                // caller disposes the returned ones.
                if (commandLine.Contains(installedExecutable) && commandLine.Contains("--tray-only")) found.Add(process);
                else process.Dispose();
            }
            return found;
        }

        private static void SendShutdown()
        {
            using (var client = new NamedPipeClientStream(".", "dev.valsatro.pochipeta.activate", PipeDirection.Out))
            {
                client.Connect(5000);
                // Connect waits up to 5000 ms for a tray to listen; byte 2 is the value its read
                // loop returns on.
                client.WriteByte(2);
            }
        }
    }
}
