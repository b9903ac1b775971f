using System;
using System.Runtime.InteropServices;
using System.Text;


namespace Elvovik.RfsShllDrive
{
    public class FileDialogConnectorLibrary
    {
        
        /// <summary>
        /// This function invokes LoadLibrary on behalf of the child class 
        /// </summary>
        /// <param name="dllToLoad">the name of the dynamic link library</param>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// This function invokes GetProcAddress on behalf of the child class
        /// </summary>
        /// <param name="hModule">the handle to the library</param>
        /// <param name="procedureName">the name of the method</param>
        [DllImport("kernel32.dll")]
        protected static extern IntPtr GetProcAddress(IntPtr hModule, String procedureName);


        /// <summary>
        /// This funtion invokes FreeLibrary on behalf of the child class
        /// </summary>
        /// <param name="hModule">the module to free</param>
        [DllImport("kernel32.dll")]
        protected static extern bool FreeLibrary(IntPtr hModule);


        /// <summary>
        /// Declared for reading INI values but not used by the shown code.
        /// </summary>
        [DllImport("kernel32")]
        private static extern Int32 GetPrivateProfileString(String Section, String Key, String Default, StringBuilder RetVal, Int32 Size, String FilePath);

        /// <summary>
        /// Shared by every instance and kept until the process ends; zero means the library is not
        /// loaded yet, so a failed load leaves it at zero and the next constructor tries again.
        /// </summary>
        protected static IntPtr LibHandle = IntPtr.Zero;
       
        /// <summary>
        /// Loads the connector library
        /// </summary>
        public FileDialogConnectorLibrary()
        {
            //Loads the connector library only once
            if(LibHandle == IntPtr.Zero)
            {
                // A null directory skips the load and leaves the handle at zero.
                string dllDir = GetDLLDir();
                if (dllDir != null)
                    LibHandle = LoadLibrary(dllDir + @"\Elvovik.FileDlgConnector.dll");
            }
        }

        private static string GetDLLDir()
        {            
            // This assembly's folder, so the library is never looked up from the working directory.
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }           

    }
}
