using System;
using System.IO;

namespace Elvovik.RfsShllDrive
{
    /// <summary>
    /// Appends "time level message" lines to one file. Writes are serialised, so every thread and
    /// every logger of the process can share the file.
    /// </summary>
    public class SimpleLogger
    {
        private static readonly object WriteLock = new object();
        private readonly string FilePath;

        public SimpleLogger(string filePath)
        {
            FilePath = filePath;
        }

        public void Trace(string message) => Write("TRACE", message);

        public void Info(string message) => Write("INFO", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            lock (WriteLock)
            {
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
    }
}
