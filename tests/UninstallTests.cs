/*
 * Drives the built uninstaller through mono against a fresh temporary home, checking afterwards
 * which shortcuts, registry key and installed files remain. Each test first calls Install to lay
 * out an installed copy, then calls Run one or more times and asserts on the results. Run answers
 * any dialog by sending a key with xdotool while it polls for the process to exit. Cleanup mode is
 * exercised separately by passing --cleanup and a process id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VoxaUninstall.Tests
{
    // Runs the built uninstaller as its users do, with mono on the display that xvfb-run provides.
    // All tests stay in this one class, so one dialog at a time is on the display.
    public class UninstallTests
    {
        /// <summary>
        /// The build-output copy, which the tests also run directly as the uninstaller started from
        /// outside the installed folder.
        /// </summary>
        private static readonly string Uninstaller = Path.Combine(AppContext.BaseDirectory, "Voxa.Uninstall.exe");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty home.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("voxa-").FullName;

        private string Target
        {
            get
            {
                return Path.Combine(home, ".local", "share", "Programs", "Voxa");
            }
        }

        private string Installed
        {
            get
            {
                return Path.Combine(Target, "Voxa.Uninstall.exe");
            }
        }

        // The uninstall registry key, as Mono keeps it.
        private string Key
        {
            get
            {
                return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
                    "currentversion", "uninstall", "voxa");
            }
        }

        // Lays out what the installer would. Under Mono the Start Menu folder is empty, so the
        // Start Menu shortcut lies under the working directory, which Run sets to home.
        private void Install()
        {
            Directory.CreateDirectory(Path.Combine(Target, "worlds"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            Directory.CreateDirectory(Path.Combine(home, "Programs"));
            Directory.CreateDirectory(Key);
            // Tests mostly run this copy, so the uninstaller starts from inside Target.
            File.Copy(Uninstaller, Installed);
            // The tests only check whether these files exist, so empty contents suffice.
            foreach (string file in new[] { Path.Combine(Target, "Voxa.exe"), Path.Combine(Target, "worlds", "w1"),
                Path.Combine(home, "Desktop", "Voxa.lnk"), Path.Combine(home, "Programs", "Voxa.lnk") })
            {
                File.WriteAllText(file, "");
            }
        }

        // Runs the exe and answers each dialog with key until it exits; returns its exit code.
        private int Run(string exe, string key, params string[] args)
        {
            // mono gets the exe path first, followed by any extra arguments.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", new[] { exe }.Concat(args));
            startInfo.WorkingDirectory = home;
            // Pointing HOME at the temporary home makes per-user paths and Mono's registry resolve
            // inside it.
            startInfo.Environment["HOME"] = home;
            // With XDG_DATA_HOME unset, the data directory falls back to HOME/.local/share, which
            // is where Target lies.
            startInfo.Environment.Remove("XDG_DATA_HOME");
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Polls every 500 ms and gives up after 60 s, killing the process so the test
                // fails instead of hanging.
                while (!process.WaitForExit(500))
                {
                    if (watch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        process.Kill();
                        Assert.Fail("the uninstaller did not exit");
                    }
                    if (key != null)
                    {
                        // Waits for a window named Voxa, focuses it and presses the key; timeout
                        // caps each attempt at 5 s. Runs that pass null send nothing.
                        Process.Start("timeout", "5 xdotool search --sync --name Voxa windowfocus --sync %1 key " + key).WaitForExit();
                    }
                }
                // Without a display, Windows Forms throws at start and Mono prints the exception.
                Assert.DoesNotContain("Exception", process.StandardError.ReadToEnd());
                return process.ExitCode;
            }
        }

        [Fact]
        public void UninstallRemovesShortcutsAndKeyThenCleanupRemovesListedFiles()
        {
            Install();

            Assert.Equal(0, Run(Installed, "Return"));

            Assert.False(File.Exists(Path.Combine(home, "Desktop", "Voxa.lnk")));
            Assert.False(File.Exists(Path.Combine(home, "Programs", "Voxa.lnk")));
            Assert.False(Directory.Exists(Key));
            // The uninstaller is expected to leave a copy of itself here.
            Assert.True(File.Exists(Path.Combine(home, ".local", "share", "Voxa", "Voxa.Uninstall.exe")));
            Stopwatch watch = Stopwatch.StartNew();
            // The installed exe disappears only after Run has returned, so this polls for up to 30
            // s, checking every 200 ms.
            while (File.Exists(Installed) && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
            }
            Assert.False(File.Exists(Installed));
            Assert.False(File.Exists(Path.Combine(Target, "Voxa.exe")));
            // The worlds folder and its file are expected to survive.
            Assert.True(File.Exists(Path.Combine(Target, "worlds", "w1")));
        }

        [Fact]
        public void UninstallChangesNothingWhenStartedElsewhereCancelledOrGameRuns()
        {
            Install();
            // The game running from the installed folder: a copy of sleep named Voxa.
            File.Copy("/usr/bin/sleep", Path.Combine(Target, "Voxa"));
            // The copy sleeps for 60 s; killing it in finally ends it even if the assertion fails.
            using (Process game = Process.Start(Path.Combine(Target, "Voxa"), "60"))
            {
                try
                {
                    // With the game running, the uninstaller is expected to exit with 1.
                    Assert.Equal(1, Run(Installed, "Return"));
                }
                finally
                {
                    game.Kill();
                }
            }
            // Started from the build output rather than the installed folder, it is also expected
            // to exit with 1.
            Assert.Equal(1, Run(Uninstaller, "Return"));
            // Escape cancels the dialog, and the uninstaller exits with 0.
            Assert.Equal(0, Run(Installed, "Escape"));

            Assert.True(File.Exists(Path.Combine(home, "Desktop", "Voxa.lnk")));
            Assert.True(File.Exists(Path.Combine(home, "Programs", "Voxa.lnk")));
            Assert.True(Directory.Exists(Key));
            Assert.True(File.Exists(Path.Combine(Target, "Voxa.exe")));
            // None of the three runs may create the self-copy.
            Assert.False(Directory.Exists(Path.Combine(home, ".local", "share", "Voxa")));
        }

        [Fact]
        public void CleanupRemovesFolderOnceParentExited()
        {
            Install();
            // Removing worlds leaves only files in Target, so the whole folder is expected to go.
            Directory.Delete(Path.Combine(Target, "worlds"), true);
            // true exits at once, giving the id of a process that has already ended.
            Process parent = Process.Start("true");
            parent.WaitForExit();

            Assert.Equal(0, Run(Uninstaller, null, "--cleanup", parent.Id.ToString()));

            Assert.False(Directory.Exists(Target));
        }

        [Fact]
        public void CleanupRefusesBadPidAndRunningParent()
        {
            Install();
            Process parent = Process.Start("sleep", "60");
            try
            {
                // A non-numeric id is refused with 1.
                Assert.Equal(1, Run(Uninstaller, null, "--cleanup", "abc"));
                // A parent that is still running is refused with 1 as well.
                Assert.Equal(1, Run(Uninstaller, null, "--cleanup", parent.Id.ToString()));
            }
            finally
            {
                parent.Kill();
            }

            // Neither refused run may delete anything.
            Assert.True(File.Exists(Path.Combine(Target, "Voxa.exe")));
            Assert.True(File.Exists(Installed));
        }
    }
}
