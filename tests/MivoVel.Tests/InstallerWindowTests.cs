/*
 * Runs the installer executable as a separate mono process with HOME pointing at a temporary
 * folder, then checks the files it leaves. An -auto -file run installs a package, exits on its own
 * and leaves no log. A package that is not a zip produces exactly one MivoVelLog_ file. A separate
 * test feeds ProgressBarDataMultiSource a batch of three archives and checks that the bar value
 * never goes back and ends at MAX_VALUE.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DAContentInstaller;
using Xunit;

namespace MivoVel.Tests
{
    /// <summary>
    /// Runs the built MivoVel.exe under the X display of the test run, with HOME in a temporary
    /// folder, so <MyDocs> is HOME/IxvaNia/Dragon Age.
    /// </summary>
    public class InstallerWindowTests
    {
        /// <summary>
        /// args go after the executable name unchanged. The process inherits the test's
        /// environment, with HOME and MONO_IOMAP overridden.
        /// </summary>
        static Process StartWindow(string home, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "MivoVel.exe " + args);
            psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        /// <summary>
        /// Returns the documents folder under home, with its Settings subfolder already created.
        /// </summary>
        static string MyDocs(string home)
        {
            string myDocs = Path.Combine(home, "IxvaNia", "Dragon Age");
            Directory.CreateDirectory(Path.Combine(myDocs, "Settings"));
            return myDocs;
        }

        [Fact]
        public void AutoInstallsPackageAndClosesItself()
        {
            string home = TestDirs.New();
            string myDocs = MyDocs(home);
            string dazip = TestDirs.MakeDazip(TestDirs.New(), "auto_addin");

            using (Process window = StartWindow(home, "-auto -file " + dazip))
            {
                // The run has a minute to install and exit by itself. A window that stays open
                // fails the test here.
                Assert.True(window.WaitForExit(60000));
            }

            Assert.True(File.Exists(Path.Combine(myDocs, "AddIns", "auto_addin", "readme.txt")));
            Assert.Contains("UID=\"auto_addin\"", File.ReadAllText(Path.Combine(myDocs, "Settings", "AddIns.xml")));
            // A successful run must not leave a log file behind.
            Assert.Empty(Directory.GetFiles(myDocs, "MivoVelLog_*.txt"));
        }

        [Fact]
        public void BrokenPackageSavesFailureLogAtClose()
        {
            string home = TestDirs.New();
            string myDocs = MyDocs(home);
            string dazip = Path.Combine(TestDirs.New(), "broken.dazip");
            // Plain text under a .dazip name, so opening it as an archive fails.
            File.WriteAllText(dazip, "not a zip archive");
            // Settings without a Locale line keep the default language
            File.WriteAllText(Path.Combine(myDocs, "Settings", "DragonAge.ini"), "Other=1\r\n");

            using (Process window = StartWindow(home, "-auto -file " + dazip))
            {
                string[] logs = new string[0];
                // Polls every half second, for up to a minute, until the failure log appears.
                for (int i = 0; i < 120 && logs.Length == 0; i++)
                {
                    Thread.Sleep(500);
                    logs = Directory.GetFiles(myDocs, "MivoVelLog_*.txt");
                }
                // The warning box that follows waits for a click: end the process.
                window.Kill();
                // Exactly one log, holding both the zip error and the language line.
                Assert.Single(logs);
                Assert.Contains("Invalid zip archive", File.ReadAllText(logs[0]));
                Assert.Contains("Language set to: en", File.ReadAllText(logs[0]));
            }
        }

        [Fact]
        public void TotalProgressStaysOnTheBarThroughABatch()
        {
            ProgressBarDataMultiSource progress = new ProgressBarDataMultiSource();
            progress.Reset();
            // Three divisions, one for each archive in the batch.
            progress.Divisions = 3;
            int last = 0;
            for (int archive = 0; archive < 3; archive++)
            {
                progress.OnNewInstallStart();
                progress.CurrentArchiveSize = 1000;
                progress.CurrentArchiveTotalFiles = 4;
                // Six steps of 250 bytes bring the tested and read bytes to 1500 of a 1000-byte
                // archive, and the installed files to 6 of 4. That overshoot must neither push the
                // value past MAX_VALUE nor make it drop at the next OnNewInstallStart.
                for (int step = 0; step < 6; step++)
                {
                    progress.CurrentArchiveBytesTested += 250;
                    progress.CurrentArchiveBytesRead += 250;
                    progress.CurrentArchiveFilesInstalled += 1;
                    int value = progress.GetValue();
                    Assert.InRange(value, last, ProgressBarDataMultiSource.MAX_VALUE);
                    last = value;
                }
            }
            // After the third archive the bar sits exactly at MAX_VALUE.
            Assert.Equal(ProgressBarDataMultiSource.MAX_VALUE, last);
        }
    }
}
