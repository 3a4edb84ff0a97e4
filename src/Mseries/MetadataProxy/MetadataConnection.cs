/*
 * Keeps one client-side link to a metadata server over .NET Remoting and forwards requests to it,
 * rewriting UNC paths to server-local form. Connect registers a process-wide TCP client channel
 * and starts a monitor thread. The monitor probes the server within a 45-second limit, polls
 * IsOnline and IsPrimary every half second while connected, and waits 15 seconds before
 * reconnecting after a loss or a failed attempt. Whenever the server is primary, the monitor loads
 * missing volume snapshots into a static DBCacheAccess and applies changes fetched asynchronously
 * under WaitForDelegate's time limit. Registered client credentials and recent notices are kept so
 * they can be replayed to a server that becomes primary. Methods taking an out Exception report
 * failures through it instead of throwing.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Collections.Generic;

using IxmeZo.Mseries.Security;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.Remoting.Channels.Tcp;
using SecurityLib;

namespace IxmeZo.Mseries.MetadataSrv {
    /// <summary>
    /// One instance serves one server name. The static members are shared by every instance in the
    /// process, so the channel, the credential map and the cache access are common to all
    /// connections.
    /// </summary>
    public class MetadataConnection {
        /// <summary>
        /// Number of MetadataProxy.NormalTimeout intervals that the monitor's GetServerChanges call
        /// may wait in WaitForDelegate before it is abandoned.
        /// </summary>
        public const int WaitLimit = 6;
        public const int MaxRetries = 1;
        
        /// <summary>
        /// Guards the check-then-register of the named TCP channel, so that two instances calling
        /// Connect at the same time register it only once.
        /// </summary>
        private static object _connectLock = new object();
        /// <summary>
        /// Client credentials keyed by client id, shared by all connections and locked on the
        /// dictionary itself. RegisterClient adds entries, RevokeClient removes them, and
        /// ResendRegisteredClients replays them to a server that has become primary.
        /// </summary>
        private static Dictionary<String, UserCredentialInfo> _userMap = new Dictionary<String, UserCredentialInfo>();
        /// <summary>
        /// Clip cache shared by every connection. Volumes are attached with index 0 after a
        /// snapshot is copied and detached in Disconnect.
        /// </summary>
        private static DBCacheAccess _dbCacheAccess = new DBCacheAccess(true);
        /// <summary>
        /// Connect and Disconnect look the channel up by this name, so a single channel exists for
        /// all instances in the process.
        /// </summary>
        private const string TCPChanName = "MetadataServiceClient";
        /// <summary>
        /// Fixed scratch path where a MemoryStream or byte[] snapshot is written before it is
        /// attached. Each volume's snapshot deletes and rewrites this same file.
        /// </summary>
        private const string k_tempSnapshotDBPath = @"c:\profile\snapshot.db";

        /// <summary>
        /// Port used in the tcp URL built by RunAsyncConnection.
        /// </summary>
        private int _servicePort = 50000;
        private object _connectionLock = new object();
        /// <summary>
        /// Result of the last probe: -1 unreachable or offline, 0 online backup, 1 online primary.
        /// RunAsyncConnection writes it on its worker thread, and ConnectToServer reads it after
        /// that thread has ended.
        /// </summary>
        private int _connectionStatus = -1;
        /// <summary>
        /// Remote proxy. It is set by every probe that gets past the ping and cleared by
        /// FailConnection, so the typed accessors below return null between a failure and the next
        /// probe.
        /// </summary>
        private IMetadataSrvAdmin _metadataAdmin;
        /// <summary>
        /// True until the first successful connection. It decides whether PrepareNewPrimary runs as
        /// startup and which success message is logged.
        /// </summary>
        private bool _connectionPending = true;
        private bool _primary;
        private bool _connected;
        private bool _cachingClips;
        private string _serverName = "";
        /// <summary>
        /// Change cursor passed by ref to GetServerChanges and filled by MetadataCache.Copy.
        /// PrepareNewPrimary resets both values to 0 when a server takes over as primary after
        /// startup.
        /// </summary>
        private uint _chgIterCount;
        private int _chgIndex = -1;
        /// <summary>
        /// Notices sent recently. PrepareNewPrimary pops them and replays them to a new primary.
        /// </summary>
        NoticeCache _recentNoticeCache;
        private List<string> _volumes = new List<string>();
        /// <summary>
        /// GetServerChanges calls that timed out and still need their EndInvoke; see
        /// AbandonDelegate.
        /// </summary>
        private List<IAsyncResult> _abandonedDelegateList = new List<IAsyncResult>();
        private bool _useClipCache;
        /// <summary>
        /// Stop flag set by Disconnect and polled by the monitor between steps. Disconnect can wait
        /// as long as a 15-second back-off or a 45-second connection attempt before the monitor
        /// notices it.
        /// </summary>
        private bool _exitThreads;
        private Thread _connectionThread;

        public bool IsCachingClips {
            // Set while the monitor copies snapshots into the cache, and cleared when the monitor
            // marks the connection up.
            get { 
                lock (_connectionLock) {
                     return _cachingClips; 
                }
            }
            set { 
                lock (_connectionLock) {
                    _cachingClips = value; 
                }
            }
        }

        public bool IsConnected {
            get {
                lock (_connectionLock) {
                    return _connected;
                }
            }
            // Clearing the flag also clears primary, so this setter never leaves IsPrimary true on
            // a disconnected server.
            set {
                lock (_connectionLock) {
                    _connected = value;
                    if (!value) _primary = false;
                }
            }
        }
        /// <summary>
        /// Read without the lock. Only the monitor thread changes it, once, from true to false.
        /// </summary>
        public bool IsConnectionPending {
            get { return _connectionPending; }         
        }

        public bool IsPrimary {
            get {
                lock (_connectionLock) {
                    return _primary;
                }
            }
            set {
                lock (_connectionLock) {
                    _primary = value;
                }
            }
        }
        public IMetadataSrvAdmin MetadataAdmin {
            // MetadataAdmin, MetadataCache and MetadataSrv expose the same proxy through three
            // interfaces. A null proxy gives null, and a proxy that lacks the interface makes the
            // cast throw InvalidCastException.
            get {
                lock (_connectionLock) {
                    return _metadataAdmin;
                }
            }
        }
        public IMetadataCache MetadataCache {
            get {
                lock (_connectionLock) {
                    return (IMetadataCache)_metadataAdmin;
                }
            }
        }
        public IMetadataSrv3 MetadataSrv {
            get {
                lock (_connectionLock) {
                    return (IMetadataSrv3)_metadataAdmin;
                }
            }
        }
        public string ServerName {
            get { return _serverName; }
        }
        public bool UseClipCache {
            get { return _useClipCache; }
        }


        /// <summary>
        /// Stores the settings, appends the volume aliases to the existing list and starts the
        /// monitor. It returns before any connection exists, so callers must check IsConnected or
        /// IsConnectionPending.
        /// </summary>
        public void Connect(string serverName, List<string> volumeAliasList, NoticeCache noticeCache, bool useClipCache) {
            _serverName = serverName;
            _recentNoticeCache = noticeCache;
            _useClipCache = useClipCache;
            foreach (string v in volumeAliasList) {
                _volumes.Add(v);
            }

            lock (_connectLock) {
                if (ChannelServices.GetChannel(TCPChanName) == null) {
                    IDictionary dictionary = new Hashtable();
                    dictionary["name"] = TCPChanName;
                    // Remoting call timeout of 20000 ms on the shared client channel.
                    dictionary["timeout"] = (uint)20000;

                    TcpClientChannel c = new TcpClientChannel(dictionary, null);
                    ChannelServices.RegisterChannel(c, false);
                }
            }

            // A new Thread is a foreground thread by default, so the monitor keeps the process
            // alive until Disconnect stops it.
            _connectionThread = new Thread(RunConnectionMonitor);
            _connectionThread.Start();
        }

        /// <summary>
        /// Stops the monitor through the flag and polls every 100 ms until it exits. It then
        /// detaches this connection's volumes from the shared cache, unregisters the process-wide
        /// channel by name and drops the proxy.
        /// </summary>
        public void Disconnect() {
            _exitThreads = true;
            while ((_connectionThread != null) && _connectionThread.IsAlive) {
                Thread.Sleep(100);
            }
            foreach (string volume in _volumes) {
                _dbCacheAccess.Detach(volume, 0);
            }
            IChannel ch = ChannelServices.GetChannel(TCPChanName);
            if (ch != null) ChannelServices.UnregisterChannel(ch);
            _metadataAdmin = null;
        }


        /// <summary>
        /// Marks the link down from any thread, including WaitForDelegate on failover. The
        /// monitor's inner loop sees IsConnected false within about half a second and begins
        /// reconnecting.
        /// </summary>
        public void FailConnection() {
            lock (_connectionLock) {
                _connected = false;
                _primary = false;
                _metadataAdmin = null;
            }
        }

        /// <summary>
        /// Makes an exact, case-insensitive match against the aliases given to Connect. For
        /// example, 'Vol1' matches 'vol1', but 'vol1\bin' does not.
        /// </summary>
        public bool IsAssignedVolume(string value) {
            // Iterate the root vfs paths for this server
            foreach (string rootVfsPath in _volumes) {
                // Return true if we match an assigned volume
                if (string.Compare(value, rootVfsPath, true) == 0) {
                    return true;
                }
            }
            return false;
        }

        // True if any of the volume alias paths are remote (UNC format)
        public bool IsRemote() {
            // Only the first character is tested, so both \\host\share and //host/share count as
            // remote, while D:\x does not.
            foreach (string alias in _volumes) {
                if ((alias[0] == '/') || (alias[0] == '\\')) {
                    return true;
                }
            }
            return false;
        }

        // Resend registered clients for this server
        // This may be necessary if they have been forgotten
        // by the server
        public void ResendRegisteredClients() {
            // The resend runs under the _userMap lock, so RegisterClient and RevokeClient wait for
            // it to finish. The first failing call ends the loop, its exception is discarded, and
            // the remaining entries are not sent in that pass.
            try {
                lock (_userMap) {
                    foreach (KeyValuePair<String, UserCredentialInfo> entry in _userMap) {
                        MetadataSrv.RegisterClientEx(entry.Value.Machine, entry.Value.User, entry.Value.Password,
                            entry.Value.Domain, entry.Value.Encrypted, entry.Value.ClientId);
                    }
                }
            } catch {}               
       }

        // Save wait-for-delegate call in a list to be abandoned, and end those that have completed
        private void AbandonDelegate(IAsyncResult aResult) {
            // Every BeginInvoke needs a matching EndInvoke. The list holds timed-out calls until
            // they finish, and each call to this method ends the ones that have completed.
            lock (_abandonedDelegateList) {
                // Walks the list backward, so RemoveAt never shifts an entry that has not been
                // visited yet.
                for (int i = _abandonedDelegateList.Count - 1; i >= 0; i--) {
                    IAsyncResult done = _abandonedDelegateList[i];
                    if (done.IsCompleted) {
                        // AsyncState is the delegate itself, passed as the last BeginInvoke
                        // argument. Its ref results go into these locals, so a late result never
                        // advances _chgIterCount or _chgIndex.
                        uint iterCount = 0;
                        int index = 0;
                        Exception err;
                        ((GetServerChangesDelegate)done.AsyncState).EndInvoke(ref iterCount, ref index, out err, done);
                        // The wait handle is closed here only after the call completes, because
                        // WaitForDelegate leaves it open on timeout.
                        done.AsyncWaitHandle.Close();
                        _abandonedDelegateList.RemoveAt(i);
                    }
                }
                _abandonedDelegateList.Add(aResult);
            }
        }

        // Connect to the primary or backup server.
        // Returns true if an online connection is possible.
        // Returns primary = true if the primary database is online.
        private bool ConnectToServer(out bool primary) {
            // Runs RunAsyncConnection on a separate thread and returns false if that thread has
            // not finished within the limit. Any exception here also returns false, with primary
            // left false.
            primary = false;
            bool online = false;
            try {
                // Connection could hang indefinitely, so run with a time out
                Thread connectionThread = new Thread(RunAsyncConnection);
                connectionThread.Start();
                // 90 polls of 500 ms give the probe 45 seconds to finish.
                for (int i=0; (i<90) && connectionThread.IsAlive; i++) {
                    Thread.Sleep(500);
                }
                if (connectionThread.IsAlive) {
                    LogAccess.LogMsg("Aborting connection thread for {0}", _serverName);
                    // Abort raises ThreadAbortException inside the probe, whose catch calls
                    // FailConnection. online stays false, so this attempt counts as failed.
                    connectionThread.Abort();
                } else {
                    // when the connection check worked, fill in the results
                    online = (_connectionStatus != -1);
                    primary = (_connectionStatus == 1);
                }
            } catch {}
            return online;
        }

        /// <summary>
        /// Removes the host part of a UNC path. Null or empty input gives an empty string, and a
        /// path that does not start with a slash or backslash comes back unchanged.
        /// </summary>
        private string LocalizePath(string path) {   
            string lpath = String.Empty;

            if (!String.IsNullOrEmpty(path)) {
                if (path[0] == '\\') {
                    // The search starts after the two leading separators. Example: for
                    // \\srv\vol\bin, the search text is srv\vol\bin and the next separator is at 3
                    // there, so 5 in the full path, giving vol\bin. For \\srv, IndexOf returns -1,
                    // so the result is Substring(2), which is srv.
                    int firstBackslash = path.Substring(2).IndexOf('\\') + 2;
                    lpath = path.Substring(firstBackslash + 1);

                } else if (path[0] == '/') {
                    // The same rule applies to forward slashes: //srv/vol/bin gives vol/bin.
                    int firstSlash = path.Substring(2).IndexOf('/') + 2;
                    lpath = path.Substring(firstSlash + 1);

                } else {
                    lpath = path;
                }
            }
            return lpath;
        }
        /// <summary>
        /// Reverses LocalizePath for results when any alias is remote. Example: server srv and path
        /// vol\bin give \\srv\vol\bin. With only local aliases, the path is returned unchanged.
        /// </summary>
        private string LocalToRemotePath(string path) {
            string rpath;
            if (IsRemote()) {
                rpath = @"\\" + _serverName + @"\" + path;

            } else {
                rpath = path;
            }
            return rpath;
        }
        /// <summary>
        /// Readies a server that has just become primary. Client registrations are replayed first,
        /// then the recent notices, and the primary flag is set only if the notices were accepted.
        /// </summary>
        private void PrepareNewPrimary(bool startup) {
            // Resend the registered client information in case some was forgotten by the new primary
            ResendRegisteredClients();

            // Put last clip changes in case the primary missed them
            // If the server is lost meanwhile, keep them for the next primary and connect again
            object notices = _recentNoticeCache.PopNotices();
            // The notices have already been taken out of the cache by PopNotices. On failure, each
            // one is added back individually, and the popped value is cast to object[] for that.
            try {
                MetadataSrv.AddNotice(notices);
            } catch {
                foreach (object notice in (object[])notices) {
                    _recentNoticeCache.AddNotice(notice);
                }
                // Returns without setting IsPrimary, so the monitor reconnects and replays the
                // restored notices to whichever server is primary next.
                FailConnection();
                return;
            }

            // The new primary needs to be a full copy of the old primary
            // This is triggered by the _chgIndex being 0
            if (!startup) {
                _chgIterCount = 0;
                _chgIndex = 0;
            }
            // Called under _connectionLock by the monitor. Monitor locks are reentrant, so this
            // setter's lock and FailConnection's lock do not block on the same thread.
            IsPrimary = true;
        }

        // Connect to the server, establish if online and if it is primary
        // Run async so it can be timed out
        private void RunAsyncConnection() {
            // The ping lets an unreachable host fail before any remoting call is made. Afterward,
            // the proxy is asked for its online and primary state.
            try {
                // Reset first, so a probe that throws or is aborted leaves the status as offline.
                _connectionStatus = -1;

                using (Ping pingSender = new Ping()) {
                    // Any ping status other than Success leaves the status at -1 without creating
                    // a proxy.
                    PingReply reply = pingSender.Send(_serverName);
                    if (reply.Status == IPStatus.Success) {
                        string remote = @"tcp://" + _serverName + @":" + _servicePort + @"/IMetadataSrvAdmin";
                        IMetadataSrvAdmin adminServer = Activator.GetObject(typeof(IMetadataSrvAdmin), remote) as IMetadataSrvAdmin;
                        lock (_connectionLock) {
                            // The proxy is stored before IsOnline is read, so it is kept even when
                            // the server reports being offline.
                            _metadataAdmin = adminServer;
                        }
                        // Activator.GetObject only builds a local proxy. This read is the first
                        // one that reaches the server, so it is where an unreachable service
                        // fails.
                        if (adminServer.IsOnline) {
                            bool authority = adminServer.IsPrimary;
                            _connectionStatus = authority ? 1 : 0;
                        }
                    }
                }
            } catch {
                FailConnection();
            }
        }
        // Keep a connection monitored and reconnect if lost
        private void RunConnectionMonitor() {
            // Uses two nested loops. The inner loop polls a live connection every 500 ms. The
            // outer loop reconnects, backs off for 15 seconds after a loss or a failed attempt,
            // and loads the cache when the server is primary.
            bool lostConnection = false;
            while (!_exitThreads) {
                while (IsConnected) {
                    if (_exitThreads) {
                        return;
                    }
                    Thread.Sleep(500);
                    // Set on every poll, so that leaving the inner loop after at least one poll
                    // means a lost connection rather than a first connect.
                    lostConnection = true;
                    object snapShot = null;
                    try {
                        if (!MetadataAdmin.IsOnline) {
                            FailConnection();
                        } else {
                            // Comparing against the stored flag catches a backup that has just
                            // been promoted. PrepareNewPrimary then sets IsPrimary, so the
                            // takeover is handled only once.
                            bool lastPrimary = IsPrimary;
                            bool serverPrimary = MetadataAdmin.IsPrimary;
                            if (!lastPrimary && serverPrimary) {
                                LogAccess.LogMsg("RunConnectionMonitor: '{0}' taking over as primary server", _serverName);
                                // Resend the registered client information in case some was forgotten by the new primary
                                PrepareNewPrimary(false);
                            }
                            // If server is primary and metadata clips are cached, get server changes to update the cache
                            if (serverPrimary && _useClipCache) {
                                // CQ:125960 - call GetServerChanges asyncrhonously so it can be timed out
                                Exception err;
                                GetServerChangesDelegate del = GetServerChanges;
                                // The ref fields are copied into the call at BeginInvoke and
                                // written back only by EndInvoke. The cursor therefore advances
                                // only when the call completes within the wait.
                                IAsyncResult aResult = del.BeginInvoke(ref _chgIterCount, ref _chgIndex, out err, null, del);
                                int waitTotal = 0;
                                // No backup is passed, so the wait ends only with WaitOK or
                                // WaitTimeout, after at most WaitLimit intervals of NormalTimeout.
                                WaitResult result = WaitForDelegate(this, null, aResult, MetadataProxy.NormalTimeout, WaitLimit, ref waitTotal);
                                if (result == WaitResult.WaitOK) {
                                    snapShot = del.EndInvoke(ref _chgIterCount, ref _chgIndex, out err, aResult);
                                } else {
                                    // The timed-out call keeps running and is parked for a later
                                    // EndInvoke. The next poll starts a new call from the
                                    // unchanged cursor.
                                    LogAccess.LogMsg("RunConnectionMonitor(): timed out on '{0}'.", ServerName);
                                    // abandon the wait-for-delegates
                                    AbandonDelegate(aResult);
                                }
                            }
                        }
                    } catch {
                        FailConnection();
                    }
                    // try to Update the cache, even if GetServerChanges() throws an exception
                    try {
                        if (snapShot != null) {
                            // Applies whatever GetServerChanges returned to the shared cache. A
                            // null result, from a timeout or a failure, skips the update.
                            _dbCacheAccess.Update(snapShot);
                        }
                    } catch { }
                }
                if (lostConnection) {
                    LogAccess.LogMsg("RunConnectionMonitor: connection lost to server '{0}'", _serverName);
                    lostConnection = false;
                    // Back-off before reconnecting after a loss. A first connection skips this
                    // wait because lostConnection is still false.
                    Thread.Sleep(15000);
                }
                bool isPrimary;
                // Fails at once when the ping gets no answer, or after 45 seconds when the probe
                // hangs.
                if (!ConnectToServer(out isPrimary)) {
                    FailConnection();
                    if (!_exitThreads) Thread.Sleep(15000); // wait 15 secs to reconnect
                } else {
                    // verify the cache is loaded for each root volume
                    try {
                        // Snapshots are copied only from a primary. A backup connects without
                        // touching the cache.
                        if (isPrimary && !_exitThreads) {
                            foreach (string rVolume in _volumes) {
                                // Verify returning false means the volume is not in the shared
                                // cache yet. With clip caching off, nothing is attached for it.
                                if (!_dbCacheAccess.Verify(rVolume)) {
                                    object cacheViaMemory = null;
                                    if (_useClipCache) {
                                        IsCachingClips = true;
                                        LogAccess.LogMsg("Caching clips from {0} for '{1}'", _serverName, rVolume);
                                        // Copy also sets the change cursor, so the next
                                        // GetServerChanges continues from this snapshot.
                                        MetadataCache.Copy(rVolume, 0, out cacheViaMemory, out _chgIterCount, out _chgIndex);
                                        // The snapshot is handled by its runtime type. A
                                        // MemoryStream or byte array is written to the scratch
                                        // file and attached from there. Anything else is either
                                        // passed straight to Attach or treated as a path string,
                                        // depending on the configured vfs root.
                                        if (cacheViaMemory.GetType() == typeof(MemoryStream)) {
                                            string filePath = k_tempSnapshotDBPath;
                                            MemoryStream ms = (MemoryStream)cacheViaMemory;
                                            if (File.Exists(filePath)) {
                                                File.Delete(filePath);
                                            }
                                            using (FileStream sourceFile = File.Create(filePath)) {
                                                ms.CopyTo(sourceFile);
                                            }
                                            _dbCacheAccess.Attach(rVolume, 0, filePath);
                                        } else if (cacheViaMemory.GetType() == typeof(byte[])) {
                                            byte[] ba = (byte[])cacheViaMemory;
                                            LogAccess.LogMsg("Received snapshot length={0}", ba.Length);
                                            string filePath = k_tempSnapshotDBPath;
                                            if (File.Exists(filePath)) {
                                                File.Delete(filePath);
                                            }
                                            using (FileStream sourceFile = File.Create(filePath)) {
                                                sourceFile.Write(ba, 0, ba.Length);
                                            }
                                            _dbCacheAccess.Attach(rVolume, 0, filePath);
                                        } else {
                                            string vfsRoot = String.Empty, vfsUser = String.Empty, vfsPassword = String.Empty;
                                            // Reads the vfs root and delegate credentials from the
                                            // registry. The user and password are stored encrypted
                                            // and are decrypted before use. A missing key leaves
                                            // all three values empty.
                                            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxmeZo Group\MAN\vfs");
                                            if (rk != null) {
                                                vfsRoot = (string)rk.GetValue("0unc");
                                                vfsUser = (string)rk.GetValue("0FsDelegateUser");
                                                vfsPassword = (string)rk.GetValue("0FsDelegatePwd");
                                                if (!string.IsNullOrEmpty(vfsUser)) {
                                                    vfsUser = Crypto.DecryptData(vfsUser);
                                                }
                                                if (!string.IsNullOrEmpty(vfsPassword)) {
                                                    vfsPassword = Crypto.DecryptData(vfsPassword);
                                                }
                                                rk.Close();
                                            }
                                            // Without a vfs root, the snapshot object is handed to
                                            // Attach unchanged.
                                            if (string.IsNullOrEmpty(vfsRoot)) {
                                                _dbCacheAccess.Attach(rVolume, 0, cacheViaMemory);
                                            } else {
                                                UserCredentials2 creds = new UserCredentials2(vfsUser, vfsPassword, "", false);
                                                // Attach runs inside the impersonation scope, so the
                                                // cache file is opened under the delegate account.
                                                using (creds.Impersonate()) {
                                                    string dbCacheFile;
                                                    string cacheFileResponse = (string)cacheViaMemory;
                                                    // A response already in UNC form is used as it is.
                                                    // Otherwise its first two characters are replaced by
                                                    // the root. Example: root \\nas\share and response
                                                    // X:\db\c.db give \\nas\share\db\c.db.
                                                    if (((cacheFileResponse.Substring(0, 2) == @"\\") || (cacheFileResponse.Substring(0, 2) == "//"))) {
                                                        dbCacheFile = cacheFileResponse;
                                                    } else {
                                                        dbCacheFile = vfsRoot + cacheFileResponse.Substring(2);
                                                    }
                                                    _dbCacheAccess.Attach(rVolume, 0, dbCacheFile);
                                                }
                                            }
                                        }
                                    }
                                    if (_useClipCache) {
                                        LogAccess.LogMsg("Done caching clips from {0} for '{1}'", _serverName, rVolume);
                                    }
                                }
                            }
                        }
                    } catch (Exception e) {
                        // A caching failure is only logged. The connection is still marked up
                        // below, and volumes that fail Verify are tried again on the next
                        // reconnect.
                        LogAccess.LogMsg("RunConnectionMonitor: could not cache clips. " + e.ToString());
                    }
                    // The connected, primary and caching flags change together under one lock, so
                    // readers of the properties see a consistent state.
                    lock (_connectionLock) {
                        _connected = true;
                        _primary = isPrimary;
                        _cachingClips = false;
                        String type = "backup ";
                        if (_primary) {
                            type = "primary ";
                            // On the first connection, the cursor from Copy is kept. On later
                            // connections, PrepareNewPrimary resets it to 0.
                            bool startup = _connectionPending;
                            // If replaying notices fails, PrepareNewPrimary calls FailConnection,
                            // which clears the _connected value set just above. The inner loop is
                            // skipped, and the outer loop reconnects.
                            PrepareNewPrimary(startup);
                        }
                        if (_connectionPending) {
                            LogAccess.LogMsg("Successfully connected to {0}server '{1}'", type, _serverName);
                            _connectionPending = false;
                        } else {
                            LogAccess.LogMsg("Successfully reconnected to {0}server '{1}'", type, _serverName);
                        }
                    }
                }
            }
        }
        // Static method to wait for corresponding delegate.
        //   If a time out pending, then test the primary and backup to see if a failover has occured.
        //   waitLimit: number of wait intervals to wait before timing out.
        //   waitTotal: total number of waits accumulated from previous and this wait.
        public static WaitResult WaitForDelegate(MetadataConnection primary, MetadataConnection backup, IAsyncResult aResult, int timeout, int waitLimit, ref int waitTotal) {
            // Waits in slices of timeout ms, counting each missed slice in both tries and
            // waitTotal. It returns WaitOK when the call completes, WaitFailover when a supplied
            // backup reports primary (after failing the primary), or WaitTimeout after waitLimit
            // slices. Example: waitLimit 6, no backup and a call that never ends give six slices,
            // WaitTimeout, and waitTotal increased by 6.
            int tries = 0;  // number of time out intervals
            WaitResult finalResult = WaitResult.WaitTimeout;
            bool resultFound = false; // set when result found
            string sMethod = String.Empty;
            while (!resultFound) {
                bool gotResult = aResult.AsyncWaitHandle.WaitOne(timeout, false);
                if (gotResult) {
                    aResult.AsyncWaitHandle.Close();
                    finalResult = WaitResult.WaitOK;
                    resultFound = true;
                    if (waitTotal > 0) {
                        // waitTotal above 0 means slices were missed, either in this call or in
                        // earlier calls sharing the same counter.
                        LogAccess.LogMsg("{0}: Completed on '{1}' in {2} tries.", sMethod, primary.ServerName, waitTotal);
                    }
                }
                else { // !gotResult
                    // Report on a low priority message that a connection is slow to respond
                    sMethod = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.", "");
                    if (backup != null) {
                        ++tries;
                        ++waitTotal;
                        LogAccess.LogMsg("{0}: Slow response from '{1}'. Checking for failover {2} times", sMethod, primary.ServerName, waitTotal);
                        // Failover is checked only after a missed slice, so a reply within the
                        // first slice is returned as WaitOK even if the backup has already become
                        // primary.
                        if (backup.IsPrimary) {
                            LogAccess.LogMsg("Connection to '{0}' has timed out. '{1}' is the new primary server", primary.ServerName, backup.ServerName);
                            primary.FailConnection();
                            finalResult = WaitResult.WaitFailover;
                            resultFound = true;
                        }
                    } else {
                        ++tries;
                        ++waitTotal;
                        LogAccess.LogMsg("{0}: Slow response from '{1}' {2} times.", sMethod, primary.ServerName, waitTotal);
                    }
                    // Limit the number of waits for the result
                    if (!resultFound && tries >= waitLimit) {
                        finalResult = WaitResult.WaitTimeout;
                        resultFound = true;
                    }
                }
            }
            return finalResult;
        }


        // all methods
        public void AddNotice(object noticeObj, out Exception err) {
            // The notice is recorded in the recent cache only after the server accepts it.
            // PrepareNewPrimary can therefore replay to a new primary the notices the previous
            // primary received.
            err = null;
            try {
                MetadataSrv.AddNotice(noticeObj);
                _recentNoticeCache.AddNotice(noticeObj);
            } catch (Exception ex) {
                err = ex;
            }
        }
        /// <summary>
        /// Follows the shared wrapper pattern: path arguments lose their UNC host through
        /// LocalizePath, and any failure, including a null proxy while disconnected, returns the
        /// default value with the exception in err.
        /// </summary>
        public bool AssetExists(string clientId, string assetPath, out Exception err) {
            err = null;
            bool assetExists = false;
            try {
                assetPath = LocalizePath(assetPath);
                assetExists = MetadataSrv.AssetExists(clientId, assetPath); 
            } catch (Exception ex) {
                err = ex;
            }
            return assetExists; 
        }
        public bool BinExists(string clientId, string binPath, out Exception err) {
            err = null;
            bool binExists = false;
            try {
                binPath = LocalizePath(binPath);
                binExists = MetadataSrv.BinExists(clientId, binPath); 
            } catch (Exception ex) {
                err = ex;
            }
            return binExists; 
        }
        /// <summary>
        /// Ids are passed through unchanged; only path arguments are localized.
        /// </summary>
        public void CloseAsset(string clientId, string assetId, out Exception err) {
            err = null;
            try {
                MetadataSrv.CloseAsset(clientId, assetId);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void CreateAsset(string clientId, string assetPath, string xml, out Exception err) {
            err = null;
            try {
                assetPath = LocalizePath(assetPath);
                MetadataSrv.CreateAsset(clientId, assetPath, xml);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void CreateBin(string clientId, string binPath, out Exception err) {
            err = null;
            try {
                binPath = LocalizePath(binPath);
                MetadataSrv.CreateBin(clientId, binPath);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void DeleteAsset(string clientId, string assetPath, out Exception err) {
            err = null;
            try {
                assetPath = LocalizePath(assetPath);
                MetadataSrv.DeleteAsset(clientId, assetPath);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void DeleteAttachment(string clientId, string assetId, string attachmentId, out Exception err) {
            err = null;
            try {
                MetadataSrv.DeleteAttachment(clientId, assetId, attachmentId);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void DeleteBin(string clientId, string binPath, out Exception err) {
            err = null;
            try {
                binPath = LocalizePath(binPath);
                MetadataSrv.DeleteBin(clientId, binPath); 
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void DeleteFiles(string clientId, string assetId, object fileList, out Exception err) {
            err = null;
            try {
                MetadataSrv.DeleteFiles(clientId, assetId, fileList);
            } catch (Exception ex) {
                err = ex;
            }
        }
        /// <summary>
        /// Returns an empty string on failure.
        /// </summary>
        public string GetAccessRules(string clientId, string path, out Exception err) {
            err = null;
            string rulesXml = "";
            try {
                path = LocalizePath(path);
                rulesXml = MetadataSrv.GetAccessRules(clientId, path); 
            } catch (Exception ex) {
                err = ex;
            }
            return rulesXml; 
        }
        public string GetAssetState(string clientId, string assetId, string assetPath, uint flags, out Exception err) {
            err = null;
            string stateXml = "";
            try {
                assetPath = LocalizePath(assetPath);
                stateXml = MetadataSrv.GetAssetState(clientId, assetId, assetPath, flags); 
            } catch (Exception ex) {
                err = ex;
            }
            return stateXml; 
        }
        /// <summary>
        /// Target of GetServerChangesDelegate in the monitor. The cursor is passed by ref to the
        /// server, and the server's values come back through the same parameters.
        /// </summary>
        public object GetServerChanges(ref uint iterCount, ref int index, out Exception err) {
            err = null;
            object snapShot = null;
            try {
                snapShot = MetadataSrv.GetServerChanges(ref iterCount, ref index);
            } catch (Exception ex) {
                err = ex;
            }
            return snapShot;
        }
        public object GetVolumes(out Exception err) {
            err = null;
            object volumes = null;
            try {
                volumes = MetadataSrv.GetVolumes();
            } catch (Exception ex) {
                err = ex;
            }
            return volumes; 
        }
        /// <summary>
        /// The whole noticeList is stored as one entry in the recent cache, only after the server
        /// call succeeds.
        /// </summary>
        public void ModifyAsset(string clientId, string assetId, string assetPath, uint openFlags, string xml, object noticeList, out Exception err) {
            err = null;
            try {
                assetPath = LocalizePath(assetPath);
                MetadataSrv.ModifyAsset(clientId, assetId, assetPath, openFlags, xml, noticeList);
                _recentNoticeCache.AddNotice(noticeList);
            } catch (Exception ex) {
                err = ex;
            }
            
        }
        public void MoveAsset(string clientId, string assetId, string newBinId, string newAssetPath, out Exception err) {
            err = null;
            try {
                newAssetPath = LocalizePath(newAssetPath);
                MetadataSrv.MoveAsset(clientId, assetId, newBinId, newAssetPath);
            } catch (Exception ex) {
                err = ex;
            }
        }
        /// <summary>
        /// Both the old and the new bin paths are localized.
        /// </summary>
        public void MoveBin(string clientId, string binPath, string newPath, out Exception err) {
            err = null;
            try {
                binPath = LocalizePath(binPath);
                newPath = LocalizePath(newPath);
                MetadataSrv.MoveBin(clientId, binPath, newPath);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite, out Exception err) {
            err = null;
            // Set to false first, so a failed call never reports write access.
            readWrite = false;
            string assetXml = "";
            try {
                assetPath = LocalizePath(assetPath);
                assetXml = MetadataSrv.OpenAsset(clientId, assetPath, openFlags, out readWrite); 
            } catch (Exception ex) {
                err = ex;
            }
            return assetXml; 
        }
        public uint OpenExclusive {
            // These flag properties do not catch, so a null proxy or a remote failure throws to
            // the caller.
            get { 
                return MetadataSrv.OpenExclusive; 
            } 
        }
        public uint OpenReadOnly {
            get { 
                return MetadataSrv.OpenReadOnly; 
            } 
        }
        public uint OpenReadWrite {
            get { 
                return MetadataSrv.OpenReadWrite; 
            }
        }
        public object ReadAttachment(string clientId, string assetId, string attachmentId, out bool valid, out Exception err) {
            // On failure, the caller gets null with valid false and the exception in err.
            object value = null;
            valid = false;
            err = null;
            try {
                value = MetadataSrv.ReadAttachment(clientId, assetId, attachmentId, out valid); 
            } catch (Exception ex) {
                err = ex;
            }
            return value; 
        }
        public object ReadThumbnail(string clientId, string assetId, string assetPath, out bool valid, out Exception err) {
            err = null;
            valid = false;
            object thumbnail = null;
            try {
                assetPath = LocalizePath(assetPath);
                thumbnail = MetadataSrv.ReadThumbnail(clientId, assetId, assetPath, out valid); 
            } catch (Exception ex) {
                err = ex;
            }
            return thumbnail; 
        }
        public void RegisterClient(string machine, string name, string password, string domain, bool encrypted, string clientId, out Exception err) {
            err = null;
            // The first credentials stored for a client id are kept; a later call with the same id
            // sends new values to the server but leaves the map entry unchanged. The entry is
            // stored before the remote call, so it remains available for resending even if that
            // call fails.
            try {
                lock (_userMap) {
                    if (!_userMap.ContainsKey( clientId)) {
                        UserCredentialInfo muser = new UserCredentialInfo(machine, name, password, domain, encrypted, clientId);
                        _userMap.Add(clientId, muser);
                    }
                }
                MetadataSrv.RegisterClientEx( machine, name, password, domain, encrypted, clientId); 
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void RenameAsset(string clientId, string assetId, string newName, out Exception err) {
            err = null;
            try {
                MetadataSrv.RenameAsset(clientId, assetId, newName); 
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void RenameBin(string clientId, string binPath, string newName, out Exception err) {
            err = null;
            try {
                binPath = LocalizePath(binPath);
                newName = LocalizePath(newName);
                MetadataSrv.RenameBin(clientId, binPath, newName); 
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void RevokeClient(string clientId, out Exception err) {
            err = null;
            // The entry is removed from the map only after the server revoke succeeds. On failure,
            // the credentials stay and will be resent to the next primary.
            try {
                MetadataSrv.RevokeClient(clientId); 
                lock (_userMap) {
                    if (_userMap.ContainsKey(clientId)) {
                        _userMap.Remove(clientId);
                    }
                }
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void SetAccessRules(string clientId, string path, string rulesXml, out Exception err) {
            err = null;
            try {
                path = LocalizePath(path);
                MetadataSrv.SetAccessRules(clientId, path, rulesXml); 
            } catch (Exception ex) {
                err = ex;
            }
        }
        public bool VerifyPermission(string clientId, string path, Permissions permission, out Exception err) {
            err = null;
            bool hasPermission = false;
            try {
                path = LocalizePath(path);
                hasPermission = MetadataSrv.VerifyPermission(clientId, path, permission); 
            } catch (Exception ex) {
                err = ex;
            }
            return hasPermission; 
        }
        public void WriteAttachment(string clientId, string assetId, string attachmentId, object data, out Exception err) {
            err = null;
            try {
                MetadataSrv.WriteAttachment(clientId, assetId, attachmentId, data); 
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void WriteThumbnail(string clientId, string assetId, object image, out Exception err) {
            err = null;
            try {
                MetadataSrv.WriteThumbnail(clientId, assetId, image); 
            } catch (Exception ex) {
                err = ex;
            }
        }

        // Cache Methods
        public void ClientUpdate(string notice, out Exception err) {
            // The cache methods use the same proxy through IMetadataCache, so they fail the same
            // way while disconnected.
            err = null;
            try {
                MetadataCache.ClientUpdate(notice);
            } catch (Exception ex) { 
                err = ex;
            }
        }
        public void CloseResults(ushort resultCode, out Exception err) {
            err = null;
            try {
                MetadataCache.CloseResults(resultCode);
            } catch (Exception ex) { 
                err = ex;
            }
        }
        public void CloseAllResults(string clientId, out Exception err) {
            err = null;
            try {
                MetadataCache.CloseAllResults(clientId);
            } catch (Exception ex) { 
                err = ex;
            }
        }
        public void Copy(string volume, uint flags, out object snapshot, out uint iterCount, out int index, out Exception err) {
            // Outputs get defaults first, so a failure returns a null snapshot with iterCount and
            // index both 0.
            err = null;
            snapshot = null;
            iterCount = 0;
            index = 0;
            try {
                MetadataCache.Copy(volume, flags, out snapshot, out iterCount, out index);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public ushort EnumerateAssets(string clientId, string binPath, out int count, out Exception err) {
            // Returns 0 with count 0 on failure, with the exception in err.
            err = null;
            count = 0;
            ushort resultCode = 0;
            try {
                binPath = LocalizePath(binPath);
                resultCode = MetadataCache.EnumerateAssets(clientId, binPath, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return resultCode;
        }
        public ushort EnumerateBins(string clientId, string parentPath, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;
            try {
                parentPath = LocalizePath(parentPath);
                resultCode = MetadataCache.EnumerateBins(clientId, parentPath, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return resultCode;
        }
        public ushort EnumerateVolumes(string clientId, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;
            try {
                resultCode = MetadataCache.EnumerateVolumes(clientId, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return resultCode;
        }
        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid, out Exception err) {
            err = null;
            valid = false;
            object propertyValue = null;
            try {
                assetPath = LocalizePath(assetPath);
                propertyValue = MetadataCache.GetAssetProperty(assetPath, propertyQuery, out valid);
            } catch (Exception ex) { 
                err = ex;
            }
            return propertyValue;
        }
        public object GetBinProperty(string binPath, string propertyQuery, out bool valid, out Exception err) {
            err = null;
            valid = false;
            object propertyValue = null;
            try {
                binPath = LocalizePath(binPath);
                propertyValue = MetadataCache.GetBinProperty(binPath, propertyQuery, out valid);
            } catch (Exception ex) { 
                err = ex;
            }
            return propertyValue;
        }
        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all, out Exception err) {
            // Without clip caching, changes come from the server's GetServerChanges and maxCount
            // and all are ignored. With clip caching, the proxy's IMetadataCache.GetChanges
            // answers.
            err = null;
            object propertyValue = null;
            try {
                if (UseClipCache == false){
                    propertyValue = MetadataSrv.GetServerChanges(ref iterCount, ref index);
                } else {
                    propertyValue = MetadataCache.GetChanges(ref iterCount, ref index, maxCount, all);
                }
            } catch (Exception ex) { 
                err = ex;
            }
            return propertyValue;
        }
        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid, out Exception err) {
            err = null;
            valid = false;
            object propertyValue = null;
            try {
                volume = LocalizePath(volume);
                propertyValue = MetadataCache.GetExtensionProperty(volume, extensionId, propertyQuery, out valid);
            } catch (Exception ex) { 
                err = ex;
            }
            return propertyValue;
        }
        public string GetInstanceId(out uint updateCount, out Exception err) {
            // updateCount starts at 0 and is passed by ref, so the server can both read and
            // replace it.
            err = null;
            updateCount = 0;
            string id = "";
            try {
                id = MetadataCache.GetInstanceId(ref updateCount);
            } catch (Exception ex) { 
                err = ex;
            }
            return id;
        }
        public int GetNumAssets(string binPath, out Exception err) {
            err = null;
            int numAssets = 0;
            try {
                binPath = LocalizePath(binPath);
                numAssets = MetadataCache.GetNumAssets(binPath);
            } catch (Exception ex) { 
                err = ex;
            }
            return numAssets;
        }
        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count, out Exception err) {
            err = null;
            count = 0;
            object propertyValue = null;
            try {
                propertyValue = MetadataCache.GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return propertyValue;
        }
         public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count, out Exception err) {
            err = null;
            count = 0;
            object XmlValue = null;
            try {
                XmlValue = MetadataCache.GetXmlResults(resultCode, startIndex, maxCount, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return XmlValue;
        }
        public ushort Select(string clientId, string volume, string query, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;
            try {
                volume = LocalizePath(volume);
                resultCode = MetadataCache.Select(clientId, volume, query, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return resultCode;
        }
        public ushort SelectAssets(string clientId, string volume, string where, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;
            try {
                volume = LocalizePath(volume);
                resultCode = MetadataCache.SelectAssets(clientId, volume, where, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return resultCode;
        }
        public ushort SelectBins(string clientId, string volume, string where, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;
            try {
                volume = LocalizePath(volume);
                resultCode = MetadataCache.SelectBins(clientId, volume, where, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return resultCode;
        }
        public ushort SelectExtension(string clientId, string volume, string where, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;
            try {
                volume = LocalizePath(volume);
                resultCode = MetadataCache.SelectExtension(clientId, volume, where, out count);
            } catch (Exception ex) { 
                err = ex;
            }
            return resultCode;
        }
        public string CreatePath(string volume, string bin, string name, out Exception err) {
            err = null;
            string path = "";
            try {
                volume = LocalizePath(volume);
                path = MetadataCache.CreatePath(volume, bin, name);
            } catch (Exception ex) { 
                err = ex;
            }
            return path;
        }
        public string GetAssetId(string assetPath, out Exception err) {
            err = null;
            string assetId = "";
            try {
                assetPath = LocalizePath(assetPath);
                assetId = MetadataCache.GetAssetId(assetPath);
            } catch (Exception ex) { 
                err = ex;
            }
            return assetId;
        }
        public string GetAssetPath(string volume, string assetId, out Exception err) {
            // Localizes the input volume and converts the result back to remote form. For a remote
            // alias set, callers therefore get paths beginning with \\ and the server name.
            err = null;
            string path = "";
            try {
                volume = LocalizePath(volume);
                path = MetadataCache.GetAssetPath(volume, assetId);
                path = LocalToRemotePath(path);
            } catch (Exception ex) { 
                err = ex;
            }
            return path;
        }
           
        public string GetBaseDir(string volume, out Exception err) {
            err = null;
            string path = "";
            try {
                volume = LocalizePath(volume);
                path = MetadataCache.GetBaseDir(volume);
            } catch (Exception ex) { 
                err = ex;
            }
            return path;
        }
        public string GetBinId(string binPath, out Exception err) {
            err = null;
            string binId = "";
            try {
                binPath = LocalizePath(binPath);
                binId = MetadataCache.GetBinId(binPath);
            } catch (Exception ex) { 
                err = ex;
            }
            return binId;
        }
        public string GetBinPath(string volume, string binId, out Exception err) {
            // Same round trip as GetAssetPath: the volume is localized going in and the bin path
            // is made remote coming out.
            err = null;
            string path = "";
            try {
                volume = LocalizePath(volume);
                path = MetadataCache.GetBinPath(volume, binId);
                path = LocalToRemotePath(path);
            } catch (Exception ex) { 
                err = ex;
            }
            return path;
        }
        public void RemoveId(string id, out Exception err) {
            err = null;
            try {
                MetadataCache.RemoveId(id);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public void RenameId(string id, string newPath, out Exception err) {
            // Only the new path is localized; the id passes through unchanged.
            err = null;
            try {
                newPath = LocalizePath(newPath);
                MetadataCache.RenameId(id, newPath);
            } catch (Exception ex) {
                err = ex;
            }
        }
        public bool TryGetAssetId(string assetPath, out string assetId, out string binId, out Exception err) {
            // On failure, returns false with both ids empty and the exception in err.
            err = null;
            binId = "";
            assetId = "";
            bool success = false;
            try {
                assetPath = LocalizePath(assetPath);
                success = MetadataCache.TryGetAssetId(assetPath, out assetId, out binId);
            } catch (Exception ex) { 
                err = ex;
            }
            return success;
        }
        public bool TryGetBinId(string binPath, out string binId, out string parentId, out Exception err) {
            err = null;
            binId = "";
            parentId = "";
            bool success = false;
            try {
                binPath = LocalizePath(binPath);
                success = MetadataCache.TryGetBinId(binPath, out binId, out parentId);
            } catch (Exception ex) { 
                err = ex;
            }
            return success;
        }
        
        // Delegates for time out monitoring
        public delegate object GetServerChangesDelegate(ref uint iterCount, ref int index, out Exception err);
    }
}
