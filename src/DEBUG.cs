using System;
using System.Diagnostics;

namespace ProximityLockApi {
    /// <summary>
    /// Debug output through System.Diagnostics.Trace; the level tags the source of each line.
    /// </summary>
    public class DEBUG
    {
        public static void DEBUG_OUT(int level, String text)
        {
            Trace.Write("(" + level + ") " + text);
        }

        public static void LogException(String header, Exception exc)
        {
            DEBUG_OUT(102, MAIN.DbgHdr + header + " " + exc + "\n");
            Logger.Instance.Log("[" + DateTime.Now.ToString("hh:mm:ss.fff tt") + "] " + header + " " + exc);
        }
    }
}
