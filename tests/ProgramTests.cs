/*
 * Checks the -r and -u switches end to end. It runs the built assembly under mono as a child
 * process, requires exit code zero, and reads both its output and the Registered value under the
 * settings key in HKLM. The test puts back the value it found. The assembly attribute turns off
 * parallel test runs, so the server tests, which write the same key, never run alongside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvovik.RfsShllDrive.Tests
{
    /// <summary>
    /// Runs the built program as a child process, the way a user starts it.
    /// </summary>
    public class ProgramTests
    {
        internal const string SettingsKeyPath = @"SOFTWARE\Sellalor Software\Elvovik\ShellDrive";

        private static string Run(string arguments)
        {
            var exe = typeof(DriveServer).Assembly.Location;
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            using (var process = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so the child cannot stall writing
                // to a full pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static object Marker()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SettingsKeyPath))
                return key?.GetValue("Registered");
        }

        [Fact]
        public void RegisterThenUnregisterOnlyWhileRegistered()
        {
            var found = Marker();
            try
            {
                Assert.Contains("Registered.", Run("-r"));
                Assert.Equal(1, Marker());

                Assert.Contains("Unregistered.", Run("-u"));
                Assert.Equal(0, Marker());

                // With Registered already 0, a second -u prints no "Unregistered.", so
                // unregistering depends on that value and not on the switch alone.
                Assert.DoesNotContain("Unregistered.", Run("-u"));
            }
            finally
            {
                using (var key = Registry.LocalMachine.CreateSubKey(SettingsKeyPath))
                {
                    if (found == null)
                        key.DeleteValue("Registered", false);
                    else
                        key.SetValue("Registered", found);
                }
            }
        }
    }
}
