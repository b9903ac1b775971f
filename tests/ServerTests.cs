/*
 * Tests a DriveServer in process: each test builds one for session "7" from a new Config, starts
 * it with per-user registration, and drives it through its public methods or through text gestures
 * whose printed answers are compared. xUnit makes a fresh instance per test, so the constructor
 * first clears the session's root, its .Browser sibling and a scratch folder. Dispose then
 * releases the server and its registration and restores every settings value that Set changed.
 * Copies to and from the browser folders run in the background, so their results are awaited with
 * WaitFor, and fixed sleeps let time-bound states lapse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using ShellBoost.Core;
using ShellBoost.Core.WindowsPropertySystem;
using ShellBoost.Core.WindowsShell;
using Xunit;

namespace Elvovik.RfsShllDrive.Tests
{
    /// <summary>
    /// A DriveServer for session "7" made as Program makes it, its settings in Mono's registry, and
    /// the Explorer stand-in's gestures on it.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The session's root, for example
        /// &lt;LocalApplicationData&gt;\Elvovik.RfsShllDrive\WebBridge_7; the Start test expects
        /// the server's RootDir to be exactly this path.
        /// </summary>
        private static readonly string RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elvovik.RfsShllDrive", "WebBridge_7");
        /// <summary>
        /// The browser side lives in the sibling folder WebBridge_7.Browser: tests put files in its
        /// Upload folder for the drive to take, and look in Download for what the drive sent.
        /// </summary>
        private static readonly string UploadPath = Path.Combine(RootPath + ".Browser", "Upload");
        private static readonly string DownloadPath = Path.Combine(RootPath + ".Browser", "Download");
        /// <summary>
        /// Files dropped from outside the drive are made here, in the temp folder.
        /// </summary>
        private static readonly string OutsidePath = Path.Combine(Path.GetTempPath(), "RfsShllDrive.Outside");

        /// <summary>
        /// For each setting name that Set touched, holds the value from before the first change
        /// (null when there was none), so Dispose can put it back or delete it.
        /// </summary>
        private readonly Dictionary<string, object> FoundSettings = new Dictionary<string, object>();
        private DriveServer Server;

        public ServerTests()
        {
            // Recursive deletes remove what an earlier test or run left, so listings and the
            // Download contents start empty.
            foreach (var path in new[] { RootPath, RootPath + ".Browser", OutsidePath })
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }

            Directory.CreateDirectory(OutsidePath);
        }

        public void Dispose()
        {
            // The server is released first, then the per-user key that Start's registration wrote,
            // then the settings.
            Server?.Dispose();
            ShellFolderServer.UnregisterNativeDll(RegistrationMode.UserRegistration);
            using (var key = Registry.LocalMachine.CreateSubKey(ProgramTests.SettingsKeyPath))
            {
                foreach (var setting in FoundSettings)
                {
                    if (setting.Value == null)
                        key.DeleteValue(setting.Key, false);
                    else
                        key.SetValue(setting.Key, setting.Value);
                }
            }
        }

        private void Set(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ProgramTests.SettingsKeyPath))
            {
                // Only the first change of a name records the old value; a later Set of the same
                // name must not overwrite it with a value this test wrote.
                if (!FoundSettings.ContainsKey(name))
                    FoundSettings[name] = key.GetValue(name);
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Every test calls Set before this, and the one test that changes a setting midway
        /// disposes its server and calls Start again, so each server is built after the settings it
        /// uses. The logger is dropped unless the new Config reports HasLog.
        /// </summary>
        private DriveServer Start(SimpleLogger logger = null)
        {
            var config = new Config();
            Server = new DriveServer("7", config, config.HasLog ? logger : null);
            Server.Start(new ShellFolderConfiguration { NativeDllRegistration = RegistrationMode.UserRegistration });
            return Server;
        }

        private string Gesture(string line) => Server.RunGesture(line);

        private static string Outside(string name, string text = "outside")
        {
            var path = Path.Combine(OutsidePath, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Checks the condition before each 100 ms sleep and fails once 15 seconds have passed; a
        /// condition that is already true returns at once.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var start = DateTime.Now; !condition(); Thread.Sleep(100))
                Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(15), "timed out");
        }

        /// <summary>
        /// The special folder's own creation counts as a recent mkdir for two seconds.
        /// </summary>
        private static void PastRecentEvents() => Thread.Sleep(2200);

        [Fact]
        public void ServerWipesItsFolderWritesTheIconsAndStarts()
        {
            // A stale file in a pre-made root shows that Start empties the folder instead of
            // reusing it; File.Delete does nothing when icons.dll is absent, so this step also
            // works on a clean run.
            Directory.CreateDirectory(RootPath);
            File.WriteAllText(Path.Combine(RootPath, "stale.txt"), "old");
            File.Delete("icons.dll");

            Start();

            Assert.Equal(RootPath, Server.RootDir.FullName);
            Assert.False(File.Exists(Path.Combine(RootPath, "stale.txt")));
            Assert.True(File.Exists(Server.IconsDllPath));
            Assert.True(Directory.Exists(Path.Combine(RootPath, ".Upload Here")));
        }

        [Fact]
        public void SaveToBrowserSendsOnlyExistingFilesThatAreNotTransfers()
        {
            Start();
            File.WriteAllText(Path.Combine(RootPath, "part.fsdownload"), "partial");
            File.WriteAllText(Path.Combine(RootPath, "report.txt"), "report");

            // The .fsdownload file and the missing file are requested before report.txt; comparing
            // the whole Download listing, not just report.txt's presence, shows that neither was
            // sent.
            Server.SaveToBrowser(Path.Combine(RootPath, "part.fsdownload"), "0x0");
            Server.SaveToBrowser(Path.Combine(RootPath, "missing.txt"), "0x0");
            Server.SaveToBrowser(Path.Combine(RootPath, "report.txt"), "0x0");

            WaitFor(() => File.Exists(Path.Combine(DownloadPath, "report.txt")));
            Assert.Equal(new[] { "report.txt" }, Directory.GetFiles(DownloadPath).Select(Path.GetFileName));
        }

        [Fact]
        public void OpenFromBrowserCopiesUploadsAndIgnoresARepeatWhileQueued()
        {
            Start();
            File.WriteAllText(Path.Combine(UploadPath, "up.txt"), "up");

            // The first request is queued and answers true; the identical request right after
            // finds it still queued and answers false.
            Assert.True(Server.OpenFromBrowser(RootPath, "0x0"));
            Assert.False(Server.OpenFromBrowser(RootPath, "0x0"));

            WaitFor(() => File.Exists(Path.Combine(RootPath, "up.txt")));
        }

        [Fact]
        public void ACancelledOpenOrALockedFileHoldsUpNoLaterRequest()
        {
            Start();
            var locked = Path.Combine(RootPath, "locked.txt");
            File.WriteAllText(Path.Combine(RootPath, "report.txt"), "report");

            Assert.True(Server.OpenFromBrowser(RootPath, "0x0"));
            // FileShare.None keeps the drive from reading locked.txt while this stream is open;
            // report.txt, requested after it, must still arrive inside the using block.
            using (new FileStream(locked, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Server.SaveToBrowser(locked, "0x0");
                Server.SaveToBrowser(Path.Combine(RootPath, "report.txt"), "0x0");
                WaitFor(() => File.Exists(Path.Combine(DownloadPath, "report.txt")));
            }

            // Once the stream is closed, the locked file arrives too, so the failed read did not
            // end that request.
            WaitFor(() => File.Exists(Path.Combine(DownloadPath, "locked.txt")));
            // A repeat open gives false while the first is queued, so a true here means the first
            // open request has left the queue.
            WaitFor(() => Server.OpenFromBrowser(RootPath, "0x0"));
        }

        [Fact]
        public void BrowseListsFilesAndTheSpecialFolderOnly()
        {
            Start();
            File.WriteAllText(Path.Combine(RootPath, "a.txt"), "a");
            Directory.CreateDirectory(Path.Combine(RootPath, "sub"));

            // Directories print with a trailing slash, one name per line; sub exists but is not
            // listed, because in the default mode the special folder is the only folder shown.
            Assert.Equal(".Upload Here/\na.txt\n", Gesture("list"));
            // The root also asks for the details pane to be off by default, and names itself by
            // its full path through IdentityName.
            Assert.Equal(EXPLORERPANESTATE.EPS_DEFAULT_OFF, Server.Root.GetPaneState(ExplorerPanes.DetailsPane));
            Assert.True(Server.Root.TryGetPropertyValue(PropertyStore.IdentityName, out var identity));
            Assert.Equal(RootPath, identity);
        }

        [Fact]
        public void AsADriveEveryFolderIsListedWithItsOwnRenamedSpecialFolderAndNewFolderStays()
        {
            Set("MustWorkAsDrive", 1);
            Set("CustomSpecialFolderName", "Upload");
            Start();
            Directory.CreateDirectory(Path.Combine(RootPath, "sub"));

            // In drive mode sub is listed too, and both the root and sub contain their own special
            // folder under the custom name.
            Assert.Equal("Upload/\nsub/\n", Gesture("list"));
            Assert.Equal("Upload/\n", Gesture("list sub"));
            // Unlike a file's menu in the default mode (open delete), a folder's menu here also
            // offers NewFolder.
            Assert.Equal("open NewFolder delete\n", Gesture("menu sub"));
        }

        [Fact]
        public void OpeningTheSpecialFolderUploadsIntoItsParentButNotFromTheTreeOrAfterARightClick()
        {
            Start();
            File.WriteAllText(Path.Combine(UploadPath, "up.txt"), "up");
            var uploaded = Path.Combine(RootPath, "up.txt");
            Thread.Sleep(300);

            // Every open of the special folder is answered denied, so Explorer never enters it; an
            // upload shows only as up.txt appearing in the root. This first open falls inside the
            // recent-creation window and starts nothing.
            Assert.Equal("denied\n", Gesture("open \".Upload Here\""));
            PastRecentEvents();
            // Once past the window, expanding the folder in the tree starts no upload either.
            Assert.Equal("denied\n", Gesture("expand \".Upload Here\""));
            // After the right-click, the open straight after it starts nothing; the 500 ms pause
            // gives any copy started by these gestures time to land before the check.
            Gesture("menu \".Upload Here\"");
            Assert.Equal("denied\n", Gesture("open \".Upload Here\""));
            Thread.Sleep(500);
            Assert.False(File.Exists(uploaded));

            // After one more 2.2 second wait following the right-click, a plain open now uploads.
            PastRecentEvents();
            Assert.Equal("denied\n", Gesture("open \".Upload Here\""));
            WaitFor(() => File.Exists(uploaded));
        }

        [Fact]
        public void SaveThroughAFileDialogSendsTheFileToTheBrowser()
        {
            Start();

            // Saves report.txt with the text hello into the root (.) through the file dialog; the
            // answer reports the save and then the folder refresh.
            Assert.Equal("saved report.txt\nupdated .\n", Gesture("save . report.txt hello"));

            WaitFor(() => File.Exists(Path.Combine(DownloadPath, "report.txt")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(DownloadPath, "report.txt")));
            // By the time the file has reached Download, the dialog no longer counts as open.
            Assert.False(Server.IsFileDialogOpened);
        }

        [Fact]
        public void DropCopiesOrMovesAllowedFilesAndSendsThemToTheBrowser()
        {
            // The patterns are separated by ";", and b.EXE is blocked by *.exe, so the match
            // ignores case.
            Set("BlockedFiles", "*.bat; *.exe");
            Start();
            var a = Outside("a.txt");

            Assert.Contains("copy\n", Gesture($"drop copy . \"{a}\" \"{Outside("b.EXE")}\""));
            Assert.True(File.Exists(Path.Combine(RootPath, "a.txt")));
            Assert.False(File.Exists(Path.Combine(RootPath, "b.EXE")));

            // A plain drop of a file from outside acts as a copy, and because a.txt already
            // exists, the copy is renamed a (2).txt.
            Assert.Contains("copy\n", Gesture($"drop plain . \"{a}\""));
            Assert.True(File.Exists(Path.Combine(RootPath, "a (2).txt")));

            var c = Outside("c.txt");
            Assert.Contains("move\n", Gesture($"drop move . \"{c}\""));
            Assert.False(File.Exists(c));
            Assert.True(File.Exists(Path.Combine(RootPath, "c.txt")));

            // A plain drop of a file already in the root acts as a move, while any drop onto the
            // special folder is refused outright.
            Assert.Contains("move\n", Gesture($"drop plain . \"{Path.Combine(RootPath, "c.txt")}\""));
            Assert.Equal("refused\n", Gesture($"drop copy \".Upload Here\" \"{a}\""));

            // a.txt, a (2).txt and c.txt reach Download; the blocked file and the refused drop
            // send nothing, and moving c.txt within the root adds no new name.
            WaitFor(() => Directory.GetFiles(DownloadPath).Length == 3);
            Assert.Equal(new[] { "a (2).txt", "a.txt", "c.txt" }, Directory.GetFiles(DownloadPath).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void DropSkipsFoldersAndTheSpecialFolderItself()
        {
            Directory.CreateDirectory(Path.Combine(OutsidePath, "folder"));
            Start();

            // In the default mode a dropped folder is not copied.
            Gesture($"drop copy . \"{Path.Combine(OutsidePath, "folder")}\"");
            Assert.False(Directory.Exists(Path.Combine(RootPath, "folder")));

            Server.Dispose();
            Set("MustWorkAsDrive", 1);
            Start();
            Directory.CreateDirectory(Path.Combine(OutsidePath, ".Upload Here"));

            // In drive mode the folder is copied, and the root ends with just that folder and its
            // own .Upload Here; the dropped .Upload Here adds no other name.
            Gesture($"drop copy . \"{Path.Combine(OutsidePath, "folder")}\" \"{Path.Combine(OutsidePath, ".Upload Here")}\"");
            Assert.Equal(new[] { ".Upload Here", "folder" }, Directory.GetDirectories(RootPath).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void IgnoringCopyOrMoveKeepsDroppedFilesFromTheBrowser()
        {
            Set("MustIgnoreCopyOrMove", 1);
            Start();

            Gesture($"drop copy . \"{Outside("a.txt")}\"");

            Assert.True(File.Exists(Path.Combine(RootPath, "a.txt")));
            // Absence cannot be awaited, so a fixed 2.5 second pause gives any send time to finish
            // before checking that nothing reached Download.
            Thread.Sleep(2500);
            Assert.False(File.Exists(Path.Combine(DownloadPath, "a.txt")));
        }

        [Fact]
        public void DeleteFromTheContextMenuDeletesTheSelectionAndRefreshes()
        {
            Start();
            File.WriteAllText(Path.Combine(RootPath, "a.txt"), "a");
            File.WriteAllText(Path.Combine(RootPath, "c.txt"), "c");

            // With nothing selected, the delete gesture does nothing and prints nothing.
            Assert.Equal("", Gesture("delete"));
            // With a selection it prints the selected names, deletes them and refreshes the root,
            // after which only the special folder is listed.
            Assert.Equal("selected a.txt c.txt\nupdated .\n", Gesture("delete a.txt c.txt"));

            Assert.Equal(".Upload Here/\n", Gesture("list"));
        }

        [Fact]
        public void ContextMenuHasNoNewFolderAndTheShellCannotDeleteTheSpecialFolder()
        {
            Start();
            File.WriteAllText(Path.Combine(RootPath, "a.txt"), "a");

            Assert.Equal("open delete\n", Gesture("menu a.txt"));
            // The shell's own remove is denied for the special folder but works on a file.
            Assert.Equal("denied\n", Gesture("remove \".Upload Here\""));
            Assert.Equal("removed\n", Gesture("remove a.txt"));
            Assert.Equal(".Upload Here/\n", Gesture("list"));
        }

        [Fact]
        public void EveryPartLogsToTheLogFileAndTheBrowsersCancelReachesTheQueue()
        {
            var logPath = Path.Combine(OutsidePath, "drive.log");
            Set("LogPath", logPath);
            Start(new SimpleLogger(logPath));
            File.WriteAllText(Path.Combine(RootPath, "a.txt"), "a");
            // Once past the recent-creation window, the open below is handled as a real open of
            // the special folder.
            PastRecentEvents();

            Gesture("open \".Upload Here\"");
            Gesture("remove a.txt");
            // The log is polled until the queue's cancel entry, which names the root, appears;
            // only then are the other entries checked.
            WaitFor(() => ReadLog().Contains("FileActionsMgrThread.Cancel path: " + RootPath));

            var log = ReadLog();
            // These entries come from the server's constructor, the open dialog's cancel and the
            // root folder's delete operation.
            Assert.Contains(" TRACE Constructor ThinDlgShellFolderServer", log);
            Assert.Contains(" INFO FileDialogConnector_OnCancel: Method: OpenFile", log);
            Assert.Contains(" INFO OnOperate (DriveRootFolder): Delete", log);

            // Read as a log viewer does, sharing write access: a plain read makes the drive's
            // concurrent log writes fail with a sharing violation.
            string ReadLog()
            {
                using (var reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }
    }
}
