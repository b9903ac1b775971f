/*
 * Wraps a COM object created from a ProgId so .NET code can call its dialog methods and receive
 * its cancel callbacks as an ordinary event. The constructor runs the base class first, then
 * creates the object, finds the connection point for the events interface and advises a sink that
 * holds a back-reference to this connector. The COM object's callbacks pass through the sink into
 * OnCancelEventHandler, which raises OnCancel. Dispose must run to unadvise the sink with the
 * stored cookie before the COM object is released.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace Elvovik.RfsShllDrive 
{
    public class CancelArgs: System.EventArgs
    {
        public string Method { get; set; }
        public string Data { get; set; }

        public CancelArgs() { }
    }


    /// <summary>
    /// The native file dialog connector, created by its ProgId. It bridges the session's folder to
    /// the browser, and its cancel events come back through a FileDialogConnectorSink.
    /// </summary>
    public class FileDialogConnector : FileDialogConnectorLibrary, IDisposable
    {
        private const string ProgId = "Elvovik.FileDlgConnector";

        private IFileDialogConn m_Connector;
        private IConnectionPoint m_ConnectionPoint;
        private int m_Cookie;

        public event EventHandler<CancelArgs> OnCancel;

        public FileDialogConnector()
        {
            // CreateObject looks the ProgId up in the registry and throws if it cannot create the
            // object, so the constructor fails before any advise.
            m_Connector = (IFileDialogConn)Interaction.CreateObject(ProgId);

            // FindConnectionPoint matches by interface id, which comes from the Guid attribute on
            // IFileDialogConnEvents.
            Guid eventsId = typeof(IFileDialogConnEvents).GUID;
            ((IConnectionPointContainer)m_Connector).FindConnectionPoint(ref eventsId, out m_ConnectionPoint);
            // The cookie identifies this one advise, and Dispose hands it back to Unadvise.
            m_ConnectionPoint.Advise(new FileDialogConnectorSink(this), out m_Cookie);
        }

        internal void OnCancelEventHandler(string Method, string Data)
        {
            // With no subscribers the callback is silently dropped.
            OnCancel?.Invoke(this, new CancelArgs { Method = Method, Data = Data });
        }

        public bool AppInitialize(string SessionID, string RootFolder) => m_Connector.AppInitialize(SessionID, RootFolder);

        /// <summary>
        /// FileName is passed by ref, so the COM side can replace the caller's string.
        /// </summary>
        public bool OpenFile(ref string FileName, string ToWndHex) => m_Connector.OpenFile(ref FileName, ToWndHex);

        public bool SaveFile(string FileName) => m_Connector.SaveFile(FileName);

        public bool Refresh(string ToWndHex) => m_Connector.Refresh(ToWndHex);

        public bool IsVUIConnected() => m_Connector.IsVUIConnected();

        public void Dispose()
        {
            // The connection point is nulled after Unadvise, so a second Dispose skips this block.
            if (m_ConnectionPoint != null)
            {
                m_ConnectionPoint.Unadvise(m_Cookie);
                m_ConnectionPoint = null;
            }

            if (m_Connector != null && Marshal.IsComObject(m_Connector))
            {
                Marshal.ReleaseComObject(m_Connector);
            }
            // After Dispose every forwarding method dereferences null and throws.
            m_Connector = null;
        }
    }


    /// <summary>
    /// The COM source calls OnCancel on this sink through IDispatch.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComSourceInterfaces(typeof(IFileDialogConnEvents))]
    internal sealed class FileDialogConnectorSink : IFileDialogConnEvents
    {
        FileDialogConnector m_FileDialogConnector;

        public void OnCancel(string Method, string Data)
        {
            m_FileDialogConnector.OnCancelEventHandler(Method, Data);
        }     
        
        internal FileDialogConnectorSink(FileDialogConnector fileDialogConnector)
        {
            m_FileDialogConnector = fileDialogConnector;
        }
    }       

    #region COM interfaces for the .NET to use
    [Guid("1ADF7B22-01D8-4EB7-8963-7EC80BC08CAC")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFileDialogConn
    {
        bool AppInitialize(string SessionID, string RootFolder);
        bool OpenFile(ref string FileName, string ToWndHex);
        bool SaveFile(string FileName);
        bool Refresh(string ToWndHex);
        bool IsVUIConnected();
    }

    [ComVisible(true), Guid("A1E3727C-06B8-47FD-8544-FDBE970C4259"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFileDialogConnEvents
    {
        /// <summary>
        /// This DispId must match the id the COM source fires, or the callback never arrives.
        /// </summary>
        [DispId(201)]
        void OnCancel(string Method, string Data);
    }

    #endregion
}
