// Stand-in for the ShellBoost framework (no registry serves it): its helpers, and the Windows shell
// types and constants that RfsShllDrive names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace ShellBoost.Core.Utilities
{
    public static class Conversions
    {
        public static bool EqualsIgnoreCase(string thisString, string text, bool trim)
        {
            if (trim)
            {
                thisString = thisString?.Trim();
                text = text?.Trim();
            }

            return string.Equals(thisString, text, StringComparison.OrdinalIgnoreCase);
        }

        public static string ToHex(this IntPtr ptr)
        {
            return "0x" + ptr.ToInt64().ToString("X");
        }
    }

    public static class IOUtilities
    {
        public static bool FileExists(string path) => File.Exists(path);

        public static bool PathIsDirectory(string path) => Directory.Exists(path);
    }

    public static class WindowsUtilities
    {
        private static readonly List<Task> Modeless = new List<Task>();

        public static void DoModelessAsync(Action action)
        {
            lock (Modeless)
            {
                Modeless.Add(Task.Run(action));
            }
        }

        internal static void WaitModeless()
        {
            Task[] tasks;
            lock (Modeless)
            {
                tasks = Modeless.ToArray();
                Modeless.Clear();
            }

            Task.WaitAll(tasks);
        }
    }

    public static class IconUtilities
    {
        /// <summary>
        /// Writes the icon resource to the path; the icon id is the one the shell asks for.
        /// </summary>
        public static void SaveAsDll(Assembly assembly, string resourceName, string path, int iconId)
        {
            // The resource bytes are copied to the file unchanged and iconId is ignored;
            // ShellBoost's SaveAsDll writes a DLL that holds the icon as a resource under that id.
            using (var resource = assembly.GetManifestResourceStream(resourceName))
            using (var file = File.Create(path))
            {
                resource.CopyTo(file);
            }
        }
    }

    public static class AssemblyUtilities
    {
        public static string GetInformationalVersion(Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        }
    }
}

namespace ShellBoost.Core.WindowsShell
{
    public enum SHCNE
    {
        SHCNE_CREATE = 0x2,
        SHCNE_MKDIR = 0x8,
        SHCNE_GLOBALEVENTS = 0x0C0581E0,
        SHCNE_EXTENDED_EVENT = 0x04000000,
    }

    [Flags]
    public enum SHCONTF
    {
        FOLDERS = 0x20,
        NONFOLDERS = 0x40,
    }

    [Flags]
    public enum FOF
    {
        RENAMEONCOLLISION = 0x8,
        ALLOWUNDO = 0x40,
        NOCONFIRMMKDIR = 0x200,
        RECYCLEONDELETE = 0x80000,
    }

    public enum EXPLORERPANESTATE
    {
        EPS_DONTCARE = 0,
        EPS_DEFAULT_OFF = 2,
    }

    public enum FDE_OVERWRITE_RESPONSE
    {
        FDEOR_DEFAULT = 0,
        FDEOR_ACCEPT = 1,
    }

    public static class ExplorerPanes
    {
        public static readonly Guid DetailsPane = new Guid("43abf98b-89b8-472d-b9ce-e69b8229f019");
        public static readonly Guid PreviewPane = new Guid("893c63d1-45c8-4d17-be19-223be71be365");
    }

    /// <summary>
    /// A shell item parsed from a file system path; null when nothing is there.
    /// </summary>
    public class Item
    {
        private Item(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static Item FromParsingName(string parsingName, object bindContext)
        {
            return File.Exists(parsingName) || Directory.Exists(parsingName) ? new Item(parsingName) : null;
        }
    }
}

namespace ShellBoost.Core.WindowsPropertySystem
{
    public struct PropertyKey : IEquatable<PropertyKey>
    {
        public PropertyKey(Guid formatId, int propertyId)
        {
            FormatId = formatId;
            PropertyId = propertyId;
        }

        public Guid FormatId { get; }
        public int PropertyId { get; }

        public bool Equals(PropertyKey other) => FormatId == other.FormatId && PropertyId == other.PropertyId;
        public override bool Equals(object obj) => obj is PropertyKey other && Equals(other);
        public override int GetHashCode() => FormatId.GetHashCode() ^ PropertyId;
        public static bool operator ==(PropertyKey left, PropertyKey right) => left.Equals(right);
        public static bool operator !=(PropertyKey left, PropertyKey right) => !left.Equals(right);
    }

    /// <summary>
    /// The identity properties the shell asks a folder for; this stand-in numbers them in one set.
    /// </summary>
    public static class PropertyStore
    {
        private static readonly Guid Identity = new Guid("a6e5a2c1-7c3b-4c39-9a1e-5f0d2b7e8c41");

        public static readonly PropertyKey TransferMediumItem = new PropertyKey(Identity, 1);
        public static readonly PropertyKey IdentityName = new PropertyKey(Identity, 2);
        public static readonly PropertyKey PreviewItem = new PropertyKey(Identity, 3);
        public static readonly PropertyKey CurrentItem = new PropertyKey(Identity, 4);
        public static readonly PropertyKey DelegateItem = new PropertyKey(Identity, 5);
        public static readonly PropertyKey DisplayItem = new PropertyKey(Identity, 6);
        public static readonly PropertyKey Moniker = new PropertyKey(Identity, 7);
    }
}

namespace ShellBoost.Core.Res
{
    /// <summary>
    /// An icon taken from a file: a negative index names the icon's resource id.
    /// </summary>
    public class ShellThumbnail
    {
        public ShellThumbnail(string filePath, int index)
        {
            FilePath = filePath;
            Index = index;
        }

        public string FilePath { get; }
        public int Index { get; }
    }
}
