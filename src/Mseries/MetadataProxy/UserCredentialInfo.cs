/*
 * Holds a client's machine, user, password, domain, encryption flag and client id. The constructor
 * sets them all at once, and private setters keep code outside the class from changing them
 * afterwards.
 */
using System;

namespace IxmeZo.Mseries.MetadataSrv {
    public class UserCredentialInfo {
        public UserCredentialInfo(string machine, string user, string password, string domain, bool encrypted, string clientId) {
            Machine = machine;
            User = user;
            Password = password;
            Domain = domain;
            Encrypted = encrypted;
            ClientId = clientId;
        }

        public string Machine { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        public string Domain { get; private set; }
        public bool Encrypted { get; private set; }
        public string ClientId { get; private set; }
    }
}
