/*
 * Gathers the Win32 imports the program calls and wraps a few of them. The ctrl-handler wrapper
 * keeps the routine it is given in a static field before registering it with kernel32. Key-state
 * helpers test single bits of GetKeyState. The cursor helper chains GetCursorPos, WindowFromPoint
 * and GetClassName. IsWindowsServer reads the product type from GetVersionEx.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Elvovik.RfsShllDrive
{
    /// <summary>
    /// The Win32 declarations the program calls, with a few helpers over them.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// These are the codes Windows passes to a console control handler, so the numbers must
        /// stay as they are. Win32 leaves 3 and 4 unused.
        /// </summary>
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        public enum VirtualKeyStates : int
        {
            VK_RBUTTON = 0x02
        }

        /// <summary>
        /// Returning true marks the event handled, and Windows then calls no further handler for
        /// it.
        /// </summary>
        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Layout and sizes must match the native Unicode structure, because GetVersionEx checks
        /// dwOSVersionInfoSize against it. The 128-character inline string is part of that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        private const byte VER_NT_WORKSTATION = 1;

        /// <summary>
        /// Native code keeps calling the routine after SetConsoleCtrlHandler returns, so the delegate
        /// is kept here, out of the garbage collector's reach.
        /// </summary>
        private static HandlerRoutine ConsoleCtrlHandler;

        [DllImport("kernel32.dll", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool SetConsoleCtrlHandlerNative(HandlerRoutine Handler, bool Add);

        /// <summary>
        /// Returns kernel32's result, which is false when the registration was refused. The field
        /// is set even then.
        /// </summary>
        public static bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add)
        {
            ConsoleCtrlHandler = Handler;
            return SetConsoleCtrlHandlerNative(Handler, Add);
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern IntPtr GetThreadDesktop(uint dwThreadId);

        [DllImport("user32.dll")]
        public static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, IntPtr pvInfo, int nLength, ref int lpnLengthNeeded);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Win32 returns the length needed, counting the terminator, when cchBuffer is too small,
        /// and 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, int cchBuffer);

        [DllImport("user32.dll")]
        private static extern short GetKeyState(VirtualKeyStates nVirtKey);

        /// <summary>
        /// Reads the key's physical state at the moment of the call. GetKeyState instead reflects
        /// the state seen by this thread's message queue.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(VirtualKeyStates vKey);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT Point);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        public static bool IsKeyDown(VirtualKeyStates key)
        {
            // The high bit of the returned short means held down. For example, 0xFF81 (-127) has
            // 0x8000 set, so the key is down.
            return (GetKeyState(key) & 0x8000) != 0;
        }

        public static bool IsKeyToggled(VirtualKeyStates key)
        {
            // The low bit is the toggle state. For 0xFF81 it is also set, so the same key counts
            // as down and toggled.
            return (GetKeyState(key) & 0x1) != 0;
        }

        /// <summary>
        /// The class of the window under the cursor, or an empty string when there is none.
        /// </summary>
        public static string GetWindowClassFromCursorCurrentPos()
        {
            // 256 characters is the Win32 limit for a window class name.
            var className = new StringBuilder(256);
            // If GetCursorPos fails, the builder stays empty and the method returns "".
            if (GetCursorPos(out POINT point))
            {
                // GetClassName's result is not checked, so a failed call, such as with no window
                // at that point, also leaves the builder empty.
                GetClassName(WindowFromPoint(point), className, className.Capacity);
            }

            return className.ToString();
        }

        public static bool IsWindowsServer()
        {
            // The size field must be set before the call. Passing the EX size asks Windows to fill
            // wProductType as well.
            var info = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX)) };
            // Any product type other than workstation counts, so both the server and the
            // domain-controller types give true. A failed call gives false.
            return GetVersionEx(ref info) && info.wProductType != VER_NT_WORKSTATION;
        }
    }
}
