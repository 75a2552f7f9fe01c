using System;
using System.IO;

namespace ProximityLockApi {
    /// <summary>
    /// Appends lines to one plain log file, ProximityLockApi.log in the temp folder.
    /// </summary>
    public class Logger
    {
        public static readonly Logger Instance = new Logger();

        private readonly String LogPath = Path.Combine(Path.GetTempPath(), "ProximityLockApi.log");
        private readonly Object LogLock = new Object();

        public void Log(String line)
        {
            lock (LogLock)
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
    }
}
