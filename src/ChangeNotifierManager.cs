using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ShellBoost.Core.Utilities;
using ShellBoost.Core.WindowsShell;

namespace Elvovik.RfsShllDrive
{
    /// <summary>
    /// Records the drive's change events for a short while and watches its folders. A file copied or
    /// moved in from outside goes to the browser; any other new file (an upload from the browser)
    /// refreshes the browser's view.
    /// </summary>
    public class ChangeNotifierManager : IDisposable
    {
        private class ChangeEvent
        {
            public SHCNE Kind;
            public string Path;
            public DateTime Time;
        }

        /// <summary>
        /// How long an event counts as recent.
        /// </summary>
        private static readonly TimeSpan RecentSpan = TimeSpan.FromSeconds(2);

        private readonly DriveServer Server;
        private readonly List<ChangeEvent> Events = new List<ChangeEvent>();
        private readonly Dictionary<string, FileSystemWatcher> Watchers = new Dictionary<string, FileSystemWatcher>();
        private readonly Timer CopyFlagsTimer;
        private DateTime LastCopiedDT;
        private bool CopyFlagsSeen;

        public ChangeNotifierManager(DriveServer server)
        {
            Server = server;
            AddFolder(server.RootDir.FullName);
            CopyFlagsTimer = new Timer(ClearCopyFlags, null, 1000, 1000);
        }

        public void AddFolder(string folderPath)
        {
            lock (Watchers)
            {
                if (Watchers.ContainsKey(folderPath))
                    return;

                var watcher = new FileSystemWatcher(folderPath);
                watcher.Created += OnCreated;
                watcher.EnableRaisingEvents = true;
                Watchers.Add(folderPath, watcher);
            }
        }

        /// <summary>
        /// A global event is a Save from a file dialog: the saved file goes to the browser.
        /// </summary>
        public void AddEvent(SHCNE kind, string path, DateTime time)
        {
            lock (Events)
            {
                Events.RemoveAll(e => e.Time < DateTime.Now - RecentSpan);
                Events.Add(new ChangeEvent { Kind = kind, Path = path, Time = time });
            }

            if (kind == SHCNE.SHCNE_GLOBALEVENTS)
                Server.SaveToBrowserWhenExists(path, Server.LastDlgHwnd.ToHex());
        }

        /// <summary>
        /// True when an event of one of the kinds, for the path (any path when null), was recorded in
        /// the two seconds before time.
        /// </summary>
        public bool HasEvent(SHCNE[] kinds, DateTime time, string path)
        {
            lock (Events)
            {
                return Events.Any(e => kinds.Contains(e.Kind) && (path == null || e.Path == path) && e.Time <= time && e.Time >= time - RecentSpan);
            }
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            bool isFolder = Directory.Exists(e.FullPath);
            AddEvent(isFolder ? SHCNE.SHCNE_MKDIR : SHCNE.SHCNE_CREATE, e.FullPath, DateTime.Now);
            if (isFolder)
                return;

            if (Server.Flag_Copying || Server.Flag_Moving)
            {
                LastCopiedDT = DateTime.Now;
                Server.SaveToBrowserWhenExists(e.FullPath, Server.LastDlgHwnd.ToHex());
            }
            else
            {
                Server.SendRefresh(e.FullPath);
            }
        }

        /// <summary>
        /// Clears the copy and move flags once they have been set for a whole tick with no file
        /// coming in for one second.
        /// </summary>
        private void ClearCopyFlags(object state)
        {
            bool flagsSet = Server.Flag_Copying || Server.Flag_Moving;
            if (flagsSet && CopyFlagsSeen && (DateTime.Now - LastCopiedDT).TotalSeconds >= 1)
            {
                Server.Flag_Copying = false;
                Server.Flag_Moving = false;
                flagsSet = false;
            }

            CopyFlagsSeen = flagsSet;
        }

        public void Dispose()
        {
            CopyFlagsTimer.Dispose();
            lock (Watchers)
            {
                foreach (var watcher in Watchers.Values)
                    watcher.Dispose();
                Watchers.Clear();
            }
        }
    }
}
