/*
 * Builds every setting in the constructor and never reloads it, so a registry change takes effect
 * only for a Config created afterwards. Text settings keep the value's text as stored. A switch is
 * on only when that text is exactly "1".
 */
using Microsoft.Win32;

namespace Elvovik.RfsShllDrive
{
    /// <summary>
    /// The settings, read once from the values under Program.HKLM_registration_key_path. A missing
    /// key or value leaves its setting off or empty.
    /// </summary>
    public class Config
    {
        public string LogPath { get; }
        public string CustomRootFolder { get; }
        public string CustomSpecialFolderName { get; }
        public string BlockedFileExt { get; }
        public bool MustWorkAsDrive { get; }
        public bool MustIgnoreCopyOrMove { get; }

        /// <summary>
        /// Null and empty count alike, so an empty registry string turns its feature off just as a
        /// missing value does.
        /// </summary>
        public bool HasLog => !string.IsNullOrEmpty(LogPath);
        public bool HasCustomRootFolder => !string.IsNullOrEmpty(CustomRootFolder);
        public bool HasCustomSpecialFolderName => !string.IsNullOrEmpty(CustomSpecialFolderName);
        public bool HasBlockedFileExt => !string.IsNullOrEmpty(BlockedFileExt);

        public Config()
        {
            // OpenSubKey gives null for a missing key, and each read below then falls through ?.
            // to null or false. The key opens read-only, and using closes it.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Program.HKLM_registration_key_path))
            {
                LogPath = key?.GetValue("LogPath")?.ToString();
                CustomRootFolder = key?.GetValue("CustomRootFolder")?.ToString();
                CustomSpecialFolderName = key?.GetValue("CustomSpecialFolderName")?.ToString();
                BlockedFileExt = key?.GetValue(Program.HKLM_blocked_files_key_name)?.ToString();
                // 1 turns a switch on.
                MustWorkAsDrive = key?.GetValue("MustWorkAsDrive")?.ToString() == "1";
                // The value is compared as text, so a DWORD 1 and a string "1" both switch it on,
                // while "true", "yes" or 2 leave it off.
                MustIgnoreCopyOrMove = key?.GetValue("MustIgnoreCopyOrMove")?.ToString() == "1";
            }
        }
    }
}
