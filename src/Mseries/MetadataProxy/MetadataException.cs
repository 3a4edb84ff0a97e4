/*
 * Carries an error description and its HRESULT through the proxy, either built directly or wrapped
 * around another exception whose HResult it keeps. It logs itself through LogAccess and can be
 * rethrown as a COMException with the same code. The serialization constructor rebuilds it on the
 * far side.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace IxmeZo.Mseries.MetadataSrv {
    // An error with its HRESULT, which crosses remoting with it.
    [Serializable]
    public class MetadataException : Exception {
        public MetadataException(string description, int hresult) : base(description) {
            HResult = hresult;
        }

        public MetadataException(Exception ex) : base(ex.Message, ex) {
            HResult = ex.HResult;
        }

        protected MetadataException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        public int InnerError {
            get { return HResult; }
        }

        public void LogError() {
            LogAccess.LogMsg("Error 0x{0:X8}: {1}", InnerError, Message);
        }

        public void LogEntryPoint(string format, params object[] args) {
            // The two-space prefix sets the entry point under the LogError line.
            LogAccess.LogMsg("  in " + format, args);
        }

        public void ThrowComError() {
            throw new COMException(Message, InnerError);
        }
    }
}
