// Stand-in for IxmeZo.Mseries.Security.UserCredentials2, the outside library that logs on as a
// delegate user to reach a volume's files. Windows log-on can't be had here: Impersonate makes
// the user this thread's principal until the answer is disposed.
using System;
using System.Security.Principal;
using System.Threading;

namespace IxmeZo.Mseries.Security {
    public class UserCredentials2 {
        private string _user;

        public UserCredentials2(string user, string password, string domain, bool encrypted) {
            _user = string.IsNullOrEmpty(domain) ? user : domain + @"\" + user;
        }

        public IDisposable Impersonate() {
            return new Impersonation(new GenericPrincipal(new GenericIdentity(_user), new string[0]));
        }

        private class Impersonation : IDisposable {
            private IPrincipal _previous = Thread.CurrentPrincipal;

            public Impersonation(IPrincipal principal) {
                Thread.CurrentPrincipal = principal;
            }

            public void Dispose() {
                Thread.CurrentPrincipal = _previous;
            }
        }
    }
}
