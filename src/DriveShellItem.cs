using System.IO;
using ShellBoost.Core;

namespace Elvovik.RfsShllDrive
{
    /// <summary>
    /// A file of the drive, made during enumeration or when parsing from an id.
    /// </summary>
    public class DriveShellItem : ShellItem
    {
        public DriveShellItem(ShellFolder parent, FileInfo info)
            : base(parent, info)
        {
        }

        public DriveShellItem(ShellFolder parent, ShellItemId fileSystemId, string fileSystemPath)
            : base(parent, fileSystemId, fileSystemPath)
        {
        }
    }
}
