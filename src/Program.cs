/*
 * Removes a per-user Voxa installation in two passes of the same executable. Run from the install
 * folder, it asks for confirmation, refuses while a Voxa process from that folder is running, and
 * deletes the shortcuts and the Uninstall registry entry. It then copies itself outside the
 * install folder and starts that copy with "--cleanup" and its own process id before exiting. The
 * copy waits for that process to end, deletes the files named in the embedded "files.txt" list,
 * and removes the install folder once it is empty. Exit code 0 means success or cancel, 1 means
 * failure.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VoxaUninstall
{
    internal static class Program
    {
        /// <summary>
        /// Install folder, LocalAppData\Programs\Voxa, rebuilt on every read; both modes resolve
        /// against it.
        /// </summary>
        private static string Target
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Voxa");
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Cleanup mode, reached only through the child process started at the end of the
            // interactive pass; args[1] is that parent's process id.
            if (args.Length == 2 && args[0] == "--cleanup")
            {
                try
                {
                    int pid;
                    if (!int.TryParse(args[1], out pid))
                    {
                        return 1;
                    }
                    try
                    {
                        using (Process process = Process.GetProcessById(pid))
                        {
                            // The parent's executable stays locked while it runs, so deletion
                            // waits up to 15 seconds. GetProcessById throws ArgumentException when
                            // the process has already exited, which the empty catch treats as
                            // ready.
                            if (!process.WaitForExit(15000))
                            {
                                return 1;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                    }

                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("files.txt"))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string relativePath;
                        while ((relativePath = reader.ReadLine()) != null)
                        {
                            // Each line must be a bare file name: "..\x" yields "x" and is
                            // rejected. An empty line, "." or ".." passes here but resolves to
                            // Target or its parent and fails the next check.
                            if (Path.GetFileName(relativePath) != relativePath)
                            {
                                throw new InvalidDataException();
                            }
                            string filePath = Path.GetFullPath(Path.Combine(Target, relativePath));
                            // The appended separator makes Target itself and sibling folders such
                            // as "VoxaOld" fail the prefix test.
                            if (!filePath.StartsWith(Path.GetFullPath(Target) + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException();
                            }
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }
                        }
                    }
                    // Only an empty folder is removed, so files not listed in files.txt stay in
                    // place and the folder is kept.
                    if (Directory.Exists(Target) && Directory.GetFileSystemEntries(Target).Length == 0)
                    {
                        Directory.Delete(Target, false);
                    }
                    return 0;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Voxa deinstallieren");
                    return 1;
                }
            }
            // BaseDirectory ends with a separator and Target does not, so both are trimmed before
            // comparing.
            if (!string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(Target).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Bitte die installierte Voxa-App über Windows deinstallieren.", "Voxa");
                return 1;
            }
            bool confirmed = MessageBox.Show("Voxa deinstallieren? Deine Welten, Mods und Einstellungen bleiben gespeichert.",
                "Voxa", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
            if (!confirmed)
            {
                return 0;
            }
            // Runs before anything is deleted, so a running copy of Voxa from Target leaves the
            // installation untouched.
            foreach (Process process in Process.GetProcessesByName("Voxa"))
            {
                using (process)
                {
                    try
                    {
                        if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), Target,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show("Bitte zuerst Voxa schließen.", "Voxa");
                            return 1;
                        }
                    }
                    catch (Win32Exception)
                    {
                        // Another user's process cannot be inspected, and it was not started from
                        // this user's Target.
                    }
                    catch (InvalidOperationException)
                    {
                        // The process exited during the check, so it locks no file.
                    }
                }
            }
            foreach (string shortcut in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Voxa.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Voxa.lnk") })
            {
                if (File.Exists(shortcut))
                {
                    File.Delete(shortcut);
                }
            }
            // Passing false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Voxa", false);
            string tempDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Voxa");
            Directory.CreateDirectory(tempDirectory);
            string uninstaller = Path.Combine(tempDirectory, "Voxa.Uninstall.exe");
            // The copy runs from LocalAppData\Voxa, outside Target, so it can delete Target's
            // files, including the original of this executable.
            File.Copy(Assembly.GetExecutingAssembly().Location, uninstaller, true);
            ProcessStartInfo startInfo = new ProcessStartInfo(uninstaller, "--cleanup " + Process.GetCurrentProcess().Id);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            Process.Start(startInfo);
            return 0;
        }
    }
}
