// Stand-in for the ShellBoost framework (no registry serves it): shell items and folders over the
// file system, and the events the shell raises on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ShellBoost.Core.Res;
using ShellBoost.Core.WindowsPropertySystem;
using ShellBoost.Core.WindowsShell;

namespace ShellBoost.Core
{
    /// <summary>
    /// Here an id carries only a file name. In ShellBoost an id wraps the bytes of a shell item id.
    /// </summary>
    public class ShellItemId
    {
        internal readonly string Name;

        internal ShellItemId(string name)
        {
            Name = name;
        }

        public bool TryGetFileSystemName(out string name)
        {
            name = Name;
            return name != null;
        }
    }

    public class ShellItemIdList : List<ShellItemId>
    {
        public ShellItemId Last => Count > 0 ? this[Count - 1] : null;
    }

    public class ShellItem
    {
        public ShellItem(ShellFolder parent, FileInfo info)
            : this(parent, new ShellItemId(info.Name), info.FullName)
        {
        }

        public ShellItem(ShellFolder parent, ShellItemId fileSystemId, string fileSystemPath)
        {
            Parent = parent;
            FolderServer = parent?.FolderServer;
            FileSystemPath = fileSystemPath;
        }

        public ShellFolder Parent { get; }
        public ShellFolderServer FolderServer { get; internal set; }
        public string FileSystemPath { get; set; }
        public string DisplayName => Path.GetFileName(FileSystemPath);
        public bool IsFolder => this is ShellFolder;
        public ShellFolder Root => Parent?.Root ?? (ShellFolder)this;
        public ShellThumbnail Thumbnail { get; set; }
    }

    public class ShellFolder : ShellItem
    {
        public ShellFolder(ShellItemIdList idList)
            : base(null, idList.Last, null)
        {
        }

        public ShellFolder(ShellFolder parent, DirectoryInfo info)
            : base(parent, new ShellItemId(info.Name), info.FullName)
        {
        }

        public ShellFolder(ShellFolder parent, ShellItemId fileSystemId, string fileSystemPath)
            : base(parent, fileSystemId, fileSystemPath)
        {
        }

        public bool CanDelete { get; set; }
        public bool CanRename { get; set; }
        public bool CanCopy { get; set; }
        public bool CanPaste { get; set; }
        public bool CanMove { get; set; }
        public bool IsDropTarget { get; set; }

        public virtual EXPLORERPANESTATE GetPaneState(Guid pane)
        {
            return EXPLORERPANESTATE.EPS_DONTCARE;
        }

        public virtual bool TryGetPropertyValue(PropertyKey key, out object value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// What Explorer shows in this folder.
        /// </summary>
        internal IEnumerable<ShellItem> EnumItems()
        {
            return EnumerateFileSystemInfos(new DirectoryInfo(FileSystemPath), SHCONTF.FOLDERS | SHCONTF.NONFOLDERS, "*")
                .Select(info => info is DirectoryInfo dir ? CreateFileSystemFolder(dir) : CreateFileSystemItem((FileInfo)info));
        }

        protected internal virtual IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(DirectoryInfo info, SHCONTF options, string searchPattern)
        {
            return info.EnumerateFileSystemInfos(searchPattern)
                .Where(fsInfo => options.HasFlag(fsInfo is DirectoryInfo ? SHCONTF.FOLDERS : SHCONTF.NONFOLDERS));
        }

        protected internal virtual ShellItem CreateFileSystemFolder(DirectoryInfo info)
        {
            return new ShellFolder(this, info);
        }

        protected internal virtual ShellItem CreateFileSystemItem(FileInfo info)
        {
            return new ShellItem(this, info);
        }

        protected internal virtual ShellItem CreateFileSystemFolder(ShellItemId fileSystemId, string fileSystemPath)
        {
            return new ShellFolder(this, fileSystemId, fileSystemPath);
        }

        protected internal virtual ShellItem CreateFileSystemItem(ShellItemId fileSystemId, string fileSystemPath)
        {
            return new ShellItem(this, fileSystemId, fileSystemPath);
        }

        protected internal virtual ShellItem GetItem(string displayName)
        {
            return EnumItems().FirstOrDefault(item => item.DisplayName == displayName);
        }

        public virtual ShellItem GetItem(ShellItemId id)
        {
            var path = Path.Combine(FileSystemPath, id.Name);
            if (Directory.Exists(path))
                return CreateFileSystemFolder(id, path);

            return File.Exists(path) ? CreateFileSystemItem(id, path) : null;
        }

        /// <summary>
        /// Prints an "updated" line to the gesture's output. ShellBoost sends the shell a change
        /// notification for the item instead.
        /// </summary>
        public void NotifyUpdate()
        {
            Explorer.Print("updated " + Explorer.RelativePath(this));
        }

        protected internal virtual void OnGetDataObjectEvent(object sender, GetDataObjectEventArgs e)
        {
        }

        protected internal virtual void OnFileDialogEvent(object sender, FileDialogEventArgs e)
        {
        }

        protected internal virtual void OnMenuInvoke(ShellMenuInvokeEventArgs e)
        {
        }

        protected internal virtual void OnDragDropTarget(DragDropTargetEventArgs e)
        {
        }

        protected internal virtual bool ShowDefaultContextMenu(IntPtr hwndOwner, IReadOnlyList<ShellItem> items)
        {
            return true;
        }

        protected internal virtual void MergeContextMenuTop(ShellFolder folder, IReadOnlyList<ShellItem> items, ShellMenu existingMenu, ShellMenu appendMenu)
        {
        }

        protected internal virtual void OnOperate(ShellOperationEventArgs e)
        {
            if (e.Operation != ShellOperation.Delete)
                return;

            if (e.Item.IsFolder)
                Directory.Delete(e.Item.FileSystemPath, true);
            else
                File.Delete(e.Item.FileSystemPath);
        }
    }

