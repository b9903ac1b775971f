using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Elvovik.RfsShllDrive 
{
    public class CancelArgs: System.EventArgs
    {
        public string Method { get; set; }
        public string Data { get; set; }

        public CancelArgs() { }
    }


    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComSourceInterfaces(typeof(IFileDialogConnEvents))]
    internal sealed class FileDialogConnectorSink : IFileDialogConnEvents
    {
        FileDialogConnector m_FileDialogConnector;

        /// <summary>
        /// Raised by the native connector when a dialog is cancelled; the method name and data are
        /// passed on unchanged.
        /// </summary>
        public void OnCancel(string Method, string Data)
        {
            m_FileDialogConnector.OnCancelEventHandler(Method, Data);
        }     
        
        /// <summary>
        /// The sink keeps a reference to its connector for as long as it is subscribed.
        /// </summary>
        internal FileDialogConnectorSink(FileDialogConnector fileDialogConnector)
        {
            m_FileDialogConnector = fileDialogConnector;
        }
    }       
}
