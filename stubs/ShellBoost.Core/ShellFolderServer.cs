// Stand-in for the ShellBoost framework (no registry serves it): the server, its registration and its
// licence data. Registration writes a key naming the program; the licence data is never valid.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ShellBoost.Core
{
    public enum RegistrationMode
    {
        FullRegistration,
        UserRegistration,
        SystemRegistration,
    }

    public class ShellFolderConfiguration
    {
        public RegistrationMode NativeDllRegistration { get; set; }
    }

    public class LicensingEventArgs : EventArgs
    {
    }

    public class ShellContext
    {
    }

    public abstract class ShellFolderServer : IDisposable
    {
        private const string RegistrationKeyPath = @"Software\ShellBoost\Servers\";
        private static ShellFolderServer Serving;
        private static Thread InputReader;
        private readonly Explorer Explorer;

        protected ShellFolderServer()
        {
            Explorer = new Explorer(this);
        }

        public static bool LicenseDataIsValid => false;
        public static DateTime? LicenseExpirationDate => null;
        public static string LicenseRegisteredCompany => null;

        public event EventHandler<LicensingEventArgs> Licensing;

        internal ShellFolder RootFolder { get; private set; }

        public static void RegisterNativeDll(RegistrationMode mode)
        {
            using (var key = RegistrationRoot(mode).CreateSubKey(RegistrationKeyPath + ProgramName))
            {
                key.SetValue("Path", AppDomain.CurrentDomain.BaseDirectory);
            }
        }

        public static void UnregisterNativeDll(RegistrationMode mode)
        {
            RegistrationRoot(mode).DeleteSubKey(RegistrationKeyPath + ProgramName, false);
        }

        private static string ProgramName => Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

        private static RegistryKey RegistrationRoot(RegistrationMode mode)
        {
            return mode == RegistrationMode.UserRegistration ? Registry.CurrentUser : Registry.LocalMachine;
        }

        /// <summary>
        /// Registers per the configuration, builds the root and serves Explorer's gestures, read from
        /// standard input.
        /// </summary>
        public void Start(ShellFolderConfiguration configuration)
        {
            RegisterNativeDll(configuration.NativeDllRegistration);
            RootFolder = GetFolderAsRoot(new ShellItemIdList());
            RootFolder.FolderServer = this;
            Licensing?.Invoke(this, new LicensingEventArgs());
            Serving = this;
            if (InputReader == null)
            {
                InputReader = new Thread(ReadGestures) { IsBackground = true };
                InputReader.Start();
            }
        }

        public void Stop()
        {
            // Stop here only clears the root: the registry key stays, and the gesture thread keeps
            // reading and running gestures on this server through Serving. ShellBoost's Stop ends
            // the server's work for Explorer.
            RootFolder = null;
        }

        /// <summary>
        /// Runs one Explorer gesture (see README.md) and returns what it printed.
        /// </summary>
        public string RunGesture(string line)
        {
            return Explorer.Run(line);
        }

        private static void ReadGestures()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.Write(Serving?.RunGesture(line));
            }
        }

        protected internal abstract ShellFolder GetFolderAsRoot(ShellItemIdList idl);

        protected internal virtual void OnFolderInit(object sender, FolderInitEventArgs e)
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            Stop();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