    public class ShellMenuItem
    {
        public int Id { get; internal set; }
        public string Verb { get; internal set; }
    }

    public class ShellMenu
    {
        internal readonly List<ShellMenuItem> Items = new List<ShellMenuItem>();
        internal readonly HashSet<int> RemovedIds = new HashSet<int>();

        public IReadOnlyList<ShellMenuItem> AllItems => Items;

        public void RemoveIdsWhere(IEnumerable<ShellMenuItem> items, Func<ShellMenuItem, bool> predicate)
        {
            RemovedIds.UnionWith(items.Where(predicate).Select(item => item.Id));
        }
    }

    public class FolderInitEventArgs : EventArgs
    {
        public ShellFolder Folder { get; set; }
        public int HResult { get; set; }
    }

    public class GetDataObjectEventArgs : EventArgs
    {
        internal readonly List<Item> DataObjects = new List<Item>();

        public IReadOnlyList<ShellItem> Items { get; internal set; }

        public void AddDataObject(Item item)
        {
            DataObjects.Add(item);
        }
    }

    public enum FileDialogEventType
    {
        EnableWindows,
        SelectionChange,
        OverwriteFile,
        Save,
    }

    public class FileDialogEventArgs : EventArgs
    {
        public FileDialogEventType Type { get; internal set; }
        public IntPtr Hwnd { get; internal set; }
        public ShellFolder Folder { get; internal set; }
        public string FileName { get; internal set; }
        public ShellItemIdList ItemIdList { get; internal set; }
        public bool IsFileSave { get; internal set; }
        public int HResult { get; set; }
    }

    public class OverwriteFileDialogEventArgs : FileDialogEventArgs
    {
        public FDE_OVERWRITE_RESPONSE Response { get; set; }
    }

    public enum ShellOperation
    {
        Delete,
    }

    public class ShellOperationEventArgs : EventArgs
    {
        public ShellOperation Operation { get; internal set; }
        public ShellItem Item { get; internal set; }
        public int HResult { get; set; }
    }

    public class ShellMenuInvokeEventArgs : EventArgs
    {
        public int Command { get; internal set; }
        public int HResult { get; set; }
    }

    public enum DragDropTargetEventType
    {
        Drop,
    }

    public class DataObjectFormat
    {
        public string Name { get; internal set; }
        public object ConvertedData { get; internal set; }
    }

    public class DataObject : List<DataObjectFormat>
    {
        public DataObjectFormat this[string name] => Find(format => format.Name == name);
    }

    public class DragDropTargetEventArgs : EventArgs
    {
        public DragDropTargetEventType Type { get; internal set; }
        public DataObject DataObject { get; internal set; }
        public int KeyState { get; internal set; }
        public DragDropEffects AllowedEffect { get; internal set; }
        public DragDropEffects Effect { get; set; }
        public int HResult { get; set; }
    }
}
