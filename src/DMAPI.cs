/*
 * Queues open and save requests keyed by path and carries them out on one background thread.
 * OpenFromBrowser and SaveToBrowser add an item under a lock on the queue dictionary and refuse a
 * path that is already queued. Consumer takes the same lock, copies the items and hands each to
 * RunAction, which moves it from None to InProgress, then to Completed or Cancelled, and removes
 * it once it is old enough. Folders whose open succeeded are also kept in a second dictionary,
 * which Cancel clears one entry at a time. Nothing queued runs until Start has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Elvovik.RfsShllDrive
{
    /// <summary>
    /// One request: its kind, the path it concerns (a folder for an open, a file for a save), the
    /// connector that performs it, the window handed to that connector, and the time it was queued,
    /// which RunAction compares with the clock to decide when to drop a finished item.
    /// </summary>
    class FileActionsMgrItem
    {
        public FileActionsMgrItem()
        {
            ActionState = FileActionConstants.ActionState.None;
        }

        public FileActionConstants.ActionType ActionType { get; set; }
        public FileActionConstants.ActionState ActionState { get; set; }
        public FileDialogConnector Connector {get;set;}
        public string FileName {get;set;}
        /// <summary>
        /// Set from DateTime.Now when queued and not updated by retries, so a save that waits on a
        /// locked file keeps its original age.
        /// </summary>
        public DateTime AddedDT { get; set; }

        public string Window { get; set; }
    }

    class FileActionsMgrThread
    {
        /// <summary>
        /// The path is the key, so there is at most one pending request per path. This dictionary
        /// is also the lock that guards both dictionaries for the producers, Cancel and the
        /// consumer.
        /// </summary>
        Dictionary<string, FileActionsMgrItem> FActionsQueue = new Dictionary<string, FileActionsMgrItem>();
        /// <summary>
        /// Folders whose open succeeded, keyed like the queue; RunAction adds to it and Cancel
        /// removes from it, in both cases while the queue lock is held.
        /// </summary>
        Dictionary<string, FileActionsMgrItem> FExceptionList = new Dictionary<string, FileActionsMgrItem>();

        private System.Threading.Thread FConsumerThread { get; set; }

        private bool HasLog { get; set; }

        private SimpleLogger Log;
        /// <summary>
        /// A null logger is allowed: HasLog stays false and every log call is skipped. The consumer
        /// thread is only created here; Start runs it.
        /// </summary>
        public FileActionsMgrThread(SimpleLogger _log)
        {

            HasLog = false;
            if (_log != null)
            {
                Log = _log;
                HasLog = true;
            }

            FConsumerThread = new System.Threading.Thread(() => Consumer());

            if (HasLog) Log.Trace("Constructor FileActionsMgrThread");

        }

        public void Start()
        {
            if (HasLog) Log.Trace("FileActionsMgrThread.Start");

            FConsumerThread.Start();
        }

        public void Stop()
        {
            if (HasLog) Log.Trace("FileActionsMgrThread.Stop");

            FConsumerThread.Abort();
        }

        /// <summary>
        /// Returns true after queuing an open of destinationFolder, or false with nothing changed
        /// when that path is still in the queue, including a finished open not yet removed. The
        /// work happens later, on the consumer thread.
        /// </summary>
        public bool OpenFromBrowser(string destinationFolder, FileDialogConnector fileDlgConnector,string toWindow)
        {
            if (HasLog) Log.Trace($"FileActionsMgrThread.OpenFromBrowser destinationFolder: {destinationFolder}");

            System.Threading.Monitor.Enter(FActionsQueue);
            try
            {
                if (FActionsQueue.ContainsKey(destinationFolder))
                {
                    if (HasLog) Log.Info("FileActionsMgrThread.OpenFromBrowser Key Exists, Exit");
                    return (false);
                }

                var item = new FileActionsMgrItem();
                item.Connector = fileDlgConnector;
                item.FileName = destinationFolder;
                item.ActionType = FileActionConstants.ActionType.Open;
                item.AddedDT = DateTime.Now;
                item.Window = toWindow;

                FActionsQueue.Add(destinationFolder, item);

                return (true);

            }
            finally
            {
                System.Threading.Monitor.Exit(FActionsQueue);
            }
        }

        /// <summary>
        /// Keyed by the full file name, so a second request for the same file while the first is
        /// still queued returns false and is dropped.
        /// </summary>
        public bool SaveToBrowser(string fileName, FileDialogConnector fileDlgConnector, string toWindow)
        {
            if (HasLog) Log.Trace($"FileActionsMgrThread.SaveToBrowser fileName: {fileName}");

            System.Threading.Monitor.Enter(FActionsQueue);
            try
            {
                if (FActionsQueue.ContainsKey(fileName))
                {
                    if (HasLog) Log.Info("FileActionsMgrThread.SaveToBrowser Key Exists, Exit");
                    return (false);
                }

                var item = new FileActionsMgrItem();
                item.Connector = fileDlgConnector;
                item.FileName = fileName;
                item.ActionType = FileActionConstants.ActionType.Save;
                item.AddedDT = DateTime.Now;
                item.Window = toWindow;

                FActionsQueue.Add(fileName, item);

                return (true);

            }
            finally
            {
                System.Threading.Monitor.Exit(FActionsQueue);
            }
        }

        /// <summary>
        /// Removes a folder from the list of opened folders, and does nothing when the directory no
        /// longer exists on disk. Rebuilding the name from Parent and Name yields a full path
        /// without a trailing separator, e.g. C:\Drive\Docs\ becomes C:\Drive\Docs, so it can match
        /// the key RunAction stored.
        /// </summary>
        public void Cancel(string path)
        {
            if (HasLog) Log.Trace($"FileActionsMgrThread.Cancel path: {path}");

            var dir = new System.IO.DirectoryInfo(path);
            if (!dir.Exists)
                return;

            var dName = System.IO.Path.Combine(dir.Parent.FullName, dir.Name);

            System.Threading.Monitor.Enter(FActionsQueue);
            try
            {
                FExceptionList.Remove(dName);
            }
            finally
            {
                System.Threading.Monitor.Exit(FActionsQueue);
            }
        }

        /// <summary>
        /// Handles every queued item on each pass, every 300 ms, so an item that is retried, such
        /// as a file that stays locked, blocks none behind it.
        /// </summary>
        private void Consumer()
        {
            while (true)
            {
                // The lock is held for the whole pass, including the connector's open and save
                // calls, so OpenFromBrowser, SaveToBrowser and Cancel wait until every item has
                // been handled.
                System.Threading.Monitor.Enter(FActionsQueue);
                try
                {
                    if (FActionsQueue.Count > 0)
                    {
                        if (HasLog) Log.Info($"FileActionsMgrThread.Consumer FActionsQueue.Count: {FActionsQueue.Count}");
                        // ToList takes a copy first because RunAction may remove the current item,
                        // and changing the dictionary while enumerating its live Values would
                        // throw.
                        foreach (var item in FActionsQueue.Values.ToList()) RunAction(item);
                    }


                }
                finally
                {
                    System.Threading.Monitor.Exit(FActionsQueue);
                }

                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Moves one item at most one step per call and returns true in every case, so the result
        /// tells callers nothing; a finished item is revisited on later passes only to check its
        /// age.
        /// </summary>
        private bool RunAction(FileActionsMgrItem item)
        {
            if (HasLog) Log.Trace($"FileActionsMgrThread.RunAction ActionType: {item.ActionType}, ActionState: {item.ActionState}, fileName: {item.FileName}");

            if (item.ActionState == FileActionConstants.ActionState.None)
            {
                item.ActionState = FileActionConstants.ActionState.InProgress;
            }

            switch (item.ActionType)
            {
                case FileActionConstants.ActionType.Open:
                    {
                        if (item.ActionState == FileActionConstants.ActionState.InProgress)
                        {
                            // The folder becomes a wildcard path for the dialog, e.g.
                            // C:\Drive\Docs gives C:\Drive\Docs\*.
                            var fileName = System.IO.Path.Combine(item.FileName, "*");
                            var openRes = item.Connector.OpenFile(ref fileName, item.Window);
                            if (openRes)
                            {
                                // Dictionary.Add throws on a duplicate key, and the folder can
                                // already be listed from an earlier open whose queue item has
                                // since been removed.
                                if (!FExceptionList.ContainsKey(item.FileName))
                                {
                                    FExceptionList.Add(item.FileName, item);
                                }
                                item.ActionState = FileActionConstants.ActionState.Completed;
                            }
                            else
                            {
                                // The user cancelled the dialog, or it failed: it is not reopened.
                                item.ActionState = FileActionConstants.ActionState.Cancelled;
                            }

                        }

                        if (item.ActionState == FileActionConstants.ActionState.Cancelled || item.ActionState == FileActionConstants.ActionState.Completed)
                        {
                            // Completed or cancelled opens stay in the queue until 2 s after they
                            // were added, which suppresses duplicate requests in that window.
                            if ((DateTime.Now - item.AddedDT).TotalSeconds > 2)
                            {
                                if (HasLog) Log.Info($"FActionsQueue item Removed ({item.FileName})");
                                FActionsQueue.Remove(item.FileName);
                            }
                        }
                        break;
                    }
                case FileActionConstants.ActionType.Save:
                    {
                        if (item.ActionState == FileActionConstants.ActionState.InProgress)
                        {
                            var dirScanned = System.IO.Path.GetDirectoryName(item.FileName);
                            if (HasLog) Log.Info($"FileActionsMgrThread.RunAction Save folder: {dirScanned}");

                            if (item.ActionState == FileActionConstants.ActionState.InProgress)
                            {
                                var saveRes = false;
                                // Checked in order: a missing file, or one with the
                                // TFS_TEMP_FILE_EXT extension, is marked Completed without
                                // sending; a locked file leaves the item InProgress for the next
                                // pass; only an existing, unlocked file reaches the connector.
                                if (!System.IO.File.Exists(item.FileName))
                                {
                                    saveRes = true;
                                    if (HasLog) Log.Info($"FileActionsMgrThread.RunAction Save: file is not exists, not sent. (Marked like completed)");
                                }
                                else
                                if (IsRfsTransferFile(item.FileName))
                                {
                                    saveRes = true;
                                    if (HasLog) Log.Info($"FileActionsMgrThread.RunAction Save: file is Rfs temporal file, not sent. (Marked like completed)");
                                }
                                else
                                if (IsFileLocked(item.FileName))
                                {
                                    saveRes = false;
                                    if (HasLog) Log.Info($"FileActionsMgrThread.RunAction Save: file is locked, no send yet. (Retry)");
                                }
                                else
                                {
                                    saveRes = item.Connector.SaveFile(item.FileName);
                                    // A failed send is not retried.
                                    if (!saveRes) item.ActionState = FileActionConstants.ActionState.Cancelled;
                                }
                                if (saveRes)
                                {
                                    item.ActionState = FileActionConstants.ActionState.Completed;
                                }
                            }
                        }

                        if (item.ActionState == FileActionConstants.ActionState.Cancelled || item.ActionState == FileActionConstants.ActionState.Completed)
                        {
                            // A finished save is dropped once more than 1 second has passed since
                            // queuing; an item still InProgress, such as a save waiting on a lock,
                            // is not removed however old it is.
                            if ((DateTime.Now - item.AddedDT).TotalSeconds > 1)
                            {
                                if (HasLog) Log.Info($"FActionsQueue item Removed ({item.FileName})");
                                FActionsQueue.Remove(item.FileName);
                            }
                        }
                        break;
                    }
            }
            if (HasLog) Log.Trace($"FileActionsMgrThread.RunAction END ActionType: {item.ActionType}, ActionState: {item.ActionState}, fileName: {item.FileName}");
            return (true);

        }

        /// <summary>
        /// True only when opening for read fails with a sharing or lock violation. Any other
        /// IOException, such as a file removed in the meantime, counts as not locked, and
        /// exceptions of other types are not caught here.
        /// </summary>
        private bool IsFileLocked(string fileName)
        {
            try
            {
                // Read access is enough to find a lock, and a read-only file still opens.
                using (var st = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                }
            }
            catch (System.IO.IOException e)
            {
                // The mask keeps the low 16 bits of the HRESULT, the Win32 error code: 0x80070020
                // gives 32, a sharing violation, and 33 is a lock violation.
                var errorCode = System.Runtime.InteropServices.Marshal.GetHRForException(e) & ((1 << 16) - 1);
                return errorCode == 32 || errorCode == 33;
            }

            return (false);
        }

        private bool IsRfsTransferFile(string fileName)
        {
            // GetExtension keeps the leading dot, like the constant, and string.Equals compares
            // ordinally and case-sensitively, so an upper-case form of the extension is not
            // matched.
            return (string.Equals(System.IO.Path.GetExtension(fileName), Constants.TFS_TEMP_FILE_EXT));
        }

    }

}
