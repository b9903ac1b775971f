// Stand-in for Windows Explorer: it plays the user's shell gestures on the served folders, one line a
// gesture, calling the folders' handlers the way the shell calls them. README.md lists the gestures.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ShellBoost.Core.Utilities;
using ShellBoost.Core.WindowsShell;

namespace ShellBoost.Core
{
    internal class Explorer
    {
        private static readonly object OutputLock = new object();
        private static TextWriter Output;
        private readonly ShellFolderServer Server;

        internal Explorer(ShellFolderServer server)
        {
            Server = server;
        }

        /// <summary>
        /// Sets the class of the window under the cursor (none when null) and the right button.
        /// </summary>
        [DllImport("win32")]
        private static extern void StandInSetInput(string windowClass, bool rightButtonDown);

        /// <summary>
        /// Prints to the running gesture's output, else to the console.
        /// </summary>
        internal static void Print(string line)
        {
            lock (OutputLock)
            {
                (Output ?? Console.Out).WriteLine(line);
            }
        }

        internal static string RelativePath(ShellItem item)
        {
            var path = item.FileSystemPath.Substring(item.Root.FileSystemPath.Length).TrimStart(Path.DirectorySeparatorChar);
            return path.Length == 0 ? "." : path;
        }

        internal string Run(string line)
        {
            lock (this)
            {
                var output = new StringWriter();
                lock (OutputLock)
                {
                    Output = output;
                }

                try
                {
                    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                    if (words.Length > 0)
                    {
                        Do(words);
                    }

                    WindowsUtilities.WaitModeless();
                }
                catch (Exception e)
                {
                    Print("error: " + (e.InnerException ?? e).Message);
                }
                finally
                {
                    lock (OutputLock)
                    {
                        Output = null;
                    }
                }

                return output.ToString();
            }
        }

