/*
 * Writes trace lines with a millisecond timestamp under the category MetadataProxy; with no args
 * the format is written as is, so its braces need no escaping.
 */
using System;
using System.Diagnostics;

namespace IxmeZo.Mseries.MetadataSrv {
    public static class LogAccess {
        public static void LogMsg(string format, params object[] args) {
            string msg = (args.Length == 0) ? format : string.Format(format, args);
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + msg, "MetadataProxy");
        }
    }
}
