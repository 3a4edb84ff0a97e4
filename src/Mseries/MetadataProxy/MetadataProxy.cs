/*
 * Forwards metadata and cache requests from COM clients to metadata servers, choosing per volume
 * between a primary connection and an optional backup. Connect or ConnectEx fills the connection
 * list and starts a background cleanup thread. Each forwarded call then resolves a primary through
 * GetPrimaryConnection and runs the connection method on an asynchronous delegate, waiting through
 * MetadataConnection.WaitForDelegate. It then returns, re-issues itself after failover, or parks
 * the unfinished call for the cleanup thread. Cache reads go to the local DBCacheAccess instead
 * whenever the resolved connection reports UseClipCache. Disconnect and DisconnectEx clear
 * _connected, which stops the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// COM clients create the object by the fixed Guid and ProgId. ClassInterfaceType.None means no
    /// class interface is generated, so members reach COM callers only through the listed
    /// IMetadataSrvProxy and IMetadataCache interfaces. State is shared by all of those interfaces:
    /// one connection list, one volume list and one queue of abandoned asynchronous calls.
    /// </summary>
    [Guid("2BB02E55-A852-4557-A27B-E376BE5F538D")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("MetadataSrv.MetadataSrvProxy")]
    public class MetadataProxy : IMetadataSrvProxy, IMetadataSrvProxy2, IMetadataSrvProxy3, 
        IMetadataSrvProxy4, IMetadataCache, IMetadataCache2, IMetadataCache3
    {
        /// <summary>
        /// Public per-wait limits in milliseconds handed to MetadataConnection.WaitForDelegate.
        /// NormalTimeout covers almost every forwarded call and LongTimeout is used only by
        /// DeleteAsset.
        /// </summary>
        public const int ShortTimeout = 1000;     // 1 seconds
        public const int NormalTimeout = 3000;    // 3 seconds
        public const int LongTimeout = 10000;     // 10 seconds

        /// <summary>
        /// GetPrimaryConnection and ProcessDelegateReturn poll up to MaxReconnectRetries times,
        /// sleeping ReconnectTimeout between polls, so either gives up after roughly 20 × 1000 ms =
        /// 20 seconds. WaitForConnection also sleeps ReconnectTimeout once before reading server
        /// roles.
        /// </summary>
        private const int MaxReconnectRetries = 20;
        private const int ReconnectTimeout = 1000;  // 1 second

        /// <summary>
        /// Minimum wall time DeleteAsset takes after its connection lookup. The same 100 ms is
        /// reused as the polling step while waiting for the cleanup thread to stop and for
        /// connections to finish pending or caching.
        /// </summary>
        private const int MinDeleteTs = 100;        // 100 milliseconds
        /// <summary>
        /// Lock object for every read and write of _connectionList, and for the _volumes updates
        /// made by ConnectEx, DisconnectEx and Disconnect.
        /// </summary>
        private object _connectionLock = new object();
        /// <summary>
        /// Local cache backend used instead of a server round trip whenever the resolved connection
        /// reports UseClipCache. It is used unconditionally by CreatePath, the XML version
        /// conversions and the bin lookups inside ExcludeResults.
        /// </summary>
        private DBCacheAccess _dbCacheAccess = new DBCacheAccess(true);
        /// <summary>
        /// Set once connections exist and cleared by Disconnect, or by DisconnectEx when the last
        /// connection goes. RunAbandonedDelegateCleanup loops only while it is true, so clearing it
        /// is the only way the cleanup thread is told to stop.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Volume names this proxy serves, read from the registry by Connect or supplied to
        /// ConnectEx. ConnectEx and DisconnectEx compare against it case-insensitively.
        /// </summary>
        private List<string> _volumes = new List<string>();
        /// <summary>
        /// Reference to the cleanup thread. Disconnect and DisconnectEx poll IsAlive on it after
        /// clearing _connected.
        /// </summary>
        private Thread _abandonedDelegateThread = null;
        /// <summary>
        /// Asynchronous calls whose waits were given up. Every access locks the list itself; the
        /// cleanup thread takes items from the front and re-appends unfinished ones to the back.
        /// </summary>
        private List<IAsyncResult> _abandonedDelegateList = new List<IAsyncResult>();
        /// <summary>
        /// Every server connection. A primary and its backup appear as two separate entries
        /// assigned the same volumes, and GetPrimaryConnection collects matches into a two-slot
        /// array, so it holds room for only two entries per volume.
        /// </summary>
        private List<MetadataConnection> _connectionList = new List<MetadataConnection>();

        #region IMetadataSrvProxy Public Members

        /// <summary>
        /// AssetAccess flag values exposed as plain uint, so COM callers can read them and pass
        /// them back as the openFlags argument of OpenAsset and ModifyAsset.
        /// </summary>
        public uint OpenExclusive
        {
            get { return (uint)AssetAccess.AssetOpenExclusive; }
        }
        public uint OpenReadWrite
        {
            get { return (uint)AssetAccess.AssetOpenReadWrite; }
        }
        public uint OpenReadOnly
        {
            get { return (uint)AssetAccess.AssetOpenReadOnly; }
        }

        /// <summary>
        /// Each delegate type mirrors the matching MetadataConnection method so it can be started
        /// with BeginInvoke. Failures come back through the out Exception and are judged afterwards
        /// by ProcessDelegateReturn rather than surfacing on the worker thread.
        /// </summary>
        public delegate void AddNoticeDelegate(object noticeObj, out Exception err);
        /// <summary>
        /// Routes by the volume argument and follows the retry shape shared by the forwarded calls
        /// below: start the connection method asynchronously, wait, then act on the WaitResult.
        /// WaitSucceeded collects the outputs and lets ProcessDelegateReturn decide whether the
        /// call is finished. WaitFailover parks the pending call and re-enters the whole method,
        /// which looks the connections up again. Any other result parks the call and loops, up to
        /// MetadataConnection.MaxRetries starts in total; a final WaitTimeout becomes a COM error.
        /// </summary>
        public void AddNotice(string volume, object noticeObj)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            // Resolves the serving pair once before any attempt. GetPrimaryConnection can itself
            // block for about 20 seconds waiting for a connection to report primary, and raises an
            // error when no connection serves the volume.
            GetPrimaryConnection(volume, out primary, out backup);

            // Passed by ref to WaitForDelegate, so that method sees and updates one shared value
            // across every loop iteration instead of a fresh one per delegate.
            int attempt = 0;
            // Starts as WaitTimeout so that if the loop never completes a wait, the check after
            // the loop still reports a timeout.
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                AddNoticeDelegate del = new AddNoticeDelegate(primary.AddNotice);
                // The delegate itself is passed as AsyncState so RunAbandonedDelegateCleanup can
                // later recover its type and call the matching EndInvoke. The out argument only
                // completes the BeginInvoke signature; err is really filled by EndInvoke.
                IAsyncResult aResult = del.BeginInvoke(noticeObj, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    // EndInvoke runs only on the success path; attempts that were parked are ended
                    // later by the cleanup thread instead.
                    del.EndInvoke(out err, aResult);
                    // True means finished: no error, an error already raised, or reconnection
                    // given up. False means the backup has taken the primary role, so the call
                    // must be sent again.
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    // Recursion rather than another loop pass, so GetPrimaryConnection runs again
                    // and picks up the connection that just became primary. The recursive call has
                    // its own retry budget.
                    AddNotice(volume, noticeObj);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    // The failed attempt may still be running on the old primary. It is queued for
                    // a later EndInvoke rather than waited on here.
                    AbandonDelegate(aResult);
                    AddNotice(volume, noticeObj);
                    break;
                }
                else
                {
                    // Plain timeout: the call is queued and the loop starts another attempt on the
                    // same primary and backup.
                    AbandonDelegate(aResult);
                }
            }

            // Reaching this with WaitTimeout means every attempt timed out. Successes and
            // failovers break out earlier with a different result value.
            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("AddNotice(): timed out for '{0}'", volume);
                // The numeric code travels into the COM error that ThrowComError raises.
                // ProcessDelegateReturn compares server-side errors against the same value.
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.AddNotice");
                exc.ThrowComError();
            }
        }

        public delegate bool AssetExistsDelegate(string clientId, string assetPath, out Exception err);
        /// <summary>
        /// Routes by the asset path, so its prefix through the first colon selects the volume. ret
        /// starts false and is replaced by the server answer, or by the recursive re-issue's answer
        /// after a failover.
        /// </summary>
        public bool AssetExists(string clientId, string assetPath)
        {
            bool ret = false;
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(assetPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                AssetExistsDelegate del = new AssetExistsDelegate(primary.AssetExists);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    // The server's answer is kept in ret even when ProcessDelegateReturn then ends
                    // the call because reconnection gave up.
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    // After the backup takes over, the answer from the new primary overwrites the
                    // one just read.
                    ret = AssetExists(clientId, assetPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = AssetExists(clientId, assetPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                // The timeout text quotes the asset path, which is also the routing key.
                string description = string.Format("AssetExists(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.AssetExists");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate bool BinExistsDelegate(string clientId, string binPath, out Exception err);
        /// <summary>
        /// Same shape as AssetExists, keyed by bin path. A bin path with no colon is treated as a
        /// bare volume name by GetPrimaryConnection.
        /// </summary>
        public bool BinExists(string clientId, string binPath)
        {
            bool ret = false;
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(binPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                BinExistsDelegate del = new BinExistsDelegate(primary.BinExists);
                IAsyncResult aResult = del.BeginInvoke(clientId, binPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    // The bool from EndInvoke is what the caller receives unless a failover
                    // re-issue replaces it.
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = BinExists(clientId, binPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = BinExists(clientId, binPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("BinExists(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.BinExists");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate void CloseAssetDelegate(string clientId, string assetId, out Exception err);
        /// <summary>
        /// Routes by the separate volume argument, while only clientId and assetId travel to the
        /// server. The volume therefore only chooses the connection and is not part of the request.
        /// </summary>
        public void CloseAsset(string clientId, string volume, string assetId)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                CloseAssetDelegate del = new CloseAssetDelegate(primary.CloseAsset);
                // The volume is not passed on; the delegate signature has only clientId and
                // assetId.
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    CloseAsset(clientId, volume, assetId);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    CloseAsset(clientId, volume, assetId);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                // Unlike the routing key, the message quotes assetId, so logs identify the asset
                // rather than its volume.
                string description = string.Format("CloseAsset(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.CloseAsset");
                exc.ThrowComError();
            }
        }

        /// <summary>
        /// Builds connections from registry settings on this machine. Up to three volume names are
        /// read from the vfs subkey values 0, 1 and 2, stopping at the first missing one. When FSM1
        /// is non-empty, the first volume is served by FSM1 and, if set, FSM2 as its backup. All
        /// remaining volumes go to one connection on this host's DNS name. Example: values 0 and 1
        /// with FSM1 set give an FSM pair for value 0 and a local connection for value 1.
        /// </summary>
        public void Connect(bool useClipCache)
        {
            try
            {
                // Determine served volumes (excluding FSM shared volumes)
                // and master/backup servers
                string fsm1 = "";
                string fsm2 = "";
                bool isFSM = false;
                // A missing key leaves fsm1 empty, so isFSM stays false and every volume is served
                // by the local connection.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxmeZo Group\MAN");
                if (key != null)
                {
                    fsm1 = (string)key.GetValue("FSM1", "", RegistryValueOptions.None);
                    fsm2 = (string)key.GetValue("FSM2", "", RegistryValueOptions.None);
                    // Only FSM1 decides the mode. An FSM2 value without FSM1 is read but never
                    // used.
                    isFSM = (fsm1.Length > 0);
                    key.Close();
                }

                // Determine all volumes on this computer
                RegistryKey volKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxmeZo Group\MAN\vfs");
                if (volKey != null)
                {
                    // The nested reads mean a gap ends the list. With values 0 and 2 present but 1
                    // missing, only value 0 is used.
                    string vol = (string)volKey.GetValue("0");
                    if (vol != null)
                    {
                        _volumes.Add(vol);
                        vol = (string)volKey.GetValue("1");
                        if (vol != null)
                        {
                            _volumes.Add(vol);
                            vol = (string)volKey.GetValue("2");
                            if (vol != null)
                                _volumes.Add(vol);
                        }
                    }
                    volKey.Close();
                }

                // With no volumes found, no connection is made and _connected stays false.
                if (_volumes.Count > 0)
                {
                    // Working copy, so the first volume can be dropped from the local set while
                    // _volumes keeps the full list.
                    List<string> localVolumes = new List<string>(_volumes);

                    // Create a connection to FSM1
                    if (isFSM)
                    {
                        List<string> iv = new List<string>();
                        iv.Add(_volumes[0]);
                        // Removing index 0 ties the FSM pair to registry value 0. The local
                        // connection then gets values 1 and 2 only.
                        localVolumes.RemoveAt(0);

                        // Both FSM connections receive this same NoticeCache instance, so master
                        // and backup share one notice store.
                        NoticeCache noticeCache = new NoticeCache();
                        MetadataConnection conMaster = new MetadataConnection();
                        MetadataConnection conBackup = null;
                        conMaster.Connect(fsm1, iv, noticeCache, useClipCache);
                        _connectionList.Add(conMaster);

                        // Create a connection to FSM2 if it was specified
                        if (fsm2.Length > 0)
                        {
                            conBackup = new MetadataConnection();
                            conBackup.Connect(fsm2, iv, noticeCache, useClipCache);
                            _connectionList.Add(conBackup);
                        }

                        // Blocks until one of the pair is primary. The local connection below is
                        // therefore built only after the FSM side is usable, and an error here
                        // skips it.
                        WaitForConnection(conMaster, conBackup);
                    }

                    // Create a connection to the local server
                    if (localVolumes.Count > 0)
                    {
                        NoticeCache noticeCache = new NoticeCache();
                        MetadataConnection connection = new MetadataConnection();
                        // Dns.GetHostName names this machine, so the remaining volumes are served
                        // by a server on the same computer.
                        connection.Connect(Dns.GetHostName(), localVolumes, noticeCache, useClipCache);
                        _connectionList.Add(connection);
                        WaitForConnection(connection, null);
                    }

                    // Set only after every WaitForConnection call has returned; an exception above
                    // leaves it false.
                    _connected = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a registry value that is not a string, is wrapped and
                // turned into a COM error. Connections added before the failure stay in
                // _connectionList.
                MetadataException exc = new MetadataException(ex);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.Connect {0}", useClipCache);
                exc.ThrowComError();
            }

            // Start the abandoned delegate cleanup thread
            try
            {
                // Started whether or not connections were made. With _connected still false, the
                // thread's loop condition fails at once and it exits without doing any work.
                _abandonedDelegateThread = new Thread(new ThreadStart(this.RunAbandonedDelegateCleanup));
                _abandonedDelegateThread.Start();
            }
            catch (ThreadStartException ex)
            {
                // A ThreadStartException is rethrown as is rather than converted to a COM error.
                throw ex;
            }
        }

        public delegate void CreateAssetDelegate(string clientId, string assetPath, string xml, out Exception err);
        /// <summary>
        /// Routes by assetPath and forwards the XML description unchanged. It returns nothing, so
        /// success is simply returning without a COM error.
        /// </summary>
        public void CreateAsset(string clientId, string assetPath, string xml)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(assetPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                CreateAssetDelegate del = new CreateAssetDelegate(primary.CreateAsset);
                // The XML travels as a plain string argument; the shape of that XML is decided by
                // the connection and server side.
                IAsyncResult aResult = del.BeginInvoke(clientId, assetPath, xml, out err,
                    null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    CreateAsset(clientId, assetPath, xml);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    CreateAsset(clientId, assetPath, xml);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("CreateAsset(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.CreateAsset");
                exc.ThrowComError();
            }
        }


        public delegate void CreateBinDelegate(string clientId, string binPath, out Exception err);
        /// <summary>
        /// Keyed by the new bin's path. Its prefix through the colon must name a volume that some
        /// connection is assigned, or GetPrimaryConnection raises an error.
        /// </summary>
        public void CreateBin(string clientId, string binPath)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(binPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                CreateBinDelegate del = new CreateBinDelegate(primary.CreateBin);
                IAsyncResult aResult = del.BeginInvoke(clientId, binPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    CreateBin(clientId, binPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    CreateBin(clientId, binPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("CreateBin(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.CreateBin");
                exc.ThrowComError();
            }
        }

        public delegate void DeleteAssetDelegate(string clientId, string assetPath, out Exception err);
        /// <summary>
        /// Same retry shape as AddNotice, but each wait is given LongTimeout. The method then pads
        /// its own run time to at least MinDeleteTs.
        /// </summary>
        public void DeleteAsset(string clientId, string assetPath)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(assetPath, out primary, out backup);

            // Timing starts after GetPrimaryConnection, so the wait for a primary does not count
            // toward the 100 ms floor.
            DateTime start = DateTime.Now;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                DeleteAssetDelegate del = new DeleteAssetDelegate(primary.DeleteAsset);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    LongTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    DeleteAsset(clientId, assetPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    DeleteAsset(clientId, assetPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("DeleteAsset(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.DeleteAsset");
                exc.ThrowComError();
            }

            // Example: a delete answered in 30 ms sleeps another 70 ms, while one taking 100 ms or
            // more returns at once. After a recursive re-issue, the inner call has already padded,
            // so the outer elapsed time is past the floor.
            TimeSpan tsResponse = DateTime.Now - start;
            if (tsResponse.TotalMilliseconds < MinDeleteTs)
                Thread.Sleep(MinDeleteTs - (int)tsResponse.TotalMilliseconds);
        }

        public delegate void DeleteAttachmentDelegate(string clientId, string assetId, string extensionId, out Exception err);
        /// <summary>
        /// Routes by volume and sends clientId, assetId and attachmentId. The delegate names its
        /// third parameter extensionId, and attachmentId is passed in that position.
        /// </summary>
        public void DeleteAttachment(string clientId, string volume, string assetId, string attachmentId)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                DeleteAttachmentDelegate del = new DeleteAttachmentDelegate(primary.DeleteAttachment);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, attachmentId,  out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    DeleteAttachment(clientId, volume, assetId, attachmentId);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    DeleteAttachment(clientId, volume, assetId, attachmentId);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                // The message quotes assetId rather than the attachment or volume.
                string description = string.Format("DeleteAttachment(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.DeleteAttachment");
                exc.ThrowComError();
            }
        }

        public delegate void DeleteBinDelegate(string clientId, string binPath, out Exception err);
        /// <summary>
        /// Keyed by the bin path and, unlike DeleteAsset, waits with NormalTimeout and adds no
        /// minimum duration.
        /// </summary>
        public void DeleteBin(string clientId, string binPath)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(binPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                DeleteBinDelegate del = new DeleteBinDelegate(primary.DeleteBin);
                IAsyncResult aResult = del.BeginInvoke(clientId, binPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    DeleteBin(clientId, binPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    DeleteBin(clientId, binPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("DeleteBin(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.DeleteBin");
                exc.ThrowComError();
            }
        }

        public delegate void DeleteFilesDelegate(string clientId, string assetId, object fileList, out Exception err);
        /// <summary>
        /// fileList is an untyped object passed straight through to the connection, so its accepted
        /// shape is whatever MetadataConnection.DeleteFiles handles. Routing uses the volume
        /// argument only.
        /// </summary>
        public void DeleteFiles(string clientId, string volume, string assetId, object fileList)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                DeleteFilesDelegate del = new DeleteFilesDelegate(primary.DeleteFiles);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, fileList, out err,
                    null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    DeleteFiles(clientId, volume, assetId, fileList);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    DeleteFiles(clientId, volume, assetId, fileList);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("DeleteFiles(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.DeleteFiles");
                exc.ThrowComError();
            }
        }

        /// <summary>
        /// Tears everything down. It clears _connected so the cleanup thread ends, waits for that
        /// thread, then disconnects and forgets every connection and volume.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Clearing the flag first makes the cleanup loop exit at its next check. The poll
                // below then waits in 100 ms steps until the thread is gone, which covers its
                // current 500 ms sleep.
                _connected = false;
                while (_abandonedDelegateThread != null && _abandonedDelegateThread.IsAlive)
                    Thread.Sleep(MinDeleteTs);

                lock (_connectionLock)
                {
                    // Each connection is disconnected while holding _connectionLock. Lookups from
                    // other threads wait until the list is empty and then find no server.
                    foreach (MetadataConnection con in _connectionList)
                        con.Disconnect();

                    // After this, GetVolumes reports nothing until the next Connect or ConnectEx.
                    // Results still queued in _abandonedDelegateList are left there.
                    _volumes.Clear();
                    _connectionList.Clear();
                }
            }
            catch (Exception ex)
            {
                MetadataException exc = new MetadataException(ex);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.Disconnect");
                exc.ThrowComError();
            }
        }

        /// <summary>
        /// Removes only the connections assigned to the given volumes, accepting either one volume
        /// string or a string array. Any other argument type fails the cast, and a null argument
        /// fails the GetType call. Both end up in the catch block as a COM error.
        /// </summary>
        public void DisconnectEx(object volumes)
        {
            try
            {
                List<string> removeVols = new List<string>();
                // An exact type test. A string array or anything else falls to the cast below.
                if (volumes.GetType() == typeof(string))
                {
                    string volume = (string)volumes;
                    removeVols.Add(volume);
                    LogAccess.LogMsg("DisconnectEx: Removing '{0}'", volume);
                }
                else
                {
                    removeVols.AddRange((string[])volumes);
                }

                List<MetadataConnection> connectionsToRemove = new List<MetadataConnection>();

                int remainingConnections = 0;
                lock (_connectionLock)
                {
                    foreach (MetadataConnection con in _connectionList)
                    {
                        foreach (string vol in removeVols)
                        {
                            // A master and its backup are both assigned the volume, so both are
                            // collected for removal.
                            if (con.IsAssignedVolume(vol))
                            {
                                connectionsToRemove.Add(con);
                                // Removes at most one matching _volumes entry per matching
                                // connection, compared case-insensitively and scanning from the
                                // end.
                                for (int ii = _volumes.Count - 1; ii >= 0; --ii)
                                {
                                    if (string.Compare(_volumes[ii], vol, true) == 0)
                                    {
                                        _volumes.RemoveAt(ii);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Removal happens after the scan, because changing _connectionList inside its
                    // own foreach would throw.
                    foreach (MetadataConnection con in connectionsToRemove)
                        _connectionList.Remove(con);

                    // Determine how many connections remain
                    remainingConnections = _connectionList.Count;
                }

                // Disconnect runs outside the lock, so other threads can still resolve connections
                // for the remaining volumes while these close.
                foreach (MetadataConnection con in connectionsToRemove)
                    con.Disconnect();

                // Losing the last connection stops the cleanup thread the same way Disconnect
                // does. A later ConnectEx then sees _connected false and starts a new thread.
                if (remainingConnections == 0)
                {
                    _connected = false;
                    while (_abandonedDelegateThread != null && _abandonedDelegateThread.IsAlive)
                        Thread.Sleep(MinDeleteTs);
                }
            }
            catch (Exception ex)
            {
                MetadataException exc = new MetadataException(ex);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.Disconnect");
                exc.ThrowComError();
            }
        }

        /// <summary>
        /// ToArray returns a new string array, so changes a COM caller makes to it do not touch the
        /// proxy's list.
        /// </summary>
        public object GetVolumes()
        {
            return _volumes.ToArray();
        }

        /// <summary>
        /// True when some connection assigned to the volume reports IsPrimary. A volume served only
        /// by connections that are not primary yields false, since IsConnected is not consulted.
        /// </summary>
        public bool IsServerConnected(string volume)
        {
            bool ret = false;
            lock (_connectionLock)
            {
                foreach (MetadataConnection con in _connectionList)
                {
                    if (con.IsAssignedVolume(volume) && con.IsPrimary)
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        public delegate void ModifyAssetDelegate(string clientId, string assetId, string assetPath,
            uint openFlags, string xml, object noticeList, out Exception err);
        /// <summary>
        /// Routed by the volume argument, while assetPath, openFlags, the XML and the notice list
        /// are all forwarded. The timeout message quotes assetPath even though the volume chose the
        /// connection.
        /// </summary>
        public void ModifyAsset(string clientId, string volume, string assetId, string assetPath,
            uint openFlags, string xml, object noticeList)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                ModifyAssetDelegate del = new ModifyAssetDelegate(primary.ModifyAsset);
                // noticeList is an untyped object forwarded as is, alongside the open flags.
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, assetPath, openFlags, xml,
                    noticeList, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ModifyAsset(clientId, volume, assetId, assetPath, openFlags, xml, noticeList);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ModifyAsset(clientId, volume, assetId, assetPath, openFlags, xml, noticeList);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("ModifyAsset(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.ModifyAsset");
                exc.ThrowComError();
            }
        }

        public delegate void MoveAssetDelegate(string clientId, string assetId, string newBinId, string newAssetPath, out Exception err);
        /// <summary>
        /// Routed by the source volume rather than newAssetPath, so the server for the asset's
        /// current volume carries out the move. The timeout message quotes the destination path.
        /// </summary>
        public void MoveAsset(string clientId, string volume, string assetId, string newBinId,
            string newAssetPath)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                MoveAssetDelegate del = new MoveAssetDelegate(primary.MoveAsset);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, newBinId, newAssetPath,
                    out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    MoveAsset(clientId, volume, assetId, newBinId, newAssetPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    MoveAsset(clientId, volume, assetId, newBinId, newAssetPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("MoveAsset(): timed out for '{0}'", newAssetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.MoveAsset");
                exc.ThrowComError();
            }
        }

        public delegate void MoveBinDelegate(string clientId, string binPath, string newPath, out Exception err);
        /// <summary>
        /// Routed by the current bin path, not by newPath, so the bin's present volume picks the
        /// connection.
        /// </summary>
        public void MoveBin(string clientId, string binPath, string newPath)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(binPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                MoveBinDelegate del = new MoveBinDelegate(primary.MoveBin);
                IAsyncResult aResult = del.BeginInvoke(clientId, binPath, newPath, out err,
                    null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    MoveBin(clientId, binPath, newPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    MoveBin(clientId, binPath, newPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("MoveBin(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.MoveBin");
                exc.ThrowComError();
            }
        }

        public delegate string OpenAssetDelegate(string clientId, string assetPath, uint openFlags, out bool readWrite, out Exception err);
        /// <summary>
        /// Returns the server's string and sets readWrite. Both start as empty and false so every
        /// exit path has assigned them, as C# requires for out parameters.
        /// </summary>
        public string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite)
        {
            string ret = "";
            readWrite = false;
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(assetPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                OpenAssetDelegate del = new OpenAssetDelegate(primary.OpenAsset);
                // readWrite passed to BeginInvoke only fills the out slot of the signature. The
                // value the caller sees is the one EndInvoke writes.
                IAsyncResult aResult = del.BeginInvoke(clientId, assetPath, openFlags,
                    out readWrite, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    // EndInvoke writes readWrite and err together with the returned string.
                    ret = del.EndInvoke(out readWrite, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    // The re-issued call assigns readWrite again, so the caller gets the new
                    // primary's answer.
                    ret = OpenAsset(clientId, assetPath, openFlags, out readWrite);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = OpenAsset(clientId, assetPath, openFlags, out readWrite);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("OpenAsset(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.OpenAsset");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate object ReadAttachmentDelegate(string clientId, string assetId, string extensionId, out bool valid, out Exception err);
        /// <summary>
        /// The object and valid come back together from the connection. Both keep their defaults,
        /// null and false, unless an attempt completes.
        /// </summary>
        public object ReadAttachment(string clientId, string volume, string assetId, string attachmentId, out bool valid)
        {
            object ret = null;
            valid = false;
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                ReadAttachmentDelegate del = new ReadAttachmentDelegate(primary.ReadAttachment);
                // attachmentId fills the extensionId position of the delegate, and the out
                // arguments are placeholders until EndInvoke.
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, attachmentId, out valid, out err,null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out valid, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = ReadAttachment(clientId, volume, assetId, attachmentId, out valid);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = ReadAttachment(clientId, volume, assetId, attachmentId, out valid);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("ReadAttachment(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.ReadAttachment");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate object ReadThumbnailDelegate(string clientId, string assetId, string assetPath, out bool valid, out Exception err);
        /// <summary>
        /// Routed by volume yet forwards both assetId and assetPath. valid and the returned object
        /// come from the same EndInvoke.
        /// </summary>
        public object ReadThumbnail(string clientId, string volume, string assetId, string assetPath, out bool valid)
        {
            object ret = null;
            valid = false;
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                ReadThumbnailDelegate del = new ReadThumbnailDelegate(primary.ReadThumbnail);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, assetPath, out valid, out err,
                    null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out valid, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = ReadThumbnail(clientId, volume, assetId, assetPath, out valid);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = ReadThumbnail(clientId, volume, assetId, assetPath, out valid);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                // The timeout text quotes assetPath, not the volume used for routing.
                string description = string.Format("ReadThumbnail(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.ReadThumbnail");
                exc.ThrowComError();
            }
            return ret;
        }

        /// <summary>
        /// Shorthand for RegisterClientEx with an empty domain and encrypted set to false, so it
        /// also creates a new client id.
        /// </summary>
        public string RegisterClient(string machine, string name, string password)
        {
            return RegisterClientEx(machine, name, password, "", false);
        }

        public delegate void RenameAssetDelegate(string clientId, string assetId, string newName, out Exception err);
        /// <summary>
        /// Acts on assetId on the volume's server. newName is forwarded unchanged, and the timeout
        /// message quotes assetId.
        /// </summary>
        public void RenameAsset(string clientId, string volume, string assetId, string newName)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                RenameAssetDelegate del = new RenameAssetDelegate(primary.RenameAsset);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, newName, out err,null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    RenameAsset(clientId, volume, assetId, newName);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    RenameAsset(clientId, volume, assetId, newName);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("RenameAsset(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.RenameAsset");
                exc.ThrowComError();
            }
        }

        public delegate void RenameBinDelegate(string clientId, string binPath, string newName, out Exception err);
        /// <summary>
        /// Routed by the existing bin path. newName is sent as given, and any validation is left to
        /// the connection and server.
        /// </summary>
        public void RenameBin(string clientId, string binPath, string newName)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(binPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                RenameBinDelegate del = new RenameBinDelegate(primary.RenameBin);
                IAsyncResult aResult = del.BeginInvoke(clientId, binPath, newName, out err,
                    null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    RenameBin(clientId, binPath, newName);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    RenameBin(clientId, binPath, newName);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("RenameBin(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.RenameBin");
                exc.ThrowComError();
            }
        }

        public delegate void RevokeClientDelegate(string clientId, out Exception err);
        /// <summary>
        /// Calls every primary connection synchronously, on a snapshot taken by GetConnectionList,
        /// with no timeout or retry. The err each call sets is not examined, so a failing server
        /// does not stop the rest.
        /// </summary>
        public void RevokeClient(string clientId)
        {
            Exception err;
            List<MetadataConnection> connections = GetConnectionList();
            foreach (MetadataConnection connection in connections)
            {
                if (connection.IsPrimary)
                {
                    RevokeClientDelegate del = new RevokeClientDelegate(connection.RevokeClient);
                    del(clientId, out err);
                }
            }
            // Clears only the local snapshot; _connectionList is untouched.
            connections.Clear();
        }

        public delegate void WriteAttachmentDelegate(string clientId, string assetId, string extensionId, object data, out Exception err);
        /// <summary>
        /// Routes by volume. data is an untyped object forwarded unchanged, with attachmentId in
        /// the delegate's extensionId position.
        /// </summary>
        public void WriteAttachment(string clientId, string volume, string assetId, string attachmentId, object data)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                WriteAttachmentDelegate del = new WriteAttachmentDelegate(primary.WriteAttachment);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, attachmentId, data, out err,
                    null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    WriteAttachment(clientId, volume, assetId, attachmentId, data);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    WriteAttachment(clientId, volume, assetId, attachmentId, data);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("WriteAttachment(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.WriteAttachment");
                exc.ThrowComError();
            }
        }        

        public delegate void WriteThumbnailDelegate(string clientId, string assetId, object image, out Exception err);
        /// <summary>
        /// image is forwarded as an untyped object. Routing is by volume, and the timeout message
        /// quotes assetId.
        /// </summary>
        public void WriteThumbnail(string clientId, string volume, string assetId, object image)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(volume, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                WriteThumbnailDelegate del = new WriteThumbnailDelegate(primary.WriteThumbnail);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, image, out err, 
                    null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    WriteThumbnail(clientId, volume, assetId, image);
                    break;
                }
                else if (result == WaitResult.WaitFailover) 
                {
                    AbandonDelegate(aResult);
                    WriteThumbnail(clientId, volume, assetId, image);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("WriteThumbnail(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.WriteThumbnail");
                exc.ThrowComError();
            }
        }

        /// <summary>
        /// Adds connections for caller-chosen servers. serverName1 becomes the first connection and
        /// serverName2, when non-empty, the second, both assigned the given volumes and sharing one
        /// NoticeCache. A single volume string is skipped if _volumes already holds it, compared
        /// case-insensitively. Example: passing one volume that is already served leaves
        /// localVolumes empty, so no connection is made.
        /// </summary>
        public void ConnectEx(string serverName1, string serverName2, object volumes, bool useClipCache)
        {
            try
            {
                List<string> localVolumes = new List<string>();
                lock (_connectionLock)
                {
                    // The check and the add happen under the same lock, so two concurrent calls
                    // with one volume string cannot both add it.
                    if (volumes.GetType() == typeof(string))
                    {
                        // Determine if this volume has already been served by this computer
                        bool volExists = false;
                        string volume = (string)volumes;
                        foreach (string vol in _volumes)
                        {
                            if (string.Compare(vol, volume, true) == 0)
                            {
                                volExists = true;
                                break;
                            }
                        }

                        if (!volExists)
                        {
                            localVolumes.Add(volume);
                            _volumes.Add(volume);
                            LogAccess.LogMsg("ConnectEx: Adding '{0}'", volume);
                        }
                    }
                    else
                    {
                        // Array entries are appended without the duplicate check used for a single
                        // string.
                        foreach (string vol in (string[])volumes)
                        {
                            localVolumes.Add(vol);
                            _volumes.Add(vol);
                        }
                    }
                }

                if (localVolumes.Count > 0)
                {
                    NoticeCache noticeCache = new NoticeCache();
                    MetadataConnection conMaster = new MetadataConnection();

                    MetadataConnection conBackup = null;
                    // Connect runs outside the lock. Each connection joins the list only after its
                    // own Connect returns.
                    conMaster.Connect(serverName1, localVolumes, noticeCache, useClipCache);
                    lock (_connectionLock)
                        _connectionList.Add(conMaster);

                    // Create a connection to the second server if it was specified
                    if (serverName2 != null && serverName2.Length > 0)
                    {
                        conBackup = new MetadataConnection();
                        conBackup.Connect(serverName2, localVolumes, noticeCache, useClipCache);
                        lock (_connectionLock)
                            _connectionList.Add(conBackup);
                    }

                    // Both connections are already in _connectionList while this waits, so other
                    // calls can find them before either is primary. In that gap,
                    // GetPrimaryConnection polls for up to about 20 seconds.
                    WaitForConnection(conMaster, conBackup);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the same entry-point text as Connect, with the
                // useClipCache flag.
                MetadataException exc = new MetadataException(ex);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.Connect {0}", useClipCache);
                exc.ThrowComError();
            }

            // Start the abandoned delegate cleanup thread
            try
            {
                // Starts the cleanup thread only when _connected was false, that is on the first
                // connect since the last full disconnect. _connected is set after Start, so a
                // failed start leaves it false.
                if (!_connected)
                {
                    _abandonedDelegateThread = new Thread(new ThreadStart(this.RunAbandonedDelegateCleanup));
                    _abandonedDelegateThread.Start();
                    _connected = true;
                }
            }
            catch (ThreadStartException ex)
            {
                throw ex;
            }
        }

        public delegate string GetAccessRulesDelegate(string clientId, string path, out Exception err);
        /// <summary>
        /// Routed by path and returns the server's rules as a string, empty until an attempt
        /// succeeds.
        /// </summary>
        public string GetAccessRules(string clientId, string path)
        {
            string ret = "";
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(path, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                GetAccessRulesDelegate del = new GetAccessRulesDelegate(primary.GetAccessRules);
                IAsyncResult aResult = del.BeginInvoke(clientId, path, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetAccessRules(clientId, path);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetAccessRules(clientId, path);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetAccessRules(): timed out for '{0}'", path);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetAccessRules");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate void RegisterClientDelegate(string machine, string name, string password, string domain, bool encrypted, string clientId, out Exception err);
        /// <summary>
        /// Creates one new GUID and registers it on every connection currently reporting primary,
        /// so the same id is known to each such server. Example: with a local connection and an FSM
        /// master both primary, the register call runs twice with one id, and a backup that is not
        /// primary is skipped.
        /// </summary>
        public string RegisterClientEx(string machine, string name, string password, string domain, bool encrypted)
        {
            string clientId = Guid.NewGuid().ToString();
            Exception err;
            List<MetadataConnection> serverConnections = GetConnectionList();
            foreach (MetadataConnection connection in serverConnections)
            {
                if (connection.IsPrimary)
                {
                    RegisterClientDelegate del = new RegisterClientDelegate(connection.RegisterClient);
                    // A direct synchronous invoke, with no WaitForDelegate timeout or retry,
                    // unlike the forwarded calls.
                    del(machine, name, password, domain, encrypted, clientId, out err);
                    // An error from any server is wrapped and raised. Servers already visited keep
                    // the registration.
                    if (err != null)
                    {
                        MetadataException exc = new MetadataException(err);
                        exc.LogError();
                        exc.LogEntryPoint("MetadataProxy.RegisterClientEx");
                        exc.ThrowComError();
                    }
                }
            }
            serverConnections.Clear();
            return clientId;
        }

        /// <summary>
        /// Same loop as RegisterClientEx, but it sends the caller's existing clientId instead of
        /// making a new one.
        /// </summary>
        public void ReregisterClient(string clientId, string machine, string name, string password, string domain, bool encrypted)
        {
            Exception err;
            List<MetadataConnection> serverConnections = GetConnectionList();
            foreach (MetadataConnection connection in serverConnections)
            {
                if (connection.IsPrimary)
                {
                    RegisterClientDelegate del = new RegisterClientDelegate(connection.RegisterClient);
                    del(machine, name, password, domain, encrypted, clientId, out err);
                    if (err != null)
                    {
                        MetadataException exc = new MetadataException(err);
                        exc.LogError();
                        exc.LogEntryPoint("MetadataProxy.ReregisterClient");
                        exc.ThrowComError();
                    }
                }
            }
            serverConnections.Clear();
        }

        public delegate void SetAccessRulesDelegate(string clientId, string path, string rulesXml, out Exception err);
        /// <summary>
        /// Routed by path. rulesXml is forwarded unchanged and is the counterpart of the string
        /// GetAccessRules returns.
        /// </summary>
        public void SetAccessRules(string clientId, string path, string rulesXml)
        {
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(path, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                SetAccessRulesDelegate del = new SetAccessRulesDelegate(primary.SetAccessRules);
                IAsyncResult aResult = del.BeginInvoke(clientId, path, rulesXml,
                    out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    SetAccessRules(clientId, path, rulesXml);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    SetAccessRules(clientId, path, rulesXml);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("SetAccessRules(): timed out for '{0}'", path);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.SetAccessRules");
                exc.ThrowComError();
            }
        }

        public delegate bool VerifyPermissionDelegate(string clientId, string path, Permissions permission, out Exception err);
        /// <summary>
        /// Routed by path and returns the server's answer for the given permission. ExcludeResults
        /// calls this once per bin, so each call there is a full round trip through the retry
        /// logic.
        /// </summary>
        public bool VerifyPermission(string clientId, string path, Permissions permission)
        {
            bool ret = false;
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(path, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                VerifyPermissionDelegate del = new VerifyPermissionDelegate(primary.VerifyPermission);
                IAsyncResult aResult = del.BeginInvoke(clientId, path, permission, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = VerifyPermission(clientId, path, permission);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = VerifyPermission(clientId, path, permission);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("VerifyPermission(): timed out for '{0}'", path);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.VerifyPermission");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate string GetAssetStateDelegate(string clientId, string assetId, string assetPath, uint flags, out Exception err);
        /// <summary>
        /// Routed by assetPath, although assetId and flags are also sent. Returns the server
        /// string, empty until an attempt succeeds.
        /// </summary>
        public string GetAssetState(string clientId, string assetId, string assetPath, uint flags)
        {
            string ret = "";
            Exception err;
            MetadataConnection backup;
            MetadataConnection primary;
            GetPrimaryConnection(assetPath, out primary, out backup);

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                GetAssetStateDelegate del = new GetAssetStateDelegate(primary.GetAssetState);
                IAsyncResult aResult = del.BeginInvoke(clientId, assetId, assetPath, flags, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetAssetState(clientId, assetId, assetPath, flags);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetAssetState(clientId, assetId, assetPath, flags);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetAssetState(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetAssetState");
                exc.ThrowComError();
            }
            return ret;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Queues an unfinished asynchronous call for RunAbandonedDelegateCleanup, which calls
        /// EndInvoke once it completes. Queuing does not cancel the call on its worker thread.
        /// </summary>
        private void AbandonDelegate(IAsyncResult aResult)
        {
            lock (_abandonedDelegateList)
            {
                _abandonedDelegateList.Add(aResult);
            }
        }

        /// <summary>
        /// Copies _connectionList under the lock, so callers can iterate and call into connections
        /// without holding _connectionLock and without being affected by later list changes.
        /// </summary>
        private List<MetadataConnection> GetConnectionList()
        {
            List<MetadataConnection> ret;
            lock (_connectionLock)
            {
                ret = new List<MetadataConnection>(_connectionList.Count);
                foreach (MetadataConnection connection in _connectionList)
                {
                    ret.Add(connection);
                }
            }
            return ret;
        }

        /// <summary>
        /// Finds the non-primary partner for a path's volume without waiting. The volume is the
        /// text through the first colon, or the whole path. backup stays null when one connection
        /// serves the volume or when both or neither report primary; no match raises an error.
        /// </summary>
        private void GetBackupConnection(string path, out MetadataConnection backup)
        {
            backup = null;

            string vol = "";
            int ii = path.IndexOf(':');
            if (ii == -1)
                vol = path;
            else
                vol = path.Substring(0, ii + 1);

            int volCount = 0;
            // Sized for a master and backup, so the lookup assumes no more than two connections
            // share a volume.
            MetadataConnection[] connections = new MetadataConnection[2];
            lock (_connectionLock)
            {
                foreach (MetadataConnection connection in _connectionList)
                {
                    if (connection.IsAssignedVolume(vol))
                        connections[volCount++] = connection;
                }
            }

            if (volCount == 0)
            {
                string description = string.Format("Could not find server for volume '{0}'", vol);
                MetadataException exc = new MetadataException(description, -2147200509);
                exc.LogEntryPoint("MetadataProxy.GetBackupConnection");
                exc.ThrowComError();
            }
            else if (volCount == 2)
            {
                if (connections[0].IsPrimary && !connections[1].IsPrimary)
                {
                    backup = connections[1];
                }
                else if (!connections[0].IsPrimary && connections[1].IsPrimary)
                {
                    backup = connections[0];
                }
            }
        }

        /// <summary>
        /// Maps a path to its volume and picks the primary and optional backup among the
        /// connections assigned to it. It polls once a second, up to 20 times, while the primary
        /// role is undecided. An empty path matches any connection that is not remote, which is how
        /// the cache calls reach the local server.
        /// </summary>
        private void GetPrimaryConnection(string path, out MetadataConnection primary,
            out MetadataConnection backup)
        {
            primary = null;
            backup = null;

            string vol = "";
            // Example: 'v1:bin/a' gives 'v1:', 'v1' stays 'v1', and an empty path leaves vol
            // empty.
            if (path.Length > 0)
            {
                int ii = path.IndexOf(':');
                if (ii == -1)
                    vol = path;
                else
                {
                    vol = path.Substring(0, ii + 1);
                    // Only the volume prefix is normalised; text after the colon was already cut
                    // off by Substring.
                    vol = vol.Replace('\\', '/');
                }
            }

            int volCount = 0;
            MetadataConnection[] connections = new MetadataConnection[2];
            lock (_connectionLock)
            {
                foreach (MetadataConnection connection in _connectionList)
                {
                    // For an empty vol, IsAssignedVolume is still tried first, then any non-remote
                    // connection is accepted.
                    if (connection.IsAssignedVolume(vol) || (string.IsNullOrEmpty(vol) && !connection.IsRemote()))
                        connections[volCount++] = connection;
                }
            }

            // No matching connection means the path names a volume this proxy does not serve.
            if (volCount == 0)
            {
                string description = string.Format("Could not find server for volume '{0}'", vol);
                MetadataException exc = new MetadataException(description, -2147200509);
                exc.LogEntryPoint("MetadataProxy.GetPrimaryConnection");
                exc.ThrowComError();
            }
            else if (volCount == 1)
            {
                bool foundPrimary = false;
                // A single connection is re-checked until it reports primary. After 20 one-second
                // sleeps, the error message quotes its server name rather than the volume.
                for (int ii = 0; ii < MaxReconnectRetries; ++ii)
                {
                    if (connections[0].IsPrimary)
                    {
                        primary = connections[0];
                        foundPrimary = true;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(ReconnectTimeout);
                    }
                }

                if (!foundPrimary)
                {
                    string description = string.Format("Could not find primary server for volume '{0}'", connections[0].ServerName);
                    MetadataException exc = new MetadataException(description, -2147200509);
                    exc.LogEntryPoint("MetadataProxy.GetPrimaryConnection");
                    exc.ThrowComError();
                }
            }
            else
            {
                bool foundPrimary = false;
                // With a pair, exactly one must be primary. Both primary or neither counts as
                // undecided and is polled again, so a pair that stays that way fails after about
                // 20 seconds.
                for (int ii = 0; ii < MaxReconnectRetries; ++ii)
                {
                    if (connections[0].IsPrimary && !connections[1].IsPrimary)
                    {
                        primary = connections[0];
                        // The other connection becomes the backup that WaitForDelegate and
                        // ProcessDelegateReturn use for failover.
                        backup = connections[1];
                        foundPrimary = true;
                        break;
                    }
                    else if (!connections[0].IsPrimary && connections[1].IsPrimary)
                    {
                        primary = connections[1];
                        backup = connections[0];
                        foundPrimary = true;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(ReconnectTimeout);
                    }
                }

                if (!foundPrimary)
                {
                    string description = string.Format("Cannot determine which server is primary for volume '{0}'", vol);
                    MetadataException exc = new MetadataException(description, -2147200509);
                    exc.LogEntryPoint("MetadataProxy.GetPrimaryConnection");
                    exc.ThrowComError();
                }
            }
        }

        // Reconnects to the primary server if the previous primary failed. Returns false if the
        // command needs to be retried. Returns true if the attempt was successful or has failed
        // (reconnection failed). 
        private bool ProcessDelegateReturn(MetadataConnection primary, MetadataConnection backup,
            IAsyncResult aResult, Exception err)
        {
            // A null err leaves ret true, ending the caller's loop with the values EndInvoke
            // produced.
            bool ret = true;
            if (err != null)
            {
                // An exact type test: a MetadataException goes to ThrowComError with no reconnect
                // attempt. A subclass of it takes the connection-failure branch instead.
                if (err.GetType() == typeof(MetadataException))
                {
                    // This is the same code the proxy's own timeouts use. Matching it only adds a
                    // log line naming the delegate type; the error is then raised like any other.
                    if (((MetadataException)err).InnerError == -2147200430)
                    {
                        // AsyncState holds the delegate, so ToString gives its full nested type
                        // name. Stripping the namespace leaves text such as
                        // MetadataProxy+AddNoticeDelegate for the log.
                        string cmd = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.", "");
                        LogAccess.LogMsg("**** {0}: Called into the wrong server", cmd);
                    }
                    ((MetadataException)err).ThrowComError();
                }
                else
                {
                    // Without a backup there is nowhere to fail over. The primary is marked failed
                    // and a COMException carrying the original message and inner exception is
                    // thrown.
                    if (backup == null)
                    {
                        string cmd = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.", "");
                        LogAccess.LogMsg("{0}: '{1}'", cmd, err.Message);
                        primary.FailConnection();
                        throw new COMException(err.Message, err.InnerException);
                    }
                    else
                    {
                        string cmd = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.", "");
                        // Polls the backup once a second, up to 20 times, for it to take the
                        // primary role.
                        for (int ii = 0; ii < MaxReconnectRetries; ++ii)
                        {
                            if (backup.IsPrimary)
                            {
                                // Once the backup reports primary, the old primary is failed and
                                // false is returned. The caller then re-issues the call, and
                                // GetPrimaryConnection picks the former backup.
                                LogAccess.LogMsg("{0}: Failing over from '{1}'. '{2}' is the new primary server",
                                    cmd, primary.ServerName, backup.ServerName);
                                primary.FailConnection();
                                ret = false;
                                break;
                            }
                            else
                            {
                                // If the primary is still connected and still primary, the error
                                // was not a lost server, so it is raised immediately rather than
                                // waiting for a failover.
                                if (primary.IsConnected && primary.IsPrimary)
                                    throw new COMException(err.Message, err.InnerException);
                                
                                LogAccess.LogMsg("Failed to reconnect to server {0}. Retrying {1} times.", primary.ServerName, ii + 1);
                                Thread.Sleep(ReconnectTimeout);
                            }
                        }
                    }
                }
            }
            // If 20 polls pass with neither change, ret is still true, and the caller stops with
            // whatever EndInvoke returned.
            return ret;
        }

        /// <summary>
        /// Runs on its own thread while _connected is true and handles at most one queued call
        /// every 500 ms. A completed call has its wait handle closed and EndInvoke called through
        /// the delegate type stored in AsyncState, with outputs discarded. An unfinished one goes
        /// back to the end of the queue. Example: ten completed calls take about five seconds to
        /// drain.
        /// </summary>
        private void RunAbandonedDelegateCleanup()
        {
            while (_connected)
            {
                // Any exception in one pass is swallowed, so the thread keeps running until
                // _connected is cleared.
                try
                {
                    // The sleep comes before the dequeue, so a stop request is noticed only at the
                    // next loop check, after up to 500 ms.
                    Thread.Sleep(500);
                    IAsyncResult aResult = null;
                    lock (_abandonedDelegateList)
                    {
                        if (_abandonedDelegateList.Count > 0)
                        {
                            // Taking from the front and re-adding unfinished results at the back
                            // makes the queue rotate, so one slow call does not hold back
                            // completed ones behind it.
                            aResult = _abandonedDelegateList[0];
                            _abandonedDelegateList.RemoveAt(0);
                        }
                    }

                    if (aResult != null)
                    {
                        // EndInvoke is called only on completed results, so this thread never
                        // blocks on a call that is still running.
                        if (aResult.IsCompleted)
                        {
                            // The wait handle is closed first. EndInvoke still returns the
                            // outputs, which are discarded along with err.
                            aResult.AsyncWaitHandle.Close();
                            Exception err;
                            // The dispatch covers only the delegate types listed below. A
                            // completed result with any other state type is dequeued with only its
                            // wait handle closed.
                            if (aResult.AsyncState.GetType() == typeof(AddNoticeDelegate))
                            { ((AddNoticeDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(AssetExistsDelegate))
                            { ((AssetExistsDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(BinExistsDelegate))
                            { ((BinExistsDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(CloseAssetDelegate))
                            { ((CloseAssetDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(CreateAssetDelegate))
                            { ((CreateAssetDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(CreateBinDelegate))
                            { ((CreateBinDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(DeleteAssetDelegate))
                            { ((DeleteAssetDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(DeleteAttachmentDelegate))
                            { ((DeleteAttachmentDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(DeleteBinDelegate))
                            { ((DeleteBinDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(DeleteFilesDelegate))
                            { ((DeleteFilesDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(GetAssetStateDelegate))
                            { ((GetAssetStateDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(ModifyAssetDelegate))
                            { ((ModifyAssetDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(MoveAssetDelegate))
                            { ((MoveAssetDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(MoveBinDelegate))
                            { ((MoveBinDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(OpenAssetDelegate))
                            { bool readWrite; ((OpenAssetDelegate)aResult.AsyncState).EndInvoke(out readWrite, out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(ReadAttachmentDelegate))
                            { bool valid; ((ReadAttachmentDelegate)aResult.AsyncState).EndInvoke(out valid, out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(ReadThumbnailDelegate))
                            { bool valid; ((ReadThumbnailDelegate)aResult.AsyncState).EndInvoke(out valid, out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(RenameAssetDelegate))
                            { ((RenameAssetDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(RenameBinDelegate))
                            { ((RenameBinDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(WriteAttachmentDelegate))
                            { ((WriteAttachmentDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(VerifyPermissionDelegate))
                            { ((VerifyPermissionDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }

                            else if (aResult.AsyncState.GetType() == typeof(WriteThumbnailDelegate))
                            { ((WriteThumbnailDelegate)aResult.AsyncState).EndInvoke(out err, aResult); }
                        }
                        else
                        {
                            // Requeued under the list lock, because callers may be adding
                            // abandoned results at the same time.
                            lock (_abandonedDelegateList)
                            {
                                _abandonedDelegateList.Add(aResult);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Blocks until newly connected servers are ready. One connection: wait while it is
        /// pending, pause a second, then require it to be primary. A pair: wait until either is
        /// settled and primary, let clip caching finish, then insist that exactly one is primary
        /// and at least one is connected, only logging a partner that is down.
        /// </summary>
        private void WaitForConnection(MetadataConnection fsm1, MetadataConnection fsm2)
        {
            if (fsm2 == null)
            {
                // Polls every 100 ms with no upper bound while the connection is pending.
                while (fsm1.IsConnectionPending)
                    Thread.Sleep(MinDeleteTs);

                Thread.Sleep(ReconnectTimeout);
                // A lone server that is not primary is an error, since no partner exists to take
                // the role.
                if (!fsm1.IsPrimary)
                {
                    string description = string.Format("Server '{0}' does not think it is primary.", fsm1.ServerName);
                    MetadataException exc = new MetadataException(description, -2147200430);
                    exc.LogEntryPoint("MetadataProxy.WaitForConnection '{0}'", fsm1.ServerName);
                    exc.ThrowComError();
                }
                return;
            }

            bool connected = false;
            while (!connected)
            {
                // 600 polls of 100 ms give about one minute per round. Each failed round logs a
                // message and starts again, so this loop waits indefinitely for one of the pair to
                // become primary.
                for (int ii = 0; ii < 600; ++ii)
                {
                    if (!fsm1.IsConnectionPending && fsm1.IsPrimary)
                    {
                        connected = true;
                        break;
                    }
                    else if (!fsm2.IsConnectionPending && fsm2.IsPrimary)
                    {
                        connected = true;
                        break;
                    }
                    Thread.Sleep(MinDeleteTs);
                }

                if (!connected)
                {
                    LogAccess.LogMsg("Waiting for connection to either '{0}' or '{1}'...",
                        fsm1.ServerName, fsm2.ServerName);
                }
            }

            // Wait for a bit for clip list caching to complete
            Thread.Sleep(ReconnectTimeout);

            // If backup, wait for backup clip list caching to complete. Even if
            // we are primary, some requests (AddNotice) can be serviced by the backup
            if (!fsm1.IsPrimary || !fsm2.IsPrimary)
            {
                // Runs whenever the two are not both primary, which includes the usual case of one
                // primary and one backup. It polls with no upper bound while either connection is
                // still caching clips.
                while (fsm1.IsCachingClips || fsm2.IsCachingClips)
                    Thread.Sleep(MinDeleteTs);
            }

            // Checked after all the waits, so a connection that dropped during caching is still
            // caught here.
            if (!fsm1.IsConnected && !fsm2.IsConnected)
            {
                string description = string.Format("Could not connect to either '{0}' or '{1}'.",
                    fsm1.ServerName, fsm2.ServerName);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogEntryPoint("MetadataProxy.WaitForConnection");
                exc.ThrowComError();
            }

            // Both primary or neither primary raises an error; the two connections remain in
            // _connectionList either way.
            if (fsm1.IsPrimary && fsm2.IsPrimary)
            {
                string description = string.Format("Both servers think they are primary: '{0}', '{1}'",
                    fsm1.ServerName, fsm2.ServerName);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogEntryPoint("MetadataProxy.WaitForConnection");
                exc.ThrowComError();
            }
            else if (!fsm1.IsPrimary && !fsm2.IsPrimary)
            {
                string description = string.Format("Neither server is primary: '{0}', '{1}'",
                    fsm1.ServerName, fsm2.ServerName);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogEntryPoint("MetadataProxy.WaitForConnection");
                exc.ThrowComError();
            }

            // At most one name is logged, because both being down was already an error above.
            if (!fsm1.IsConnected)
                LogAccess.LogMsg("Not connected to backup server '{0}'", fsm1.ServerName);
            else if (!fsm2.IsConnected)
                LogAccess.LogMsg("Not connected to backup server '{0}'", fsm2.ServerName);
        }
        #endregion

        #region IMetadataCache Members
        public delegate void ClientUpdateDelegate(string notice, out Exception err);
        /// <summary>
        /// Uses the empty path, so the local, non-remote connection decides. With UseClipCache the
        /// notice goes to the local cache and no server is called; otherwise it is forwarded with
        /// the usual retries.
        /// </summary>
        public void ClientUpdate(string notice)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
            {
                _dbCacheAccess.ClientUpdate(notice);
                return;
            }

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                ClientUpdateDelegate del = new ClientUpdateDelegate(primary.ClientUpdate);
                IAsyncResult aResult = del.BeginInvoke(notice, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ClientUpdate(notice);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ClientUpdate(notice);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                // These cache calls have no path, so the timeout text names only the method.
                string description = string.Format("ClientUpdate(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.ClientUpdate");
                exc.ThrowComError();
            }
        }

        public delegate void CloseAllResultsDelegate(string clientId, out Exception err);
        /// <summary>
        /// Releases a client's result sets, in the local cache or on the local connection's server
        /// depending on UseClipCache. Routing uses the empty path, as in ClientUpdate.
        /// </summary>
        public void CloseAllResults(string clientId)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
            {
                _dbCacheAccess.CloseAllResults(clientId);
                return;
            }

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                CloseAllResultsDelegate del = new CloseAllResultsDelegate(primary.CloseAllResults);
                IAsyncResult aResult = del.BeginInvoke(clientId, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    CloseAllResults(clientId);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    CloseAllResults(clientId);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("CloseAllResults(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.CloseAllResults");
                exc.ThrowComError();
            }
        }

        public delegate void CloseResultsDelegate(ushort resultCode, out Exception err);
        /// <summary>
        /// Closes one result set by the ushort code that Select and the Enumerate calls return.
        /// Routing by the empty path means the local connection's UseClipCache flag picks cache or
        /// server.
        /// </summary>
        public void CloseResults(ushort resultCode)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
            {
                _dbCacheAccess.CloseResults(resultCode);
                return;
            }

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                CloseResultsDelegate del = new CloseResultsDelegate(primary.CloseResults);
                IAsyncResult aResult = del.BeginInvoke(resultCode, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    CloseResults(resultCode);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    CloseResults(resultCode);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("CloseResults(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.CloseResults");
                exc.ThrowComError();
            }
        }


        public delegate string CreatePathDelegate(string volume, string bin, string name, out Exception err);
        /// <summary>
        /// Always answered by the local cache with no connection lookup, so it does not need a
        /// connection serving the volume.
        /// </summary>
        public string CreatePath(string volume, string bin, string name)
        {
            return _dbCacheAccess.CreatePath(volume, bin, name);
        }

        public delegate void CopyDelegate(string volume, uint flags, out object snapshot, out uint iterCount, out int index, out Exception err);
        /// <summary>
        /// Routed by volume, with no cache branch, so the server is always called. The three
        /// outputs are set to null and zero before the loop because out parameters must be assigned
        /// on every path; a successful EndInvoke or recursive call overwrites them.
        /// </summary>
        public void Copy(string volume, uint flags, out object snapshot, out uint iterCount, out int index)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);

            snapshot = null;
            iterCount = 0;
            index = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                CopyDelegate del = new CopyDelegate(primary.Copy);
                // The out arguments here only complete the BeginInvoke signature. EndInvoke
                // supplies the real snapshot, iterCount and index.
                IAsyncResult aResult = del.BeginInvoke(volume, flags, out snapshot, out iterCount, out index, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out snapshot, out iterCount, out index, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    Copy(volume, flags, out snapshot, out iterCount, out index);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    Copy(volume, flags, out snapshot, out iterCount, out index);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("Copy(): timed out for '{0}'", volume);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.Copy");
                exc.ThrowComError();
            }
        }


        public delegate ushort EnumerateAssetsDelegate(string clientId, string binPath, out int count, out Exception err);
        /// <summary>
        /// Lists a bin's assets and returns a result-set code, with count set alongside it. From
        /// the cache, bins the client may not explore are removed by ExcludeResults, which can
        /// lower count; server results are returned as given.
        /// </summary>
        public ushort EnumerateAssets(string clientId, string binPath, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(binPath, out primary, out backup);
            if (primary.UseClipCache)
            {
                ushort results = _dbCacheAccess.EnumerateAssets(clientId, binPath, out count);
                // ExcludeResults takes binPath to derive the volume used for resolving each bin id
                // back to a path.
                count = ExcludeResults(clientId, binPath, results, count);
                return results;
            }

            count = 0;
            int attempt = 0;
            ushort ret = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                EnumerateAssetsDelegate del = new EnumerateAssetsDelegate(primary.EnumerateAssets);
                IAsyncResult aResult = del.BeginInvoke(clientId, binPath, out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    // Server path: the code and count come straight from EndInvoke, with no
                    // permission filtering in this method.
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = EnumerateAssets(clientId, binPath, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = EnumerateAssets(clientId, binPath, out count);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("EnumerateAssets(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.EnumerateAssets");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate ushort EnumerateBinsDelegate(string clientId, string parentPath, out int count, out Exception err);
        /// <summary>
        /// Like EnumerateAssets, except the cache result is returned without permission filtering.
        /// </summary>
        public ushort EnumerateBins(string clientId, string parentPath, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(parentPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.EnumerateBins(clientId, parentPath, out count);

            count = 0;
            ushort ret = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                EnumerateBinsDelegate del = new EnumerateBinsDelegate(primary.EnumerateBins);
                IAsyncResult aResult = del.BeginInvoke(clientId, parentPath, out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = EnumerateBins(clientId, parentPath, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = EnumerateBins(clientId, parentPath, out count);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("EnumerateBins(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.EnumerateBins");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate ushort EnumerateVolumesDelegate(string clientId, out int count, out Exception err);
        /// <summary>
        /// Uses the empty path, so the local connection's UseClipCache flag picks between cache and
        /// server.
        /// </summary>
        public ushort EnumerateVolumes(string clientId, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.EnumerateVolumes(clientId, out count);

            count = 0;
            ushort ret = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                EnumerateVolumesDelegate del = new EnumerateVolumesDelegate(primary.EnumerateVolumes);
                IAsyncResult aResult = del.BeginInvoke(clientId, out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = EnumerateVolumes(clientId, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = EnumerateVolumes(clientId, out count);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("EnumerateVolumes(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.EnumerateVolumes");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate string GetAssetIdDelegate(string assetPath, out Exception err);
        /// <summary>
        /// Resolves an asset path to its id through the cache or through the server for that path's
        /// volume. ret starts empty and is replaced by the first successful answer.
        /// </summary>
        public string GetAssetId(string assetPath)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(assetPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetAssetId(assetPath);

            string ret = "";
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetAssetIdDelegate del = new GetAssetIdDelegate(primary.GetAssetId);
                IAsyncResult aResult = del.BeginInvoke(assetPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetAssetId(assetPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetAssetId(assetPath);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetAssetId(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetAssetId");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate string GetAssetPathDelegate(string volume, string assetId, out Exception err);
        /// <summary>
        /// Reverse of GetAssetId: routed by volume and looks up the path for assetId. The timeout
        /// text quotes assetId.
        /// </summary>
        public string GetAssetPath(string volume, string assetId)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetAssetPath(volume, assetId);

            string ret = "";
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetAssetPathDelegate del = new GetAssetPathDelegate(primary.GetAssetPath);
                IAsyncResult aResult = del.BeginInvoke(volume, assetId, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetAssetPath(volume, assetId);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetAssetPath(volume, assetId);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetAssetPath(): timed out for '{0}'", assetId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetAssetPath");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate object GetAssetPropertyDelegate(string assetPath, string propertyQuery, out bool valid, out Exception err);
        /// <summary>
        /// propertyQuery is passed through untouched, and valid comes back alongside the object
        /// from whichever backend answers.
        /// </summary>
        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(assetPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetAssetProperty(assetPath, propertyQuery, out valid);

            // valid is set here only on the server path. The cache branch above returns with
            // whatever the cache assigned to it.
            valid = false;
            object ret = null;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetAssetPropertyDelegate del = new GetAssetPropertyDelegate(primary.GetAssetProperty);
                IAsyncResult aResult = del.BeginInvoke(assetPath, propertyQuery, out valid, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out valid, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetAssetProperty(assetPath, propertyQuery, out valid);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetAssetProperty(assetPath, propertyQuery, out valid);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetAssetProperty(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetAssetProperty");
                exc.ThrowComError();
            }

            return ret;
        }

        public delegate string GetBaseDirDelegate(string volume, out Exception err);
        /// <summary>
        /// Routed by volume and answered by the cache or the server, returning the base directory
        /// string the backend reports.
        /// </summary>
        public string GetBaseDir(string volume)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetBaseDir(volume);

            string ret = "";
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetBaseDirDelegate del = new GetBaseDirDelegate(primary.GetBaseDir);
                IAsyncResult aResult = del.BeginInvoke(volume, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetBaseDir(volume);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetBaseDir(volume);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetBaseDir(): timed out for '{0}'", volume);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetBaseDir");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate string GetBinIdDelegate(string binPath, out Exception err);
        /// <summary>
        /// Routed by bin path; the cache answers directly when the resolved connection uses the
        /// clip cache.
        /// </summary>
        public string GetBinId(string binPath)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(binPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetBinId(binPath);

            string ret = "";
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetBinIdDelegate del = new GetBinIdDelegate(primary.GetBinId);
                IAsyncResult aResult = del.BeginInvoke(binPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetBinId(binPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetBinId(binPath);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetBinId(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetBinId");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate string GetBinPathDelegate(string volume, string binId, out Exception err);
        /// <summary>
        /// Routed by volume. ExcludeResults calls the cache's GetBinPath directly rather than this
        /// method, so that path never reaches a server.
        /// </summary>
        public string GetBinPath(string volume, string binId)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetBinPath(volume, binId);

            string ret = "";
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetBinPathDelegate del = new GetBinPathDelegate(primary.GetBinPath);
                IAsyncResult aResult = del.BeginInvoke(volume, binId, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetBinPath(volume, binId);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetBinPath(volume, binId);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetBinPath(): timed out for '{0}'", binId);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetBinPath");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate object GetBinPropertyDelegate(string binPath, string propertyQuery, out bool valid, out Exception err);
        /// <summary>
        /// Mirror of GetAssetProperty for bins: the same query pass-through and the same valid flag
        /// handling.
        /// </summary>
        public object GetBinProperty(string binPath, string propertyQuery, out bool valid)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(binPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetBinProperty(binPath, propertyQuery, out valid);

            valid = false;
            object ret = null;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetBinPropertyDelegate del = new GetBinPropertyDelegate(primary.GetBinProperty);
                IAsyncResult aResult = del.BeginInvoke(binPath, propertyQuery, out valid, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out valid, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetBinProperty(binPath, propertyQuery, out valid);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetBinProperty(binPath, propertyQuery, out valid);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetBinProperty(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetBinProperty");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate object GetChangesDelegate(ref uint iterCount, ref int index, int maxCount, bool all, out Exception err);
        /// <summary>
        /// iterCount and index are ref values that EndInvoke or the cache writes back, so the
        /// caller's variables carry whatever position the backend returns. Uses the empty path;
        /// GetChangesEx does the same for a named volume.
        /// </summary>
        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetChanges(ref iterCount, ref index, maxCount, all);

            object snapshot = null;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetChangesDelegate del = new GetChangesDelegate(primary.GetChanges);
                // ref arguments given to BeginInvoke supply the starting values. The updated ones
                // arrive only through EndInvoke.
                IAsyncResult aResult = del.BeginInvoke(ref iterCount, ref index, maxCount, all, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    snapshot = del.EndInvoke(ref iterCount, ref index, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    snapshot = GetChanges(ref iterCount, ref index, maxCount, all);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    snapshot = GetChanges(ref iterCount, ref index, maxCount, all);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetChanges(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetChanges");
                exc.ThrowComError();
            }
            return snapshot;
        }

        public delegate object GetExtensionPropertyDelegate(string volume, string extensionId, string propertyQuery, out bool valid, out Exception err);
        /// <summary>
        /// Routed by volume. extensionId and propertyQuery are forwarded, and valid comes back with
        /// the object.
        /// </summary>
        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetExtensionProperty(volume, extensionId, propertyQuery, out valid);

            valid = false;
            object ret = null;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetExtensionPropertyDelegate del = new GetExtensionPropertyDelegate(primary.GetExtensionProperty);
                IAsyncResult aResult = del.BeginInvoke(volume, extensionId, propertyQuery, out valid, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out valid, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetExtensionProperty(volume, extensionId, propertyQuery, out valid);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetExtensionProperty(volume, extensionId, propertyQuery, out valid);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetExtensionProperty(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetExtensionProperty");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate string GetInstanceIdDelegate(out uint updateCount, out Exception err);
        /// <summary>
        /// updateCount is reset to zero first, so the caller's incoming value is never sent. The
        /// server delegate declares it out, and the cache sees the zero.
        /// </summary>
        public string GetInstanceId(ref uint updateCount)
        {
            updateCount = 0;
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
            {
                // The cache returns an unmanaged string pointer. It is copied into a managed
                // string and then released with FreeCoTaskMem, so the copy has to happen first and
                // the pointer is not used afterwards.
                IntPtr retInstance = _dbCacheAccess.GetInstanceId(ref updateCount);
                string retString = Marshal.PtrToStringAuto(retInstance);
                Marshal.FreeCoTaskMem(retInstance);
                return retString;
            }

            string ret = "";
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetInstanceIdDelegate del = new GetInstanceIdDelegate(primary.GetInstanceId);
                IAsyncResult aResult = del.BeginInvoke(out updateCount, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out updateCount, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetInstanceId(ref updateCount);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetInstanceId(ref updateCount);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetInstanceId(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetInstanceId");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate int GetNumAssetsDelegate(string binPath, out Exception err);
        /// <summary>
        /// Routed by bin path and returns the asset count as an int, zero until an attempt
        /// succeeds.
        /// </summary>
        public int GetNumAssets(string binPath)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(binPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetNumAssets(binPath);

            int ret = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetNumAssetsDelegate del = new GetNumAssetsDelegate(primary.GetNumAssets);
                IAsyncResult aResult = del.BeginInvoke(binPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetNumAssets(binPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetNumAssets(binPath);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetNumAssets(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetNumAssets");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate object GetResultPropertyDelegate(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count, out Exception err);
        /// <summary>
        /// Reads a property over a window of an existing result set. resultCode, startIndex and
        /// maxCount are forwarded as given and count is returned through the out parameter; routing
        /// uses the empty path.
        /// </summary>
        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);

            count = 0;
            object ret = null;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetResultPropertyDelegate del = new GetResultPropertyDelegate(primary.GetResultProperty);
                IAsyncResult aResult = del.BeginInvoke(resultCode, propertyQuery, startIndex, maxCount,
                    out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetResultProperty(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetResultProperty");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate void GetServerChangesDelegate(out Exception err);

        public delegate object GetVolumesDelegate(out Exception err);

        public delegate object GetXmlResultsDelegate(ushort resultCode, int startIndex, int maxCount, out int count, out Exception err);
        /// <summary>
        /// Same windowing as GetResultProperty but returns the results as the backend's XML object,
        /// routed by the empty path.
        /// </summary>
        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount,
            out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetXmlResults(resultCode, startIndex, maxCount, out count);

            count = 0;
            object ret = null;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetXmlResultsDelegate del = new GetXmlResultsDelegate(primary.GetXmlResults);
                IAsyncResult aResult = del.BeginInvoke(resultCode, startIndex, maxCount, out count,
                    out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = GetXmlResults(resultCode, startIndex, maxCount, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = GetXmlResults(resultCode, startIndex, maxCount, out count);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetXmlResults(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetXmlResults");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate void RemoveIdDelegate(string id, out Exception err);
        /// <summary>
        /// Routed by the empty path, so it acts through the local connection or the local cache.
        /// </summary>
        public void RemoveId(string id)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection("", out primary, out backup);
            if (primary.UseClipCache)
            {
                _dbCacheAccess.RemoveId(id);
                return;
            }

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                RemoveIdDelegate del = new RemoveIdDelegate(primary.RemoveId);
                IAsyncResult aResult = del.BeginInvoke(id, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    RemoveId(id);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    RemoveId(id);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("RemoveId(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.RemoveId");
                exc.ThrowComError();
            }
        }

        public delegate void RenameIdDelegate(string id, string newPath, out Exception err);
        /// <summary>
        /// Routed by newPath, so the destination's volume picks the connection and its UseClipCache
        /// flag.
        /// </summary>
        public void RenameId(string id, string newPath)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(newPath, out primary, out backup);
            if (primary.UseClipCache)
            {
                _dbCacheAccess.RenameId(id, newPath);
                return;
            }

            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                RenameIdDelegate del = new RenameIdDelegate(primary.RenameId);
                IAsyncResult aResult = del.BeginInvoke(id, newPath, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    del.EndInvoke(out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    RenameId(id, newPath);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    RenameId(id, newPath);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("RenameId(): timed out for '{0}'", newPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.RenameId");
                exc.ThrowComError();
            }
        }

        public delegate ushort SelectDelegate(string clientId, string volume, string query, out int count, out Exception err);
        /// <summary>
        /// Runs a query on a volume and returns a result-set code, with count as the backend
        /// reports it. Unlike SelectAssets, cache results are not permission-filtered.
        /// </summary>
        public ushort Select(string clientId, string volume, string query, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.Select(clientId, volume, query, out count);

            count = 0;
            ushort ret = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                SelectDelegate del = new SelectDelegate(primary.Select);
                IAsyncResult aResult = del.BeginInvoke(clientId, volume, query, out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = Select(clientId, volume, query, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = Select(clientId, volume, query, out count);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("Select(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.Select");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate ushort SelectAssetsDelegate(string clientId, string volume, string where, out int count, out Exception err);
        /// <summary>
        /// From the cache, results pass through ExcludeResults with the volume as the path. Bins
        /// the client cannot explore are removed, so count may drop.
        /// </summary>
        public ushort SelectAssets(string clientId, string volume, string where, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
            {
                ushort results = _dbCacheAccess.SelectAssets(clientId, volume, where, out count);
                count = ExcludeResults(clientId, volume, results, count);
                return results;
            }

            count = 0;
            ushort ret = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                SelectAssetsDelegate del = new SelectAssetsDelegate(primary.SelectAssets);
                IAsyncResult aResult = del.BeginInvoke(clientId, volume, where, out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = SelectAssets(clientId, volume, where, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = SelectAssets(clientId, volume, where, out count);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("SelectAssets(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.SelectAssets");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate ushort SelectBinsDelegate(string clientId, string volume, string where, out int count, out Exception err);
        /// <summary>
        /// Bin query on a volume; the cache result is returned without permission filtering.
        /// </summary>
        public ushort SelectBins(string clientId, string volume, string where, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.SelectBins(clientId, volume, where, out count);

            count = 0;
            ushort ret = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                SelectBinsDelegate del = new SelectBinsDelegate(primary.SelectBins);
                IAsyncResult aResult = del.BeginInvoke(clientId, volume, where, out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = SelectBins(clientId, volume, where, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = SelectBins(clientId, volume, where, out count);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("SelectBins(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.SelectBins");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate ushort SelectExtensionDelegate(string clientId, string volume, string where, out int count, out Exception err);
        /// <summary>
        /// Extension query on a volume with the same routing and result-code handling as
        /// SelectBins.
        /// </summary>
        public ushort SelectExtension(string clientId, string volume, string where, out int count)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.SelectExtension(clientId, volume, where, out count);

            count = 0;
            ushort ret = 0;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                SelectExtensionDelegate del = new SelectExtensionDelegate(primary.SelectExtension);
                IAsyncResult aResult = del.BeginInvoke(clientId, volume, where, out count, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out count, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = SelectExtension(clientId, volume, where, out count);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = SelectExtension(clientId, volume, where, out count);
                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("SelectExtension(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.SelectExtension");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate bool TryGetAssetIdDelegate(string assetPath, out string assetId, out string binId, out Exception err);
        /// <summary>
        /// Returns whether the path resolved, with the asset and bin ids in the out strings. On the
        /// server path both start as String.Empty, so they are assigned even if no attempt
        /// succeeds.
        /// </summary>
        public bool TryGetAssetId(string assetPath, out string assetId, out string binId)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(assetPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.TryGetAssetId(assetPath, out assetId, out binId);

            binId = String.Empty;
            assetId = String.Empty;
            bool ret = false;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                TryGetAssetIdDelegate del = new TryGetAssetIdDelegate(primary.TryGetAssetId);
                IAsyncResult aResult = del.BeginInvoke(assetPath, out assetId, out binId, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out assetId, out binId, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = TryGetAssetId(assetPath, out assetId, out binId);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = TryGetAssetId(assetPath, out assetId, out binId);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("TryGetAssetId(): timed out for '{0}'", assetPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.TryGetAssetId");
                exc.ThrowComError();
            }
            return ret;
        }

        public delegate bool TryGetBinIdDelegate(string binPath, out string binId, out string parentId, out Exception err);
        /// <summary>
        /// Bin counterpart of TryGetAssetId: returns the bin id and its parent id, both starting as
        /// String.Empty on the server path.
        /// </summary>
        public bool TryGetBinId(string binPath, out string binId, out string parentId)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(binPath, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.TryGetBinId(binPath, out binId, out parentId);

            bool ret = false;
            binId = String.Empty;
            parentId = String.Empty;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                TryGetBinIdDelegate del = new TryGetBinIdDelegate(primary.TryGetBinId);
                IAsyncResult aResult = del.BeginInvoke(binPath, out binId, out parentId, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    ret = del.EndInvoke(out binId, out parentId, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    ret = TryGetBinId(binPath, out binId, out parentId);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    ret = TryGetBinId(binPath, out binId, out parentId);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("TryGetBinId(): timed out for '{0}'", binPath);
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.TryGetBinId");
                exc.ThrowComError();
            }
            return ret;
        }

        /// <summary>
        /// Filters a cached result set by permission. For each bin id in the set, it rebuilds the
        /// bin path in the cache and asks VerifyPermission for Explore, collecting the bins that
        /// fail. Example: three bins with one denied sends that one id to ExcludeResultBinInfo and
        /// returns its new count; with none denied the incoming count is returned unchanged.
        /// </summary>
        private int ExcludeResults(string clientId, string path, ushort resultCode, int count)
        {
            string volume = "";
            // The volume is the prefix through the colon, the whole path, or empty: the same split
            // GetPrimaryConnection uses, but without backslash conversion.
            if (path.Length > 0)
            {
                int ii = path.IndexOf(':');
                if (ii == -1)
                {
                    volume = path;
                }
                else
                {
                    volume = path.Substring(0, ii + 1);
                }
            }

            List<string> removeResults = new List<string>();
            object binInfos = _dbCacheAccess.GetResultBinInfo(resultCode);
            // The cache returns the bin ids as an object, which is cast to a string array.
            foreach (string binId in (string[])binInfos)
            {
                string binPath = _dbCacheAccess.GetBinPath(volume, binId);
                // Each check is a full VerifyPermission call through GetPrimaryConnection and the
                // retry loop, so a result spanning many bins costs one server round trip per bin.
                if (!VerifyPermission(clientId, binPath, Permissions.Explore))
                    removeResults.Add(binId);
            }

            // The cache recounts only when something was removed.
            if (removeResults.Count > 0)
                count = _dbCacheAccess.ExcludeResultBinInfo(resultCode, removeResults.ToArray());

            return count;
        }
        #endregion

        /// <summary>
        /// Converts an XML string to the requested version entirely in the local cache component;
        /// no connection is involved.
        /// </summary>
        public bool ToVersionXmlStr(string srcXml, int destVersion, out string destXml)
        {
            return _dbCacheAccess.ToVersionXmlStr(srcXml, destVersion, out destXml);
        }

        /// <summary>
        /// Object form of ToVersionXmlStr, also handled only by the local cache.
        /// </summary>
        public bool ToVersionXmlObj(object srcXml, int destVersion, out object destXml)
        {
            return _dbCacheAccess.ToVersionXmlObj(srcXml, destVersion, out destXml);
        }

        /// <summary>
        /// Same as GetChanges but routed by volume. The cache branch ignores the volume and calls
        /// the same cache GetChanges, and a re-issue after failover recurses into GetChangesEx with
        /// the same volume.
        /// </summary>
        public object GetChangesEx(string volume, ref uint iterCount, ref int index, int maxCount, bool all)
        {
            MetadataConnection primary;
            MetadataConnection backup;
            GetPrimaryConnection(volume, out primary, out backup);
            if (primary.UseClipCache)
                return _dbCacheAccess.GetChanges(ref iterCount, ref index, maxCount, all);

            object snapshot = null;
            int attempt = 0;
            WaitResult result = WaitResult.WaitTimeout;
            for (int ii = 0; ii < MetadataConnection.MaxRetries; ++ii)
            {
                Exception err;
                GetChangesDelegate del = new GetChangesDelegate(primary.GetChanges);
                IAsyncResult aResult = del.BeginInvoke(ref iterCount, ref index, maxCount, all, out err, null, del);
                result = MetadataConnection.WaitForDelegate(primary, backup, aResult,
                    NormalTimeout, MetadataConnection.WaitLimit, ref attempt);
                if (result == WaitResult.WaitSucceeded)
                {
                    snapshot = del.EndInvoke(ref iterCount, ref index, out err, aResult);
                    if (ProcessDelegateReturn(primary, backup, aResult, err))
                        break;

                    snapshot = GetChangesEx(volume, ref iterCount, ref index, maxCount, all);
                    break;
                }
                else if (result == WaitResult.WaitFailover)
                {
                    AbandonDelegate(aResult);
                    snapshot = GetChangesEx(volume, ref iterCount, ref index, maxCount, all);

                    break;
                }
                else
                {
                    AbandonDelegate(aResult);
                }
            }

            if (result == WaitResult.WaitTimeout)
            {
                string description = string.Format("GetChangesEx(): timed out");
                MetadataException exc = new MetadataException(description, -2147200430);
                exc.LogError();
                exc.LogEntryPoint("MetadataProxy.GetChangesEx");
                exc.ThrowComError();
            }
            return snapshot;
        }
    }
}