        private void Do(string[] words)
        {
            if (Server.RootFolder == null)
            {
                Print("not started");
                return;
            }

            switch (words[0])
            {
                case "list":
                    foreach (var item in Folder(words.Length > 1 ? words[1] : ".").EnumItems().OrderBy(i => i.DisplayName, StringComparer.Ordinal))
                    {
                        Print(item.DisplayName + (item.IsFolder ? "/" : ""));
                    }
                    break;

                case "open":
                case "expand":
                    StandInSetInput(words[0] == "expand" ? "SysTreeView32" : null, false);
                    try
                    {
                        var init = new FolderInitEventArgs { Folder = Folder(words[1]) };
                        Server.OnFolderInit(Server, init);
                        Print(init.Folder == null || init.HResult < 0 ? "denied" : "opened");
                    }
                    finally
                    {
                        StandInSetInput(null, false);
                    }
                    break;

                case "menu":
                    Menu(Item(words[1]));
                    break;

                case "delete":
                    var selection = words.Skip(1).Select(Item).ToList();
                    if (selection.Count > 0)
                    {
                        var data = new GetDataObjectEventArgs { Items = selection };
                        selection[0].Parent.OnGetDataObjectEvent(Server, data);
                        Print("selected " + string.Join(" ", data.DataObjects.Select(d => Path.GetFileName(d.Path))));
                    }

                    (selection.FirstOrDefault()?.Parent ?? Server.RootFolder).OnMenuInvoke(new ShellMenuInvokeEventArgs { Command = -1 });
                    break;

                case "remove":
                    var operation = new ShellOperationEventArgs { Operation = ShellOperation.Delete, Item = Item(words[1]) };
                    operation.Item.Parent.OnOperate(operation);
                    Print(operation.HResult < 0 ? "denied" : "removed");
                    break;

                case "drop":
                    Drop(words[1], Folder(words[2]), words.Skip(3).Select(Path.GetFullPath).ToList());
                    break;

                case "save":
                    Save(Folder(words[1]), words[2], words[3]);
                    break;

                default:
                    Print("unknown gesture: " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// Parses a path relative to the drive root, one id a folder.
        /// </summary>
        private ShellFolder Folder(string path)
        {
            var folder = Server.RootFolder;
            foreach (var name in path.Split('/', '\\').Where(n => n.Length > 0 && n != "."))
            {
                folder = folder.GetItem(new ShellItemId(name)) as ShellFolder ?? throw new DirectoryNotFoundException(path);
            }

            return folder;
        }

        /// <summary>
        /// Selects an item as listed in its folder.
        /// </summary>
        private ShellItem Item(string path)
        {
            return Folder(Path.GetDirectoryName(path)).GetItem(Path.GetFileName(path)) ?? throw new FileNotFoundException(path);
        }

        private static void Menu(ShellItem item)
        {
            var items = new List<ShellItem> { item };
            StandInSetInput(null, true);
            try
            {
                if (!item.Parent.ShowDefaultContextMenu(IntPtr.Zero, items))
                    return;
            }
            finally
            {
                StandInSetInput(null, false);
            }

            var existingMenu = new ShellMenu();
            var appendMenu = new ShellMenu();
            // Windows Explorer's context menu carries many more commands. This stub offers the
            // merge only these three verbs, with ids 1, 2 and 3.
            foreach (var verb in new[] { "open", "NewFolder", "delete" })
            {
                existingMenu.Items.Add(new ShellMenuItem { Id = existingMenu.Items.Count + 1, Verb = verb });
            }

            item.Parent.MergeContextMenuTop(item.Parent, items, existingMenu, appendMenu);
            Print(string.Join(" ", existingMenu.AllItems.Concat(appendMenu.AllItems)
                .Where(i => !appendMenu.RemovedIds.Contains(i.Id)).Select(i => i.Verb)));
        }

        /// <summary>
        /// Drops files with Ctrl ("copy"), Shift ("move") or no key; prints the effect.
        /// </summary>
        private static void Drop(string key, ShellFolder folder, List<string> paths)
        {
            if (!folder.IsDropTarget)
            {
                Print("refused");
                return;
            }

            var e = new DragDropTargetEventArgs
            {
                Type = DragDropTargetEventType.Drop,
                KeyState = key == "copy" ? 8 : key == "move" ? 4 : 0,
                AllowedEffect = DragDropEffects.Copy | DragDropEffects.Move,
                DataObject = new DataObject { new DataObjectFormat { Name = "CF_HDROP", ConvertedData = paths } },
            };
            folder.OnDragDropTarget(e);
            Print(e.HResult < 0 ? "refused" : e.Effect.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Another program saves through its Save dialog: a visible dialog window of this process
        /// opens, asks to overwrite a listed name, saves, the program writes the text, and the
        /// dialog's window is gone when it closes.
        /// </summary>
        private void Save(ShellFolder folder, string name, string text)
        {
            // The process id serves as the dialog's window handle. A real file dialog passes its
            // own window handle here.
            var dialog = (IntPtr)Process.GetCurrentProcess().Id;
            folder.OnFileDialogEvent(Server, new FileDialogEventArgs { Type = FileDialogEventType.EnableWindows, Hwnd = dialog, Folder = folder });
            if (folder.EnumItems().Any(item => item.DisplayName == name))
            {
                var overwrite = new OverwriteFileDialogEventArgs { Type = FileDialogEventType.OverwriteFile, Hwnd = dialog, Folder = folder, ItemIdList = new ShellItemIdList { new ShellItemId(name) } };
                folder.OnFileDialogEvent(Server, overwrite);
                if (overwrite.Response != FDE_OVERWRITE_RESPONSE.FDEOR_ACCEPT)
                    Print($"overwrite {name}? yes");
            }

            var save = new FileDialogEventArgs { Type = FileDialogEventType.Save, Hwnd = dialog, Folder = folder, FileName = name, IsFileSave = true };
            folder.OnFileDialogEvent(Server, save);
            if (save.HResult >= 0)
            {
                File.WriteAllText(Path.Combine(folder.FileSystemPath, name), text);
                Print("saved " + name);
            }

            folder.OnFileDialogEvent(Server, new FileDialogEventArgs { Type = FileDialogEventType.SelectionChange, Hwnd = IntPtr.Zero, Folder = folder });
        }
    }
}
