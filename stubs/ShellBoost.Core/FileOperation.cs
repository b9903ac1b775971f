// Stand-in for the ShellBoost framework (no registry serves it): the shell's file operation, doing
// the copies, moves and deletes for real when PerformOperations runs them.
using System;
using System.Collections.Generic;
using System.IO;
using ShellBoost.Core.WindowsShell;

namespace ShellBoost.Core
{
    public class FileOperation : IDisposable
    {
        private readonly List<Action> Operations = new List<Action>();
        private FOF Flags;

        /// <summary>
        /// This stub ignores all three arguments and shows no progress or owner window, while the
        /// shell's file operation can show progress over the owner.
        /// </summary>
        public FileOperation(bool useOwnerWindow, bool showProgress, object owner)
        {
        }

        public event EventHandler PostCopyItem;

        public void CopyItem(string source, string destinationFolder, string newName)
        {
            Operations.Add(() =>
            {
                Copy(source, Target(Path.Combine(destinationFolder, newName ?? Path.GetFileName(source)), Directory.Exists(source)));
                PostCopyItem?.Invoke(this, EventArgs.Empty);
            });
        }

        public void MoveItem(string source, string destination, bool destinationIsFolder)
        {
            Operations.Add(() =>
            {
                var target = destinationIsFolder ? Path.Combine(destination, Path.GetFileName(source)) : destination;
                if (target == source)
                    return;

                target = Target(target, Directory.Exists(source));
                if (Directory.Exists(source))
                {
                    Directory.Move(source, target);
                    return;
                }

                File.Delete(target);
                File.Move(source, target);
            });
        }

        /// <summary>
        /// recycle is ignored, so items are removed for good. The shell moves them to the Recycle
        /// Bin when recycling is asked for.
        /// </summary>
        public void DeleteItem(string path, bool recycle)
        {
            Operations.Add(() =>
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
            });
        }

        public void DeleteItems(IEnumerable<string> paths, bool recycle)
        {
            foreach (var path in paths)
            {
                DeleteItem(path, recycle);
            }
        }

        public void SetOperationFlags(FOF flags, bool add)
        {
            Flags = add ? Flags | flags : flags;
        }

        public void PerformOperations(bool throwOnError)
        {
            foreach (var operation in Operations)
            {
                try
                {
                    operation();
                }
                catch (Exception) when (!throwOnError)
                {
                }
            }

            Operations.Clear();
        }

        public void Dispose()
        {
            Operations.Clear();
        }

        /// <summary>
        /// With RENAMEONCOLLISION, a taken name becomes "name (2).ext", "name (3).ext" and so on; a
        /// folder's name has no extension.
        /// </summary>
        private string Target(string path, bool isFolder)
        {
            var folder = Path.GetDirectoryName(path);
            var name = isFolder ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            var extension = isFolder ? "" : Path.GetExtension(path);
            for (var n = 2; Flags.HasFlag(FOF.RENAMEONCOLLISION) && (File.Exists(path) || Directory.Exists(path)); n++)
            {
                path = Path.Combine(folder, $"{name} ({n}){extension}");
            }

            return path;
        }

        private static void Copy(string source, string target)
        {
            if (!Directory.Exists(source))
            {
                File.Copy(source, target, true);
                return;
            }

            Directory.CreateDirectory(target);
            foreach (var entry in Directory.EnumerateFileSystemEntries(source))
            {
                Copy(entry, Path.Combine(target, Path.GetFileName(entry)));
            }
        }
    }
}
