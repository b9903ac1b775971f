/*
 * Presents a real directory tree as folders of a shell namespace extension, where each subfolder
 * is again a DriveRootFolder and each file a DriveShellItem. Configuration, logging and shared
 * state come from the DriveServer reached as FolderServer. Directories carrying the configured
 * special-folder name get an icon from icons.dll, do not receive the action flags, and cannot be
 * deleted. Folders built from the server root or from a DirectoryInfo get such a special folder
 * created inside them. Explorer drops and the -1 menu command become asynchronous FileOperation
 * copies, moves and recycle-bin deletes, each followed by NotifyUpdate. File dialog events update
 * the server's dialog window, process and open state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

using ShellBoost.Core;
using ShellBoost.Core.Res;
using ShellBoost.Core.Utilities;
using ShellBoost.Core.WindowsShell;
using ShellBoost.Core.WindowsPropertySystem;
using System.Windows.Forms;

namespace Elvovik.RfsShllDrive
{
    public class DriveRootFolder : ShellFolder
    {
        private IReadOnlyList<ShellItem> SelectedItems;

        /// <summary>
        /// Grants delete, rename, copy, paste and move, and makes the folder accept drops. It is
        /// applied to folders that are not special, so special folders keep whatever the base class
        /// sets.
        /// </summary>
        private void SetFolderCanActions(DriveRootFolder folder)
        {
            folder.CanDelete = true;
            folder.CanRename = true;
            folder.CanCopy = true;
            folder.CanPaste = true;
            folder.CanMove = true;
            
            folder.IsDropTarget = true;
        }

        private void SetSpecialFolderCanActions(DriveRootFolder folder)
        {
        }

        /// <summary>
        /// Builds the root from the server's RootDir. The root counts as special only if its own
        /// directory carries the special name; otherwise a special folder is created inside it.
        /// </summary>
        public DriveRootFolder(DriveServer server,ShellItemIdList idList)
            : base(idList)
        {
            if(server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            this.FileSystemPath = server.RootDir.FullName;

            if (server.IsSpecialFolder(this.FileSystemPath))
            {
                // The icon is taken from icons.dll using the negated AttributeIconIndex, the same
                // constant DriveServer passes when it writes that file.
                this.Thumbnail = new ShellThumbnail(server.IconsDllPath, -DriveServer.AttributeIconIndex);
                SetSpecialFolderCanActions(this);
            }
            else
            {
                server.CreateSpecialFolder(this.FileSystemPath);

                SetFolderCanActions(this);
            }
        }

        /// <summary>
        /// Builds a subfolder met during enumeration. FolderServer can be null here, and then the
        /// folder gets the normal flags but no special child and no change-notifier registration.
        /// </summary>
        public DriveRootFolder(ShellFolder parent,DirectoryInfo info)
            : base(parent,info)
        {
            if((this.FolderServer != null) && ((DriveServer)this.FolderServer).IsSpecialFolder(info.FullName))
            {
                this.Thumbnail = new ShellThumbnail(((DriveServer)this.FolderServer).IconsDllPath, -DriveServer.AttributeIconIndex);
                SetSpecialFolderCanActions(this);
            }
            else
            {
                if (this.FolderServer != null)
                {
                    ((DriveServer)this.FolderServer).CreateSpecialFolder(this.FileSystemPath);
                    ((DriveServer)this.FolderServer).ChangeNotifierManager.AddFolder(this.FileSystemPath);
                }
                SetFolderCanActions(this);
            }

        }

        /// <summary>
        /// Builds a subfolder from a parsed ID and path. Unlike the DirectoryInfo constructor, it
        /// neither creates a special child nor registers the path with ChangeNotifierManager.
        /// </summary>
        public DriveRootFolder(ShellFolder parent, ShellItemId fileSystemId, string fileSystemPath)
            : base(parent,fileSystemId,fileSystemPath)
        {
            if ((this.FolderServer != null) && ((DriveServer)this.FolderServer).IsSpecialFolder(this.FileSystemPath))
            {
                this.Thumbnail = new ShellThumbnail(((DriveServer)this.FolderServer).IconsDllPath, -DriveServer.AttributeIconIndex);
                SetSpecialFolderCanActions(this);
            }
            else
            {
                SetFolderCanActions(this);
            }
        }

        /// <summary>
        /// Details and preview panes start hidden for these folders, while every other pane keeps
        /// the base setting.
        /// </summary>
        public override EXPLORERPANESTATE GetPaneState(Guid pane)
        {
            if (pane == ExplorerPanes.DetailsPane || pane == ExplorerPanes.PreviewPane)
            {
                return EXPLORERPANESTATE.EPS_DEFAULT_OFF;
            }

            return base.GetPaneState(pane);
        }

        protected override void OnGetDataObjectEvent(object sender, GetDataObjectEventArgs e)
        {
            // The selection is stored so that the async delete in OnMenuInvoke can read it later.
            // If the menu fires before any data object request, this is still null and the
            // command is left to the base handling.
            SelectedItems = e.Items;

            // Only files get an extra data object, each resolved from its path with
            // Item.FromParsingName. Paths that do not resolve are skipped, and folders add nothing
            // here.
            foreach (var item in e.Items)
            {
                if (!item.IsFolder)
                {
                    Item itemIdl = Item.FromParsingName(item.FileSystemPath, null);

                    if (itemIdl != null)
                    {
                        e.AddDataObject(itemIdl);
                    }
                }
            }

            base.OnGetDataObjectEvent(sender, e);
        }

        /// <summary>
        /// Subfolders are created as DriveRootFolder and files as DriveShellItem, so the
        /// constructors' special-folder rules apply at every depth of the tree.
        /// </summary>
        protected override ShellItem CreateFileSystemFolder(DirectoryInfo info)
        {
            return new DriveRootFolder(this, info);
        }

        protected override ShellItem CreateFileSystemItem(FileInfo info)
        {
            return new DriveShellItem(this, info);
        }

        protected override ShellItem CreateFileSystemItem(ShellItemId fileSystemId, string fileSystemPath)
        {
            return new DriveShellItem(this, fileSystemId, fileSystemPath);
        }

        protected override ShellItem CreateFileSystemFolder(ShellItemId fileSystemId, string fileSystemPath)
        {
            return new DriveRootFolder(this, fileSystemId, fileSystemPath);
        }

        /// <summary>
        /// Filters the base listing. Every entry passes when there is no server or the server works
        /// as a drive. Otherwise files pass, and among directories only the one named exactly as
        /// the special folder (ordinal, case-sensitive) passes. Example: with a.txt, docs and the
        /// special folder present, docs is hidden.
        /// </summary>
        protected override IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(DirectoryInfo info, SHCONTF options, string searchPattern)
        {
            foreach (var fsInfo in base.EnumerateFileSystemInfos(info, options, searchPattern))
            {
                if (this.FolderServer == null ||
                    ((DriveServer)this.FolderServer).Cfg.MustWorkAsDrive ||
                    !fsInfo.Attributes.HasFlag(FileAttributes.Directory) ||
                    string.Equals(fsInfo.Name, ((DriveServer)this.FolderServer).GetSpecialFolderName())
                    )
                {
                    yield return fsInfo;
                }
            }
        }

        protected override ShellItem GetItem(string displayName)
        {
            return base.GetItem(displayName);
        }

        public override ShellItem GetItem(ShellItemId id)
        {
            return base.GetItem(id);
        }
        /// <summary>
        /// When the base store has no value for one of these item-identity keys, the folder's file
        /// system path is returned instead, so the lookup still succeeds.
        /// </summary>
        public override bool TryGetPropertyValue(PropertyKey key, out object value)
        {
            bool ret = base.TryGetPropertyValue(key, out value);

            if (!ret)
            {
                if (key == PropertyStore.TransferMediumItem ||
                    key == PropertyStore.IdentityName ||
                    key == PropertyStore.PreviewItem ||
                    key == PropertyStore.CurrentItem ||
                    key == PropertyStore.DelegateItem ||
                    key == PropertyStore.DisplayItem ||
                    key == PropertyStore.Moniker
                    )
                {
                    value = this.FileSystemPath;
                    return true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Tracks the file dialog browsing this folder. Every event stores the dialog's window
        /// handle and process id in the server, where OnFolderInit and SendRefresh later read
        /// LastDlgHwnd to target that dialog.
        /// </summary>
        protected override void OnFileDialogEvent(object sender, FileDialogEventArgs e)
        {
            if ((FolderServer as DriveServer).Cfg.HasLog)
                (FolderServer as DriveServer).Log.Info($"OnFileDialogEvent type: {e.Type}");

            // For an overwrite prompt, the response is set to accept without asking when no file
            // of that name exists in this folder yet; otherwise the response is left as it was.
            if(e.Type == FileDialogEventType.OverwriteFile)
            {
                string fileName;
                if (e.ItemIdList.Last.TryGetFileSystemName(out fileName))
                {
                    if (!IOUtilities.FileExists(Path.Combine(this.FileSystemPath, fileName)))
                    {
                        ((OverwriteFileDialogEventArgs)e).Response = FDE_OVERWRITE_RESPONSE.FDEOR_ACCEPT;
                    }
                }
            }

            (FolderServer as DriveServer).LastDlgHwnd = e.Hwnd;
            // MyDlgHwnd follows only visible windows, while LastDlgHwnd is updated on every event.
            if (NativeMethods.IsWindowVisible(e.Hwnd))
                (FolderServer as DriveServer).MyDlgHwnd = e.Hwnd;

            (FolderServer as DriveServer).LastDlgPid = 0;
            // LastDlgPid is reset to 0 just before this lookup, so a failed lookup (pid 0) does
            // not leave the previous dialog's process id behind.
            UInt32 pid = 0;
            NativeMethods.GetWindowThreadProcessId(e.Hwnd, out pid);
            if (pid != 0)
                (FolderServer as DriveServer).LastDlgPid = (int)pid;


            // EnableWindows marks the dialog as open.
            if (e.Type == FileDialogEventType.EnableWindows)
            {
                (FolderServer as DriveServer).IsFileDialogOpened = true;
            }

            // A selection change coming from a hidden window is taken as the dialog having closed,
            // which clears the open flag and refreshes the root view through DriveServer.Refresh.
            if (e.Type == FileDialogEventType.SelectionChange &&
                !NativeMethods.IsWindowVisible(e.Hwnd))
            {
                (FolderServer as DriveServer).IsFileDialogOpened = false;
                (FolderServer as DriveServer).Refresh();
            }

            // A confirmed save reports success and records a SHCNE_GLOBALEVENTS entry for the
            // saved file's full path in ChangeNotifierManager, stamped with the current time.
            if (e.Type == FileDialogEventType.Save && e.IsFileSave)
            {
                e.HResult = 0;
                (FolderServer as DriveServer).ChangeNotifierManager.AddEvent(SHCNE.SHCNE_GLOBALEVENTS, Path.Combine(e.Folder.FileSystemPath, e.FileName), DateTime.Now);
            }
        }

        protected override void OnOperate(ShellOperationEventArgs e)
        {
            if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                (FolderServer as DriveServer).Log.Info($"OnOperate (DriveRootFolder): {e.Operation}");

            // Deleting a special folder is refused with E_ACCESSDENIED and never reaches the base
            // handler; every other operation is passed on.
            if (e.Operation == ShellOperation.Delete &&
                FolderServer != null &&
                e.Item.IsFolder &&
                ((DriveServer)this.FolderServer).IsSpecialFolder(e.Item.FileSystemPath))
            {
                e.HResult = unchecked((int)0x80070005); //E_ACCESSDENIED
            }
            else
            {
                base.OnOperate(e);
            }
        }

        
        protected override void OnMenuInvoke(ShellMenuInvokeEventArgs e)
        {
            if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                (FolderServer as DriveServer).Log.Info($"OnMenuInvoke (DriveRootFolder): {e.Command}");

            // Command -1 is handled here only once a selection has been captured. HResult 0
            // reports it as handled at once, while the deletion itself runs later through
            // DoModelessAsync.
            if ((int)e.Command == -1 && SelectedItems != null)
            {
                e.HResult = 0;

                WindowsUtilities.DoModelessAsync(() =>
                {
                    using (FileOperation fileOperation = new FileOperation(true, false, null))
                    {
                        // One item goes through DeleteItem; several are gathered into a list for
                        // one DeleteItems call.
                        if (SelectedItems.Count == 1)
                        { 
                            fileOperation.DeleteItem(SelectedItems[0].FileSystemPath, false);

                            if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                                (FolderServer as DriveServer).Log.Info($"DELETING ({SelectedItems[0].FileSystemPath})");
                        }
                        else
                        {
                            List<string> FilesToBeDeleted  = new List<string>();
                            foreach(ShellItem item in SelectedItems)
                            {
                                FilesToBeDeleted.Add(item.FileSystemPath);

                                if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                                    (FolderServer as DriveServer).Log.Info($"DELETING ({item.FileSystemPath})");
                            }

                            fileOperation.DeleteItems(FilesToBeDeleted, false);
                        }

                        try
                        {
                            // The flags are set after the items are queued but before
                            // PerformOperations runs the queue. ALLOWUNDO with RECYCLEONDELETE
                            // sends the items to the Recycle Bin. NotifyUpdate runs in finally, so
                            // the view refreshes even if the operation throws.
                            fileOperation.SetOperationFlags(FOF.ALLOWUNDO | FOF.RECYCLEONDELETE, true);
                            fileOperation.PerformOperations(true);
                        }
                        finally
                        {
                            NotifyUpdate();
                        }
                    }
                });

                return;
            }

            base.OnMenuInvoke(e);
        }

        /// <summary>
        /// Collects the dropped source paths from the CF_HDROP format and returns an empty list
        /// when that format is absent. Short names containing '~' are expanded, e.g.
        /// C:\LONGNA~1\a.txt becomes C:\Long Name\a.txt. Outside drive mode, directories are left
        /// out, which matches the listing that hides them.
        /// </summary>
        private List<string> GetPaths(DragDropTargetEventArgs e)
        {
            List<string> paths = new List<string>();
            string sFullPName = string.Empty;

            List<string> sourcePaths = e.DataObject["CF_HDROP"]?.ConvertedData as List<string>;

            if (sourcePaths != null)
            {
                foreach (var path in sourcePaths)
                {
                    if (path.Contains("~")) {
                        sFullPName = GetLongPath(path);
                    }
                    else {
                        sFullPName = path;
                    }


                    if (FolderServer != null && !(FolderServer as DriveServer).Cfg.MustWorkAsDrive)
                    {
                        if (!File.GetAttributes(sFullPName).HasFlag(FileAttributes.Directory))
                        {
                            paths.Add(sFullPName);
                        }
                    }
                    else
                    {
                        paths.Add(sFullPName);
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// Returns the FileNameW format as a string, or an empty string when the data object lacks
        /// it or holds another type.
        /// </summary>
        private string GetFileNameW(DragDropTargetEventArgs e)
        {
            string fileNameW = e.DataObject["FileNameW"]?.ConvertedData as string;

            if (fileNameW != null) return fileNameW;

            return string.Empty;
        }

        private string GetLongPath(string path)
        {
            // The buffer holds 255 characters. If the call fails (zero), or the long form needs a
            // bigger buffer (its size), the original path is returned.
            StringBuilder longPath = new StringBuilder(255);
            int result = NativeMethods.GetLongPathName(path, longPath, longPath.Capacity);

            if(result == 0 || result >= longPath.Capacity)
            {
                return path;
            }

            return longPath.ToString();
        }

        /// <summary>
        /// Removes dropped directories that are special folders. The loop walks backwards so a
        /// removal does not shift indexes it has yet to visit. The same list is changed and
        /// returned.
        /// </summary>
        private List<string> RemoveSpecialFolder(List<string> paths)
        {
            for (int i = paths.Count-1; i >= 0; i--)
            {
                if (IOUtilities.PathIsDirectory(paths[i]) && (this.FolderServer != null) && ((DriveServer)this.FolderServer).IsSpecialFolder(paths[i]))
                {
                    paths.Remove(paths[i]);
                }
            }

            return paths;
        }

        /// <summary>
        /// Chooses the drop effect on every drag event. On an actual drop with paths left, it
        /// copies or moves them into this folder asynchronously.
        /// </summary>
        protected override void OnDragDropTarget(DragDropTargetEventArgs e)
        {
            string targetPath;
            if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog && e.Type == DragDropTargetEventType.Drop)
            {
                (FolderServer as DriveServer).Log.Info($"OnDragDropTarget (DriveRootFolder) Type: {e.Type}");

                foreach (var t in e.DataObject)
                {
                    (FolderServer as DriveServer).Log.Info($" format ({t.Name}) Type: ({t.GetType()}) Value: ({t.ConvertedData})");
                }
            }

            // Special folders are removed first, so they are never copied or moved and never
            // decide whether the drop counts as internal.
            List<string> paths = RemoveSpecialFolder(GetPaths(e));
            // A drop counts as internal when its first source path lies under the root folder, and
            // the whole batch is judged by that one path. For example, if the root is C:\R, then
            // C:\R\a.txt is internal, and C:\R2\a.txt is not.
            var IsInternal = paths.Count > 0 && paths[0].StartsWith(Root.FileSystemPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);

            // the bit 4 mean the keyState is Shift , the bit 8 mean Ctrl
            if ((e.KeyState & 4) == 4 && e.AllowedEffect.HasFlag(DragDropEffects.Move)) // Move , change to MOVE from link,
            {
                e.Effect = DragDropEffects.Move;
            }
            else if ((e.KeyState & 8) == 8 && e.AllowedEffect.HasFlag(DragDropEffects.Copy)) // Copy , change to COPY from link
            {
                e.Effect = DragDropEffects.Copy;
            }
            else if (IsInternal && e.AllowedEffect.HasFlag(DragDropEffects.Move))
            {
                e.Effect = DragDropEffects.Move;
            }
            else
            {
                e.Effect = DragDropEffects.Copy;
            }

            // HResult 0 is set for every drag event type, not only for Drop.
            e.HResult = 0;

            // The effect is copied to a local so the async work uses the choice made now. The
            // order above gives Shift precedence over Ctrl; with neither key, an internal drop
            // moves and any other drop copies.
            var operation = e.Effect;
            if (e.Type == DragDropTargetEventType.Drop && paths.Count > 0) // Item dragged to this folder.
            {
                targetPath = this.FileSystemPath;

                WindowsUtilities.DoModelessAsync(() =>
                {
                    bool useOwnerWindow = true;
                    using (FileOperation fileOperation = new FileOperation(useOwnerWindow, false, null))
                    {

                        fileOperation.PostCopyItem += (sender, e2) =>
                        {
                        };

                        if (operation == DragDropEffects.Copy)  // Change to copy
                        {
                            // Flag_Copying is raised only for drops from outside the root, and
                            // only when the config does not ignore copy or move. It is set before
                            // the queued copies run.
                            if (!IsInternal && FolderServer != null && !(FolderServer as DriveServer).Cfg.MustIgnoreCopyOrMove)
                                (FolderServer as DriveServer).Flag_Copying = true;

                            foreach (var path in paths)
                            {
                                // Files with a blocked extension are skipped and only logged. The
                                // rest are queued with this folder as the target and keep their
                                // names.
                                if (IsBlockedFile(path))
                                {
                                    if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                                        (FolderServer as DriveServer).Log.Info($"COPY IS BLOCKED ({path}) TO ({targetPath})");
                                }
                                else
                                {
                                    fileOperation.CopyItem(path, targetPath, null);

                                    if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                                        (FolderServer as DriveServer).Log.Info($"COPYING ({path}) TO ({targetPath})");
                                }
                            }

                        }
                        else if (operation == DragDropEffects.Move) // Change to move
                        {
                            if (!IsInternal && FolderServer != null && !(FolderServer as DriveServer).Cfg.MustIgnoreCopyOrMove)
                                (FolderServer as DriveServer).Flag_Moving = true;

                            foreach (var path in paths)
                            {
                                if (IsBlockedFile(path))
                                {
                                    if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                                        (FolderServer as DriveServer).Log.Info($"MOVE IS BLOCKED ({path}) TO ({targetPath})");
                                }
                                else
                                {
                                    // A move gets the full destination path: the same file name
                                    // inside this folder.
                                    string destinationPath = Path.Combine(targetPath, Path.GetFileName(path));

                                    fileOperation.MoveItem(path, destinationPath, false);

                                    if (FolderServer != null && (FolderServer as DriveServer).Cfg.HasLog)
                                        (FolderServer as DriveServer).Log.Info($"MOVEING ({path}) TO ({destinationPath})");
                                }
                            }

                        }


                        try
                        {
                            // RENAMEONCOLLISION gives an item a new name rather than overwriting a
                            // same-named one. NOCONFIRMMKDIR skips folder-creation prompts, and
                            // ALLOWUNDO keeps the operation undoable. NotifyUpdate again runs in
                            // finally.
                            fileOperation.SetOperationFlags(FOF.NOCONFIRMMKDIR | FOF.ALLOWUNDO | FOF.RENAMEONCOLLISION, true);
                            fileOperation.PerformOperations(true);
                        }
                        finally
                        {
                            NotifyUpdate();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// When the first item is a special folder, a right-button press is recorded as an
        /// SHCNE_EXTENDED_EVENT. OnFolderInit passes that event type to HasEvent before deciding
        /// whether to call OpenFromBrowser. The method returns true whether or not the item is
        /// special.
        /// </summary>
        protected override bool ShowDefaultContextMenu(IntPtr hwndOwner, IReadOnlyList<ShellItem> items)
        {
            if ((FolderServer != null) && (items.Count > 0) && items[0].IsFolder && (FolderServer as DriveServer).IsSpecialFolder(items[0].FileSystemPath))
            {
                bool IsKeyToggled = NativeMethods.IsKeyToggled(NativeMethods.VirtualKeyStates.VK_RBUTTON);
                bool IsAsyncKeyDown = (NativeMethods.GetAsyncKeyState(NativeMethods.VirtualKeyStates.VK_RBUTTON) == 1);
                bool isKeyDown = NativeMethods.IsKeyDown(NativeMethods.VirtualKeyStates.VK_RBUTTON);

                // Only the two down tests decide; IsKeyToggled is just logged.
                if (isKeyDown || IsAsyncKeyDown)
                {
                    (FolderServer as DriveServer).ChangeNotifierManager.AddEvent(SHCNE.SHCNE_EXTENDED_EVENT, items[0].FileSystemPath, DateTime.Now);
                }
                if ((FolderServer as DriveServer).Cfg.HasLog)
                    (FolderServer as DriveServer).Log.Info($"ShowDefaultContextMenu item[0]: IsSpecialFolder, VK_RBUTTON: [Toggled: {IsKeyToggled}, DownAsync: {IsAsyncKeyDown}, Down: {isKeyDown}");
            }


            return true;
        }

        protected override void MergeContextMenuTop(ShellFolder folder, IReadOnlyList<ShellItem> items, ShellMenu existingMenu, ShellMenu appendMenu)
        {
            // Outside drive mode, the NewFolder verb is removed from the appended menu, matched
            // case-insensitively, since other subfolders are not listed then.
            if (FolderServer != null && !(FolderServer as DriveServer).Cfg.MustWorkAsDrive)
            {
                appendMenu.RemoveIdsWhere(existingMenu.AllItems, i => Conversions.EqualsIgnoreCase(i.Verb, "NewFolder", false));
            }
            base.MergeContextMenuTop(folder, items, existingMenu, appendMenu);
        }

        /// <summary>
        /// Compares the file's extension, ignoring case, with each configured entry. Nothing is
        /// blocked when no extensions are configured. Example: "*.exe,*.bat" becomes ".exe" and
        /// ".bat", so setup.EXE is blocked.
        /// </summary>
        private bool IsBlockedFile(string fileName)
        {
            if ((FolderServer as DriveServer).Cfg.HasLog)
                (FolderServer as DriveServer).Log.Info($"FileExtMustByBlocked (DriveRootFolder) filename: {fileName}");

            if ((FolderServer as DriveServer).Cfg.HasBlockedFileExt)
            {
                if ((FolderServer as DriveServer).Cfg.HasLog)
                    (FolderServer as DriveServer).Log.Info($"BlockedFileExt configured: {(FolderServer as DriveServer).Cfg.BlockedFileExt}");

                // trim * char
                string[] exts = (FolderServer as DriveServer).Cfg.BlockedFileExt.Replace("*", "").Split(new char[] { ',', ';' });
                foreach (var ext in exts)
                {
                    // Entries are trimmed, so "*.exe; *.bat" blocks ".bat" too.
                    if (string.Equals(Path.GetExtension(fileName), ext.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            else
            {
                return false;
            }
        }
    }
}
