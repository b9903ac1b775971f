/*
 * Hosts the virtual folder tree. The constructor picks and prepares the backing root directory,
 * initializes the file dialog connector, ensures icons.dll exists, and starts the file actions
 * thread and the change notifier. The root DriveRootFolder is created on the first GetFolderAsRoot
 * call and then reused. Folders reach this server for configuration, logging, special-folder tests
 * and dialog state. OnFolderInit refuses to open a special folder and, unless a recent event or
 * the navigation tree rules it out, sends an OpenFromBrowser request for its parent directory to
 * the last dialog window.
 */
using ShellBoost.Core;
using ShellBoost.Core.Utilities;
using ShellBoost.Core.WindowsShell;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elvovik.RfsShllDrive
{
    public class DriveServer : ShellFolderServer
    {
        /// <summary>
        /// Assigned only when Cfg.HasLog is set, so the log calls check that flag first.
        /// </summary>
        public SimpleLogger Log;
        public DriveRootFolder Root;
        public Config Cfg;
        public string SessionID { get; }


        /// <summary>
        /// Icon ID written into icons.dll; negated, it selects the special-folder thumbnail.
        /// </summary>
        public const int AttributeIconIndex = 100;

        public DirectoryInfo RootDir { get; }

        public FileDialogConnector FileDlgConnector { get; }

        public string IconsDllPath { get; }

        public bool IsFileDialogOpened { get; set; }
        public IntPtr LastDlgHwnd { get; set; }
        public int LastDlgPid { get; set; }

        public IntPtr MyDlgHwnd { get; set; }

        private FileActionsMgrThread FileActionsMgr;
        public ChangeNotifierManager ChangeNotifierManager { get; }

        // for special ctrlC, ctrlV case
        // to ignore copy/move
        public bool Flag_Copying { get; set; }
        public bool Flag_Moving { get; set; }

        public DriveServer(string sessionID, Config config, SimpleLogger logger)
        {
            Cfg = config;
            if (Cfg.HasLog) Log = logger;
            if (Cfg.HasLog) Log.Trace("Constructor ThinDlgShellFolderServer");
            SessionID = sessionID;
            if (Cfg.HasLog)Log.Info($"SessionID: {sessionID}");
            // Example: session "3" gives the suffix "_3", and an empty session id gives no suffix.
            var sessionSuffix = string.Empty;
            if (SessionID != string.Empty)
                sessionSuffix = "_" + SessionID;

            // A custom root is used only if that directory already exists. Otherwise the root is
            // LocalApplicationData\<namespace>\<RootDriveFolderName><suffix>.
            if (Cfg.HasCustomRootFolder && Directory.Exists(Cfg.CustomRootFolder))
                RootDir = new DirectoryInfo(Cfg.CustomRootFolder);
            else 
                RootDir = new DirectoryInfo(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), this.GetType().Namespace), Constants.RootDriveFolderName + sessionSuffix));

            if (RootDir.Exists)
            {
                // Outside drive mode, an existing root is deleted with its contents and recreated
                // empty. A failure is logged, and construction goes on with the directory as it
                // is.
                if (!Cfg.MustWorkAsDrive)
                {
                    try
                    {
                        RootDir.Delete(true);
                        RootDir.Create();
                        RootDir.Refresh();
                    }
                    catch (Exception e)
                    {
                        if (Cfg.HasLog)
                            Log.Error($"Deleting Drive Error: {e.Message}");
                    }
                }
            }
            else
            {
                RootDir.Create();
                RootDir.Refresh();
            }

            FileDlgConnector = new FileDialogConnector();
            FileDlgConnector.OnCancel += new System.EventHandler<CancelArgs>(FileDialogConnector_OnCancel);

            if (Cfg.HasLog)Log.Info($"Drive Folder: {RootDir.FullName}");
            FileDlgConnector.AppInitialize(SessionID, RootDir.FullName);
            if (Cfg.HasLog)Log.Trace($"Elvovik.FileDlgConnector.dll Initialized");


            // Path.GetFullPath resolves icons.dll against the current working directory. The file
            // is written from the embedded icon resource only when missing, so an existing file is
            // reused.
            IconsDllPath = Path.GetFullPath("icons.dll");

            if (!System.IO.File.Exists(IconsDllPath))
            {
                string resourceName = typeof(Program)
                    .Namespace + ".Resources." + Constants.SpecialFolderIconName;

                IconUtilities.SaveAsDll(
                    Assembly.GetExecutingAssembly(),
                    resourceName,
                    IconsDllPath,
                    AttributeIconIndex);
            }

            FileActionsMgr = new FileActionsMgrThread(Log);
            FileActionsMgr.Start();

            ChangeNotifierManager = new ChangeNotifierManager(this);
        }

        /// <summary>
        /// Creates the root folder once and returns that same instance on later calls, whatever ID
        /// list they pass.
        /// </summary>
        protected override ShellFolder GetFolderAsRoot(ShellItemIdList idl)
        {
            if (Root == null)
            {
                Root = new DriveRootFolder(this, idl);
            }

            return Root;
        }

        protected override void Dispose(bool disposing)
        {
            if (Cfg.HasLog)
                Log.Trace($"Dispose: {disposing}");
            // The thread is stopped whether or not disposing is true; the notifier and connector
            // are disposed only when it is.
            FileActionsMgr.Stop();
            base.Dispose(disposing);
            if (disposing)
            {
                ChangeNotifierManager?.Dispose();
                FileDlgConnector?.Dispose();
            }
        }

        protected override void OnFolderInit(object sender, FolderInitEventArgs e)
        {
            try
            {
                
                if ((e.Folder.DisplayName == GetSpecialFolderName()))
                {
                    // When the window under the cursor is of class SysTreeView32, the navigation
                    // tree, no browser request is made, but the folder is still refused below.
                    if( NativeMethods.GetWindowClassFromCursorCurrentPos() != "SysTreeView32")
                    {
                        if (Cfg.HasLog) Log.Trace($"OnFolderInit: DisplayName: {e.Folder.DisplayName}, FileSystemPath: {e.Folder.FileSystemPath}, CurrentThread: {Thread.CurrentThread.ManagedThreadId}, WndClass: {NativeMethods.GetWindowClassFromCursorCurrentPos()}");

                        // A recorded create, mkdir or extended event (the extended one comes from
                        // a right-click in ShowDefaultContextMenu) suppresses the request.
                        if (!ChangeNotifierManager.HasEvent(new SHCNE[] { SHCNE.SHCNE_CREATE, SHCNE.SHCNE_MKDIR, SHCNE.SHCNE_EXTENDED_EVENT }, DateTime.Now, null))
                        {
                            string pathToOpen = e.Folder.FileSystemPath;
                            // Example: C:\R\docs\<special> becomes C:\R\docs. Every occurrence of
                            // the separator followed by the special name is removed.
                            pathToOpen = pathToOpen.Replace($"{Path.DirectorySeparatorChar}{GetSpecialFolderName()}", "");
                            OpenFromBrowser(pathToOpen, LastDlgHwnd.ToHex());
                        }
                    }

                    // Clearing the folder and returning E_ACCESSDENIED keeps the shell from
                    // opening it.
                    e.Folder = null;
                    e.HResult = unchecked((int)0x80070005); //E_ACCESSDENIED
                    
                    return;
                }
            }
            catch (Exception)
            {
            }

            // An exception in the block above is swallowed, and the folder then goes through
            // normal initialization.
            base.OnFolderInit(sender, e);
        }

        public string GetSpecialFolderName()
        {
            if (Cfg.HasCustomSpecialFolderName)
                return Cfg.CustomSpecialFolderName;
            else
                return Constants.SpecialFolderName;
        }

        /// <summary>
        /// A path is special only if it is an existing directory whose last name equals the special
        /// name exactly (ordinal, case-sensitive), at any depth.
        /// </summary>
        public bool IsSpecialFolder(string folderPath)
        {
            var dirInfo = new DirectoryInfo(folderPath);

            return dirInfo.Exists && string.Equals(dirInfo.Name, GetSpecialFolderName());
        }
        /// <summary>
        /// Creates &lt;parentPath&gt;\&lt;special name&gt; if it is missing; calling it again
        /// changes nothing.
        /// </summary>
        public void CreateSpecialFolder(string parentPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(parentPath, GetSpecialFolderName()));
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
                dirInfo.Refresh();
            }
        }

        /// <summary>
        /// Does nothing until GetFolderAsRoot has created the root.
        /// </summary>
        public void Refresh()
        {
            if (Root != null)
            {
                Root.NotifyUpdate();
            }
        }

        public bool OpenFromBrowser(string destinationFolder, string toWindow )
        {
            if (Cfg.HasLog)
                Log.Trace($"DriveServer.OpenFromBrowser destinationFolder: {destinationFolder}");
            return FileActionsMgr.OpenFromBrowser(destinationFolder, FileDlgConnector, toWindow);
        }

        public bool SaveToBrowser(string fileName, string toWindow)
        {
            if (Cfg.HasLog)
                Log.Trace($"DriveServer.SaveToBrowser fileName: {fileName}");
            return FileActionsMgr.SaveToBrowser(fileName, FileDlgConnector, toWindow);
        }

        /// <summary>
        /// Returns true at once. A background task waits 1 s if the file already exists, then polls
        /// every 500 ms for up to 30 s. It calls SaveToBrowser whether or not the file appeared.
        /// </summary>
        public bool SaveToBrowserWhenExists(string fileName, string toWindow)
        {
            if (Cfg.HasLog)
                Log.Trace($"DriveServer.SaveToBrowserWhenExists fileName: {fileName}");
            // wait and try
            Task.Factory.StartNew(() =>
            {
                if (Cfg.HasLog)
                    Log.Trace($"DriveServer.SaveToBrowserWhenExists StartNew Task fileName: {fileName}");

                if (File.Exists(fileName))
                    Thread.Sleep(1000); // wait as this is deleted by the copy or move

                DateTime timeStart = DateTime.Now;
            
                while (!File.Exists(fileName) && ((DateTime.Now - timeStart).TotalMilliseconds < 30000))
                    Thread.Sleep(500);

                SaveToBrowser(fileName, toWindow);
            });
            return true;
        }

        public bool IsVUIConnected()
        {
            return FileDlgConnector.IsVUIConnected();
        }

        /// <summary>
        /// The desktop name and target window are read on the calling thread before the task
        /// starts, so the task uses the dialog handle current at call time. The desktop name is
        /// only logged.
        /// </summary>
        public void SendRefresh(string filename)
        {
            if (Cfg.HasLog)
                Log.Trace($"DriveServer.SendRefresh");

            var FromDesktopName = Program.GetDesktopName(NativeMethods.GetThreadDesktop(NativeMethods.GetCurrentThreadId()));
            var ToWindow = LastDlgHwnd.ToHex();
            
            Task.Factory.StartNew(() =>
            {
                if (Cfg.HasLog)
                    Log.Info($"SendRefresh - ToWindow: {ToWindow} (FromDesktopName: {FromDesktopName}) - filename: {filename}");

                FileDlgConnector.Refresh(ToWindow);
            });
        }

        /// <summary>
        /// Only OpenFile cancellations are passed to FileActionsMgr, together with the event's
        /// data; other methods are just logged.
        /// </summary>
        private void FileDialogConnector_OnCancel(object sender, CancelArgs e)
        {
            if (Cfg.HasLog)
                Log.Info($"FileDialogConnector_OnCancel: Method: {e.Method}, Data: {e.Data}");

            if (FileActionsMgr == null)
                return;

            if (e.Method == "OpenFile")
            {
                FileActionsMgr.Cancel(e.Data);
            }
        }
    }
}
