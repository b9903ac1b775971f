/*
 * Console program that either registers or unregisters the native shell DLL, or serves the drive
 * for the current session. Main reads -name or -name=value arguments; -r and -u do their
 * registration work and return. A plain start first launches elevated registration copies when the
 * machine-wide Registered flag is not 1, then takes a per-session mutex so a second instance
 * exits, waits for the session's shell, and runs DriveServer until a console control event sets
 * isClosing. Through isClosing and isClosed, a close, logoff or shutdown waits until Main has
 * stopped the server and released the mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using ShellBoost.Core;

namespace Elvovik.RfsShllDrive
{
    class Program
    {
        /// <summary>
        /// Set only by ConsoleCtrlCheck, on the thread that delivers console events, and polled by
        /// Run; nothing sets it back to false.
        /// </summary>
        static bool isClosing = false;
        /// <summary>
        /// Set once Main has stopped the server and cleaned up; Windows ends the process as soon as
        /// the handler returns from a close, logoff or shutdown event.
        /// </summary>
        static ManualResetEvent isClosed = new ManualResetEvent(false);
        /// <summary>
        /// Set by -dev: the console stays visible, licensing details are printed and short pauses
        /// let the output be read before exit.
        /// </summary>
        public static bool IsDevParam = false;
        /// <summary>
        /// FullRegistration for a normal run, UserRegistration whenever -user is given, and
        /// SystemRegistration for -r or -u without -user; Main hands it to the server and to the
        /// DLL registration calls.
        /// </summary>
        public static RegistrationMode RegMode;
        /// <summary>
        /// Set by -user. The HKLM flag is then neither read nor written, since NeedToRegister
        /// returns false and SetIsRegistered returns at once, and Main unregisters the native DLL
        /// in user mode on exit.
        /// </summary>
        public static bool ForceUserMode = false;

        /// <summary>
        /// Holds the Registered value, 1 after a system-wide -r and 0 after a system-wide -u;
        /// NeedToRegister reads it.
        /// </summary>
        public const string HKLM_registration_key_path    = @"SOFTWARE\Sellalor Software\Elvovik\ShellDrive";
        public const string HKLM_registration_key_name    = @"Registered";
        public const string HKLM_blocked_files_key_name   = @"BlockedFiles";

        /// <summary>
        /// GetTargetDirs reads the TargetDir_x64 and TargetDir_x86 values under this key to find
        /// the folders of the two builds.
        /// </summary>
        public const string HKLM_setup_location_path      = @"SOFTWARE\Sellalor Software\Setups\Elvovik\ShellDrive";
        public const string HKLM_setup_location_key_name  = @"TargetDir";

        /// <summary>
        /// ImRunning appends the session ID, e.g. session 2 gives RfsShllDrive_2, so each session
        /// gets its own server.
        /// </summary>
        public const string SERVER_MUTEX_NAME = @"RfsShllDrive_";
        /// <summary>
        /// Created and owned by ImRunning on the main thread; released by Main's finally block or
        /// by Terminate.
        /// </summary>
        public static Mutex OneInstanceMutex;

        /// <summary>
        /// Releases the instance mutex and kills this process at once, so none of Main's cleanup
        /// runs. ReleaseMutex throws unless the calling thread owns the mutex, so this must be
        /// called on the thread that ran ImRunning.
        /// </summary>
        public static void Terminate()
        {
            OneInstanceMutex.ReleaseMutex();

            var p = Process.GetCurrentProcess();
            p.Kill();
        }

        /// <summary>
        /// To fix process termination of cleanup in console processes
        /// </summary>
        /// <param name="ctrlType"></param>
        /// <returns></returns>
        static bool ConsoleCtrlCheck(NativeMethods.CtrlTypes ctrlType)
        {
            // Returning true marks every event as handled. Ctrl+C and Ctrl+Break only set
            // isClosing, so the process keeps running while Run leaves its loop and Main cleans
            // up; close, logoff and shutdown also block on isClosed until Main has finished.
            switch (ctrlType)
            {
                case NativeMethods.CtrlTypes.CTRL_C_EVENT:
                    isClosing = true;
                    break;
                case NativeMethods.CtrlTypes.CTRL_BREAK_EVENT:
                    isClosing = true;
                    break;
                case NativeMethods.CtrlTypes.CTRL_CLOSE_EVENT:
                    isClosing = true;
                    isClosed.WaitOne();
                    break;
                case NativeMethods.CtrlTypes.CTRL_LOGOFF_EVENT:
                case NativeMethods.CtrlTypes.CTRL_SHUTDOWN_EVENT:
                    isClosing = true;
                    isClosed.WaitOne();
                    break;
            }
            return (true);
        }

        /// <summary>
        /// Wait for the explorer process (or the Windows Shell used on Citrix)
        /// </summary>
        /// <param name="forMsec"></param>
        /// <returns></returns>
        public static bool WaitForExplorer(int forMsec, int additMsec)
        {
            // Polls every 100 ms, for up to forMsec, for an explorer process or one with the
            // second name below in this process's session, pumping messages before each check.
            // additMsec is added only if the first check failed: with 60000 and 1000, a shell
            // already running returns at once, while one found after 5 s returns after about 6 s.
            // Returns false when none appears in time.
            var isExplorerReady = false;
            var isWaitNecessary = false;

            var start = DateTime.Now;

            var sessionId = Process.GetCurrentProcess().SessionId;

            while (!isExplorerReady && (DateTime.Now < start.AddMilliseconds(forMsec)))
            {
                Application.DoEvents();

                var procs = Process.GetProcessesByName("explorer");
                foreach (var item in procs)
                {
                    if (sessionId == item.SessionId)
                    {
                        isExplorerReady = true;
                        break;
                    }
                }

                if (!isExplorerReady)
                {
                    Application.DoEvents();
                    var proc2 = Process.GetProcessesByName("Elvovik.VirtualUI.Server");   // In Citrix with VirtualUI (not tested)
                    foreach (var item in proc2)
                    {
                        if (sessionId == item.SessionId)
                        {
                            isExplorerReady = true;
                            break;
                        }
                    }
                }

                if (!isExplorerReady)
                {
                    isWaitNecessary = true;
                    Thread.Sleep(100);
                }

            }

            if (isExplorerReady && isWaitNecessary)  // to let the shell boost server to do its registration job...
            {
                Thread.Sleep(additMsec);
            }

            return (isExplorerReady);
        }

        /// <summary>
        /// Servers should always register.
        /// But this fails just after Setup!
        /// </summary>
        /// <returns></returns>
        public static bool NeedToRegister()
        {
            // Returns true when the HKLM key is missing or its Registered value is not 1; with
            // -user it returns false without reading the registry.
            if (ForceUserMode)
            {
                return (false);
            }

            string keystr = HKLM_registration_key_path;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keystr);
            if (key == null)
                return true;
            object val = key.GetValue(HKLM_registration_key_name, 0);
            key.Close();
            if (val == null)
                return true;
            // GetValue falls back to 0 for a missing value, so that case returns true too;
            // int.Parse throws if the stored value is not an integer.
            return (int.Parse(val.ToString()) != 1);
        }

        public static void SetIsRegistered(bool value)
        {
            if (ForceUserMode)
            {
                return;
            }

            string keystr = HKLM_registration_key_path;
            // CreateSubKey opens or creates the key under HKLM, which needs write access there;
            // true is stored as 1 and false as 0.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(keystr);
            key.SetValue(HKLM_registration_key_name, Convert.ToInt32(value));
            key.Close();
        }

        /// <summary>
        /// Returns true and fills both folders when the setup key exists, with an empty string for
        /// a missing value; returns false and leaves the ref arguments unchanged when it does not.
        /// </summary>
        public static bool GetTargetDirs(SimpleLogger log, ref string targetDir_x32, ref string targetDir_x64)
        {
            string keystr = HKLM_setup_location_path;

            if (log != null) log.Trace($"GetTargetDirs key_path: {keystr}");

            RegistryKey location_key = Registry.LocalMachine.OpenSubKey(keystr, false);
            if (location_key != null)
            {
                string x64_dir = "";
                string x32_dir = "";

                if (log != null) log.Trace($"GetTargetDirs location_key: {location_key}");

                object x64 = location_key.GetValue("TargetDir_x64", "");
                if (x64 != null)
                {
                    x64_dir = x64.ToString();
                }
                object x32 = location_key.GetValue("TargetDir_x86", "");
                if (x32 != null)
                {
                    x32_dir = x32.ToString();
                }

                targetDir_x32 = x32_dir;
                targetDir_x64 = x64_dir;

                if (log != null) log.Trace($"GetTargetDirs TargetDir_x32: {x32_dir}, TargetDir_x32: {x64_dir}");
                location_key.Close();

                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Starts each build of this executable found in the setup folders with pParams, hidden and
        /// through the shell with the runas verb so Windows asks for elevation, and does not wait
        /// for either to finish. A declined prompt makes Start throw Win32Exception, which
        /// propagates to Main.
        /// </summary>
        public static void LaunchRegisters(string pParams, SimpleLogger log)
        {
            var targetDir_x32 = "";
            var targetDir_x64 = "";

            GetTargetDirs(log, ref targetDir_x32, ref targetDir_x64);

            // Path.Combine with an empty folder gives just the file name, which File.Exists then
            // looks for relative to the current directory.
            targetDir_x32 = Path.Combine(targetDir_x32, Assembly.GetExecutingAssembly().GetName().Name + ".exe");
            targetDir_x64 = Path.Combine(targetDir_x64, Assembly.GetExecutingAssembly().GetName().Name + ".exe");

            if (log != null) log.Trace($"LaunchRegsiters TargetDir_x32: {targetDir_x32}, TargetDir_x64: {targetDir_x64}");

            if ((targetDir_x32 != "") && File.Exists(targetDir_x32))
            {
                Process p32 = new Process();

                var psi = new ProcessStartInfo(targetDir_x32, pParams);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = true;
                psi.Verb = "runas";

                p32.StartInfo = psi;

                if (log != null) log.Trace("LaunchRegsiters Run Register in 32bits");

                p32.Start();
            }

            if ((targetDir_x64 != "") && File.Exists(targetDir_x64))
            {
                Process p64 = new Process();

                var psi = new ProcessStartInfo(targetDir_x64, pParams);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = true;
                psi.Verb = "runas";

                p64.StartInfo = psi;

                if (log != null) log.Trace("LaunchRegsiters Run Register in 64bits");

                p64.Start();
            }
        }

        /// <summary>
        /// Starts the build of the other bitness with pParams: a 64-bit process runs the x86 copy
        /// and a 32-bit one the x64 copy. Unlike LaunchRegisters it asks for no elevation and hides
        /// the window only when pParams lacks dev; any exception gives false, and true only means
        /// none was thrown.
        /// </summary>
        public static bool LaunchAnotherUnRegister(string pParams, SimpleLogger log)
        {
            try
            {
                var targetDir_x32 = "";
                var targetDir_x64 = "";
                GetTargetDirs(log, ref targetDir_x32, ref targetDir_x64);

                targetDir_x32 = Path.Combine(targetDir_x32, Assembly.GetExecutingAssembly().GetName().Name + ".exe");
                targetDir_x64 = Path.Combine(targetDir_x64, Assembly.GetExecutingAssembly().GetName().Name + ".exe");

                if (log != null) log.Trace($"LaunchAnotherUnRegister TargetDir_x32: {targetDir_x32}, TargetDir_x64: {targetDir_x64}");
                if (Environment.Is64BitProcess)
                {
                    if (log != null) log.Trace($"Pre-Launching in 32bits TargetDir_x64: {targetDir_x32}, pParams: {pParams}");

                    if ((targetDir_x32 != "") && File.Exists(targetDir_x32))
                    {
                        Process p32 = new Process();

                        var psi = new ProcessStartInfo(targetDir_x32, pParams);
                        if (!pParams.Contains("dev"))
                        {
                            psi.WindowStyle = ProcessWindowStyle.Hidden;
                        }
                        psi.UseShellExecute = true;

                        p32.StartInfo = psi;

                        if (log != null) log.Trace("Launching in 32bits");

                        p32.Start();
                    }
                }
                else
                {
                    if (log != null) log.Trace($"Pre-Launching in 64bits TargetDir_x64: {targetDir_x64}, pParams: {pParams}");

                    if ((targetDir_x64 != "") && File.Exists(targetDir_x64))
                    {
                        Process p64 = new Process();

                        var psi = new ProcessStartInfo(targetDir_x64, pParams);
                        if (!pParams.Contains("dev"))
                        {
                            psi.WindowStyle = ProcessWindowStyle.Hidden;
                        }
                        psi.UseShellExecute = true;

                        p64.StartInfo = psi;

                        if (log != null) log.Trace("Launching in 64bits");

                        p64.Start();
                    }
                }

            }
            catch (Exception)
            {
                return (false);
            }

            return (true);
        }

        static void Main(string[] args)
        {
            
            var config = new Config();
            SimpleLogger log = null;
            if (config.HasLog)
            {
                log = new SimpleLogger(config.LogPath);
            }

            Dictionary<String, String> pars = new Dictionary<String, String>();
            for (var i = 0; i < args.Length; i++)
            {
                // Each argument loses its first character, whatever it is, and is split at '=':
                // -SessionID=3 gives key SessionID with value 3, and -dev gives key dev with an
                // empty value. Only the first two parts are kept, keys are case-sensitive, a
                // repeated key throws from Dictionary.Add, and an empty argument makes Substring
                // throw.
                var arr = args[i].Substring(1).Split('=');
                if (arr.Length > 1)
                    pars.Add(arr[0], arr[1]);
                else
                    pars.Add(arr[0], String.Empty);
            }

            if (config.HasLog) log.Trace($"Starting with params: {string.Join(",",args)}");

            IsDevParam = pars.Keys.Contains("dev");

            if (!Debugger.IsAttached && !IsDevParam)
            {
                // Hides the console window (0 is SW_HIDE) unless a debugger is attached or -dev
                // was given.
                NativeMethods.ShowWindow(NativeMethods.GetConsoleWindow(), 0);
            }

            // Needed for proper server shutdown.
            NativeMethods.SetConsoleCtrlHandler(new NativeMethods.HandlerRoutine(ConsoleCtrlCheck), true);

            Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Name);
            Console.WriteLine("version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Console.WriteLine("Is64BitProcess: {0}", Environment.Is64BitProcess);
            Console.WriteLine("IsWindowsServer: {0}", NativeMethods.IsWindowsServer());
            Console.WriteLine("Is64BitOperatingSystem: {0}", Environment.Is64BitOperatingSystem);
            Console.WriteLine();

            if (config.HasLog)
            {
                log.Info($"PID: {Process.GetCurrentProcess().Id}");
                log.Info($"SessionID: {Process.GetCurrentProcess().SessionId}");
                log.Info($"UserName: {Process.GetCurrentProcess().StartInfo.EnvironmentVariables["USERNAME"]}");
                log.Info($"Is64BitProcess: {Environment.Is64BitProcess}");
                log.Info($"IsWindowsServer: {NativeMethods.IsWindowsServer()}");
                log.Info($"Is64BitOperatingSystem: {Environment.Is64BitOperatingSystem}");

                var tid = NativeMethods.GetCurrentThreadId();
                var desktopHandle = NativeMethods.GetThreadDesktop(tid);
                log.Info($"Desktop: {GetDesktopName(desktopHandle)}");
            }

            Console.WriteLine();

            String sessionID = "";
            // TryGetValue leaves sessionID null when no -SessionID argument was given, hence the
            // reset to an empty string before it reaches DriveServer.
            pars.TryGetValue("SessionID", out sessionID);
            if (sessionID == null) sessionID = "";

            // Our predefined modes

            ForceUserMode = pars.Keys.Contains("user");

            RegMode = RegistrationMode.FullRegistration;
            if (ForceUserMode)
            {
                RegMode = RegistrationMode.UserRegistration;
            }
            // -r or -R registers and exits without serving, and is checked before -u, so it wins
            // when both are given; only a system-wide registration updates the HKLM flag.
            if (pars.Keys.Contains("r") || pars.Keys.Contains("R"))
            {
                RegMode = ForceUserMode ? RegistrationMode.UserRegistration : RegistrationMode.SystemRegistration;

                Console.WriteLine("RegistrationMode: " + RegMode);

                if (config.HasLog) log.Trace("-r FMustRegister RegMode: " + RegMode);

                ShellFolderServer.RegisterNativeDll(RegMode);

                if (RegMode != RegistrationMode.UserRegistration)
                {
                    SetIsRegistered(true);
                }

                if (config.HasLog) log.Trace($"Registered.");
                Console.WriteLine($"Registered.");
                if (IsDevParam) Thread.Sleep(2000);
                return;
            }
            else if (pars.Keys.Contains("u") || pars.Keys.Contains("U"))
            {
                // Unregistering goes ahead only when NeedToRegister returns false, that is when
                // the flag is 1 or -user was given; the other-bitness build is then started with
                // -u before this one unregisters. Otherwise the process exits with nothing undone.
                bool needToRegister = NeedToRegister();
                if (config.HasLog) log.Trace($"NeedToRegister: {needToRegister}.--- si es falso debo crear el otro proceso.");
                if (!needToRegister)
                {
                    if (config.HasLog) log.Trace($"Need To UnRegister: Create Another Platform Process with params: -u");
                    LaunchAnotherUnRegister("-u", config.HasLog ? log : null);
                }
                else
                {
                    if (config.HasLog) log.Trace($"Not NeedToRegister: Exit.");
                    return;
                }

                RegMode = ForceUserMode ? RegistrationMode.UserRegistration : RegistrationMode.SystemRegistration;

                Console.WriteLine("RegistrationMode: " + RegMode);

                if (config.HasLog) log.Trace("-u FMustUnregister RegMode: " + RegMode);

                ShellFolderServer.UnregisterNativeDll(RegMode);

                if (RegMode != RegistrationMode.UserRegistration)
                {
                    SetIsRegistered(false);
                }

                if (config.HasLog) log.Trace($"Unregistered.");
                Console.WriteLine($"Unregistered.");
                if (IsDevParam) Thread.Sleep(2000);
                return;
            }

            //----- Out of -r or -u

            if (NeedToRegister())
            {
                // Builds e.g. "-dev -r " for the registration copies; this process goes on to
                // serve without waiting for them.
                string pParams = "";
                if (IsDevParam) pParams += "-dev ";
                pParams += "-r ";
                if (config.HasLog) log.Trace("NOT IsRegistered CreateProcess with params: " + pParams);
                try
                {
                    LaunchRegisters(pParams, config.HasLog ? log : null);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // The user cancelled the elevation prompt: the drive is served all the same.
                }
            }

            // Runs after the registration launch, so a second start in the same session still
            // launches registration copies while the flag is unset before exiting here.
            if (ImRunning(config.HasLog ? log : null)) 
            {
                if (config.HasLog) log.Trace($"ImRunning PID: {Process.GetCurrentProcess().Id} SessionID: {Process.GetCurrentProcess().SessionId} - End.");
                Console.WriteLine($"ImRunning PID: {Process.GetCurrentProcess().Id} SessionID: {Process.GetCurrentProcess().SessionId} - End.");
                return;
            }

            if (config.HasLog) log.Trace($"Start to WaitForExplorer: {DateTime.Now}");
            // Waits up to 60 s for the session's shell, plus 1 s if it had to wait; the server
            // starts either way.
            WaitForExplorer(60000, 1000);
            if (config.HasLog) log.Trace($"End to WaitForExplorer: {DateTime.Now}");

            if (config.HasLog) log.Trace("RegistrationMode: " + RegMode);
            Console.WriteLine("RegistrationMode: " + RegMode);

            try
            {
                // The using block disposes the server after Stop has been called on both the
                // normal and the failing path.
                using (var server = new DriveServer(sessionID, config, config.HasLog ? log : null))
                {
                    try
                    {
                        var shellConfig = new ShellFolderConfiguration();
                        shellConfig.NativeDllRegistration = RegMode;

                        server.Licensing += OnLicensing;

                        server.Start(shellConfig);

                        Console.WriteLine();
                        Console.WriteLine("Started.");

                        // Blocks here on the main thread until a console control event sets
                        // isClosing; only then is the server stopped.
                        Run(config.HasLog ? log : null);

                        server.Stop();
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged and the exception is not rethrown, so Main
                        // goes on to its cleanup once Stop returns.
                        if (config.HasLog) log.Error($"Exception: {ex.Message}.");

                        server.Stop();
                    }

                }

            }
            finally
            {
                if (config.HasLog) log.Info($"PID: {Process.GetCurrentProcess().Id} Stopped - End.");
                if (IsDevParam)
                {
                    Console.WriteLine("Stopped");
                    Thread.Sleep(500);
                }

                // Released on the main thread, which took ownership in ImRunning; the early return
                // for a second instance comes before this try, so a process that never owned the
                // mutex does not reach it.
                OneInstanceMutex.ReleaseMutex();

                if (ForceUserMode)
                {
                    ShellBoost.Core.ShellFolderServer.UnregisterNativeDll(RegMode);
                }

            }

            if (config.HasLog) log.Trace($"Closed");
            // Releases ConsoleCtrlCheck if it is blocked on a close, logoff or shutdown event;
            // this is the last step of Main.
            isClosed.Set();
        }

        /// <summary>
        /// Prints the ShellBoost runtime version and licence details only under a debugger or with
        /// -dev, and leaves the event arguments unchanged.
        /// </summary>
        private static void OnLicensing(object sender, LicensingEventArgs e)
        {
            if (Debugger.IsAttached || IsDevParam)
            {
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("ShellBoost Runtime Version " + ShellBoost.Core.Utilities.AssemblyUtilities.GetInformationalVersion(typeof(ShellContext).Assembly));
                Console.WriteLine("LicenseDataIsValid: " + ShellFolderServer.LicenseDataIsValid.ToString());
                Console.WriteLine("LicenseExpirationDate: " + ShellFolderServer.LicenseExpirationDate.ToString());
                Console.WriteLine("LicenseRegisteredCompany: " + ShellFolderServer.LicenseRegisteredCompany);
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Pumps Windows Forms messages on the calling thread every 100 ms until isClosing is set,
        /// so it returns within about 100 ms of Ctrl+C.
        /// </summary>
        static void Run(SimpleLogger log)
        {
            Console.WriteLine(@"Press CTRL+C to stop.");
            if (log != null)
            {
                log.Trace("Program Running...");
            }

            while (!isClosing)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }

            if (log != null)
            {
                log.Trace("Program Closing...");
            }
        }

        /// <summary>
        /// Creates the session mutex asking for ownership, then also tries it with a zero timeout.
        /// When another process already holds it, the wait fails at once and true reports that this
        /// session already has a server; otherwise the mutex stays owned for the life of the
        /// process.
        /// </summary>
        static bool ImRunning(SimpleLogger log)
        {
            var sessionId = Process.GetCurrentProcess().SessionId;

            string instance_mtx_name = SERVER_MUTEX_NAME + sessionId;
            OneInstanceMutex = new Mutex(true,instance_mtx_name);
            if (OneInstanceMutex.WaitOne(TimeSpan.Zero, true))
            {
                if (log != null) log.Info("Mutex ok. Running...");
            }
            else
            {
                if (log != null) log.Info("Mutex ALREADY_EXISTS");
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Calls GetUserObjectInformation twice, with 2 as UOI_NAME: first without a buffer to
        /// learn the size in bytes, then into a buffer of that size. Returns null for a zero handle
        /// or when the second call fails.
        /// </summary>
        public static string GetDesktopName(IntPtr desktopHandle)
        {
            if (desktopHandle == IntPtr.Zero)
                return null;

            int length = 0;
            NativeMethods.GetUserObjectInformation(desktopHandle, 2, IntPtr.Zero, 0, ref length);
            IntPtr ptrName = Marshal.AllocHGlobal(length);
            var success = NativeMethods.GetUserObjectInformation(desktopHandle, 2, ptrName, length, ref length);
            var name = Marshal.PtrToStringAnsi(ptrName);
            Marshal.FreeHGlobal(ptrName);

            return (success ? name : null);
        }

    }

}
