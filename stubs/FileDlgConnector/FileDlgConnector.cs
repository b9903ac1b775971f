// Stand-in for the native file-dialog connector (ProgId "Elvovik.FileDlgConnector") and the user's
// browser behind it. The browser's side of a session is the folder beside the drive folder named
// like it plus ".Browser": the user picks uploads in its Upload folder, and downloads land in its
// Download folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using Elvovik.RfsShllDrive;

namespace Elvovik.FileDlgConnector
{
    [ProgId("Elvovik.FileDlgConnector")]
    public class FileDlgConnector : IFileDialogConn, IConnectionPointContainer, IConnectionPoint
    {
        private readonly Dictionary<int, IFileDialogConnEvents> Sinks = new Dictionary<int, IFileDialogConnEvents>();
        private string UploadFolder;
        private string DownloadFolder;
        private int NextCookie = 1;

        public bool AppInitialize(string SessionID, string RootFolder)
        {
            UploadFolder = Directory.CreateDirectory(Path.Combine(RootFolder + ".Browser", "Upload")).FullName;
            DownloadFolder = Directory.CreateDirectory(Path.Combine(RootFolder + ".Browser", "Download")).FullName;
            return true;
        }

        public bool IsVUIConnected() => UploadFolder != null;

        /// <summary>
        /// FileName is "folder\*": the user uploads every file of the Upload folder into folder, or
        /// cancels (false) when there is none.
        /// </summary>
        public bool OpenFile(ref string FileName, string ToWndHex)
        {
            var folder = Path.GetDirectoryName(FileName);
            var files = Directory.GetFiles(UploadFolder);
            foreach (var file in files)
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }

            if (files.Length == 0)
            {
                IFileDialogConnEvents[] sinks;
                lock (Sinks)
                {
                    sinks = Sinks.Values.ToArray();
                }

                Task.Run(() => Array.ForEach(sinks, sink => sink.OnCancel("OpenFile", folder)));
            }

            return files.Length > 0;
        }

        public bool SaveFile(string FileName)
        {
            File.Copy(FileName, Path.Combine(DownloadFolder, Path.GetFileName(FileName)), true);
            return true;
        }

        public bool Refresh(string ToWndHex)
        {
            Console.WriteLine("refresh " + ToWndHex);
            return true;
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            ppCP = riid == typeof(IFileDialogConnEvents).GUID ? this : null;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            lock (Sinks)
            {
                pdwCookie = NextCookie++;
                Sinks.Add(pdwCookie, (IFileDialogConnEvents)pUnkSink);
            }
        }

        public void Unadvise(int dwCookie)
        {
            lock (Sinks)
            {
                Sinks.Remove(dwCookie);
            }
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();

        public void GetConnectionInterface(out Guid pIID) => throw new NotImplementedException();

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => throw new NotImplementedException();

        public void EnumConnections(out IEnumConnections ppEnum) => throw new NotImplementedException();
    }
}
