using System;
using System.Runtime.InteropServices;

namespace Elvovik.RfsShllDrive
{
    #region COM interfaces for the .NET to use
    /// <summary>
    /// A late-bound dispatch interface to the native file dialog connector. The Guid must match the
    /// COM registration, or casts to it fail.
    /// </summary>
    [Guid("1ADF7B22-01D8-4EB7-8963-7EC80BC08CAC")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFileDialogConn
    {
        bool AppInitialize(string SessionID, string RootFolder);
        /// <summary>
        /// FileName is passed by ref, so the callee may replace it.
        /// </summary>
        bool OpenFile(ref string FileName, string ToWndHex);
        bool SaveFile(string FileName);
        bool Refresh(string ToWndHex);
        bool IsVUIConnected();
    }

    /// <summary>
    /// The event sink interface, dispatched by DispId, so 201 must stay as it is for OnCancel to be
    /// called.
    /// </summary>
    [ComVisible(true), Guid("A1E3727C-06B8-47FD-8544-FDBE970C4259"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFileDialogConnEvents
    {
        [DispId(201)]
        void OnCancel(string Method, string Data);
    }

    #endregion
}
