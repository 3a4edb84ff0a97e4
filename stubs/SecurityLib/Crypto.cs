// Stand-in for SecurityLib.Crypto, the outside library that decrypts the credentials kept in the
// registry. This one reads them as base64 text protected for this machine by ProtectedData.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SecurityLib {
    public static class Crypto {
        public static string DecryptData(string data) {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
