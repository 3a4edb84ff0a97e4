// Stand-in for the metadata server, which can't be had here. It serves
// tcp://ADDRESS:50000/IMetadataSrvAdmin by .NET Remoting with the members that MetadataConnection
// calls, and keeps its records in one SQLite database a volume (BASEDIR/VOLUME.db) through a
// DBCacheAccess of its own, whose change log is its change feed.
//   mono MetadataServer.exe ADDRESS VOLUME=BASEDIR... [--backup]
// A backup answers IsPrimary false until it reads the line "primary" on standard input, which
// stands in for the pair's own failover. Registration takes any password. Thumbnails
// (BASEDIR/ASSETID.jpg) and media files live under BASEDIR. Access rules are
// <rules><deny user="NAME" permission="Explore"/></rules>: everything not denied is allowed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Xml.Linq;

namespace IxmeZo.Mseries.MetadataSrv {
    public class MetadataServer : MarshalByRefObject, IMetadataSrvAdmin, IMetadataSrv3, IMetadataCache {
        private const int NotFound = -2147024894;
        private const int AlreadyExists = -2147024713;
        private const int NotWritable = -2147024891;
        private const int Locked = -2147024864;
        private const uint ReadOnly = (uint)AssetAccess.AssetOpenReadOnly;
        private const uint ReadWrite = (uint)AssetAccess.AssetOpenReadWrite;
        private const uint Multiple = (uint)AssetAccess.AssetOpenMultiple;
        private const uint Exclusive = (uint)AssetAccess.AssetOpenExclusive;

        private DBCacheAccess _cache = new DBCacheAccess(false);
        private Dictionary<string, string> _baseDirs = new Dictionary<string, string>();
        private object _lock = new object();
        private Dictionary<string, string> _clients = new Dictionary<string, string>();
        private Dictionary<string, Dictionary<string, uint>> _opens = new Dictionary<string, Dictionary<string, uint>>();
        private Dictionary<string, string> _rules = new Dictionary<string, string>();
        private volatile bool _primary;

        public static void Main(string[] args) {
            MetadataServer server = new MetadataServer();
            server._primary = !args.Contains("--backup");
            foreach (string arg in args.Skip(1).Where(a => a.Contains('='))) {
                server.AddVolume(arg.Substring(0, arg.IndexOf('=')), arg.Substring(arg.IndexOf('=') + 1));
            }
            IDictionary properties = new Hashtable();
            properties["port"] = 50000;
            properties["bindTo"] = args[0];
            ChannelServices.RegisterChannel(new TcpServerChannel(properties, null), false);
            RemotingServices.Marshal(server, "IMetadataSrvAdmin");
            Console.WriteLine("ready");
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line.Trim() == "primary") server._primary = true;
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public override object InitializeLifetimeService() {
            return null;
        }

        private void AddVolume(string volume, string baseDir) {
            Directory.CreateDirectory(baseDir);
            _baseDirs[volume] = baseDir;
            _cache.Attach(volume, 0, Path.Combine(baseDir, volume.TrimEnd(':') + ".db"));
            Change("INSERT OR REPLACE INTO volume (name, basedir) SELECT {0}, {1} WHERE NOT EXISTS (SELECT 1 FROM volume WHERE name <> {0})", volume, baseDir);
        }

        // Logs a change and applies it: its values are quoted into the SQL.
        private void Change(string format, params string[] values) {
            _cache.Update(new string[] { string.Format(format, values.Select(v => (v == null) ? "NULL" : "'" + v.Replace("'", "''") + "'").ToArray()) });
        }

        private static string Parent(string path) {
            return path.Substring(0, Math.Max(path.LastIndexOf('/'), 0));
        }

        private string AssetPath(string assetId) {
            foreach (string volume in _baseDirs.Keys) {
                try {
                    return _cache.GetAssetPath(volume, assetId);
                } catch (MetadataException) {
                }
            }
            throw new MetadataException(string.Format("No asset '{0}'", assetId), NotFound);
        }

        private string AssetFile(string assetId, string name) {
            string path = AssetPath(assetId);
            return Path.Combine(_baseDirs[path.Substring(0, path.IndexOf(':') + 1)], name);
        }

        // A new path must be free and its parent a served volume or a bin.
        private string ParentId(string path) {
            if (AssetExists("", path) || BinExists("", path)) {
                throw new MetadataException(string.Format("'{0}' already exists", path), AlreadyExists);
            }
            return _cache.Verify(Parent(path)) ? "" : _cache.GetBinId(Parent(path));
        }

        private void Rename(string id, string newPath) {
            ParentId(newPath);
            _cache.RenameId(id, newPath);
        }

        private static IEnumerable<string> Notices(object notice) {
            if ((notice is string) || !(notice is IEnumerable)) {
                if (notice != null) yield return notice.ToString();
            } else {
                foreach (object item in (IEnumerable)notice) {
                    foreach (string n in Notices(item)) yield return n;
                }
            }
        }

        private bool Open(string clientId, string assetId, uint openFlags, out bool readWrite) {
            lock (_lock) {
                Dictionary<string, uint> opens;
                if (!_opens.TryGetValue(assetId, out opens)) _opens[assetId] = opens = new Dictionary<string, uint>();
                List<uint> others = opens.Where(o => o.Key != clientId).Select(o => o.Value).ToList();
                if (others.Contains(Exclusive) || ((openFlags == Exclusive) && (others.Count > 0))) {
                    throw new MetadataException(string.Format("Asset '{0}' is locked", assetId), Locked);
                }
                // A read-write open shares with readers only; multiple opens share with each other
                readWrite = (openFlags != ReadOnly) && !others.Any(f => (f == ReadWrite) || ((f == Multiple) && (openFlags != Multiple)));
                opens[clientId] = readWrite ? openFlags : ReadOnly;
                return readWrite;
            }
        }

        // IMetadataSrvAdmin
        public bool IsOnline {
            get { return true; }
        }

        public bool IsPrimary {
            get { return _primary; }
        }

        // IMetadataSrv
        public uint OpenExclusive {
            get { return Exclusive; }
        }

        public uint OpenReadWrite {
            get { return ReadWrite; }
        }

        public uint OpenReadOnly {
            get { return ReadOnly; }
        }

        public void AddNotice(object noticeObj) {
            foreach (string notice in Notices(noticeObj)) {
                _cache.ClientUpdate(notice);
            }
        }

        public bool AssetExists(string clientId, string assetPath) {
            string assetId, binId;
            return _cache.TryGetAssetId(assetPath, out assetId, out binId);
        }

        public bool BinExists(string clientId, string binPath) {
            string binId, parentId;
            return _cache.TryGetBinId(binPath, out binId, out parentId);
        }

        public void CreateAsset(string clientId, string assetPath, string xml) {
            ParentId(assetPath);
            Change("INSERT OR IGNORE INTO assets (id, binid, path, xml) SELECT {0}, id, {1}, {2} FROM bins WHERE id = {3}",
                Guid.NewGuid().ToString(), assetPath, xml, _cache.GetBinId(Parent(assetPath)));
        }

        public void CreateBin(string clientId, string binPath) {
            string parentId = ParentId(binPath);
            Change("INSERT OR IGNORE INTO bins (id, parentid, path) SELECT {0}, {1}, {2} FROM volume WHERE name = {3}",
                Guid.NewGuid().ToString(), parentId, binPath, binPath.Substring(0, binPath.IndexOf(':') + 1));
        }

        public void CloseAsset(string clientId, string assetId) {
            lock (_lock) {
                Dictionary<string, uint> opens;
                if (_opens.TryGetValue(assetId, out opens)) opens.Remove(clientId);
            }
        }

        public void DeleteAsset(string clientId, string assetPath) {
            _cache.RemoveId(_cache.GetAssetId(assetPath));
        }

        public void DeleteBin(string clientId, string binPath) {
            _cache.RemoveId(_cache.GetBinId(binPath));
        }

        public void DeleteAttachment(string clientId, string assetId, string extensionId) {
            Change("DELETE FROM extensions WHERE extensionid = {0} AND assetid = {1}", extensionId, assetId);
        }

        public void DeleteFiles(string clientId, string assetId, object fileList) {
            foreach (string file in (IEnumerable)fileList) {
                File.Delete(AssetFile(assetId, file));
            }
        }

        public object GetServerChanges(ref uint iterCount, ref int index) {
            return _cache.GetChanges(ref iterCount, ref index, int.MaxValue, true);
        }

        public object GetVolumes() {
            return _baseDirs.Keys.ToArray();
        }

        public void ModifyAsset(string clientId, string assetId, string assetPath, uint openFlags, string xml, object noticeList) {
            bool readWrite;
            AssetPath(assetId);
            if (!Open(clientId, assetId, openFlags, out readWrite)) {
                throw new MetadataException(string.Format("Asset '{0}' is not open for writing", assetId), NotWritable);
            }
            Change("UPDATE assets SET xml = {0} WHERE id = {1}", xml, assetId);
            AddNotice(noticeList);
        }

        public void MoveAsset(string clientId, string assetId, string newBinId, string newAssetPath) {
            Rename(assetId, newAssetPath);
        }

        public void MoveBin(string clientId, string binPath, string newPath) {
            Rename(_cache.GetBinId(binPath), newPath);
        }

        public string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite) {
            string assetId = _cache.GetAssetId(assetPath);
            Open(clientId, assetId, openFlags, out readWrite);
            return assetId;
        }

        public object ReadAttachment(string clientId, string assetId, string extensionId, out bool valid) {
            return _cache.GetExtensionProperty(AssetPath(assetId), extensionId, "data", out valid);
        }

        public object ReadThumbnail(string clientId, string assetId, string assetPath, out bool valid) {
            string file = AssetFile(assetId, assetId + ".jpg");
            valid = File.Exists(file);
            return valid ? File.ReadAllBytes(file) : null;
        }

        public void RegisterClient(string machine, string name, string password, string clientId) {
            RegisterClientEx(machine, name, password, "", false, clientId);
        }

        public void RenameAsset(string clientId, string assetId, string newName) {
            Rename(assetId, Parent(AssetPath(assetId)) + "/" + newName);
        }

        public void RenameBin(string clientId, string binPath, string newName) {
            Rename(_cache.GetBinId(binPath), Parent(binPath) + "/" + newName);
        }

        public void RevokeClient(string clientId) {
            lock (_lock) {
                _clients.Remove(clientId);
            }
        }

        public void WriteAttachment(string clientId, string assetId, string extensionId, object data) {
            AssetPath(assetId);
            Change("INSERT OR REPLACE INTO extensions (extensionid, assetid, data) SELECT {0}, id, X'" +
                BitConverter.ToString((byte[])data).Replace("-", "") + "' FROM assets WHERE id = {1}", extensionId, assetId);
        }

        public void WriteThumbnail(string clientId, string assetId, object image) {
            File.WriteAllBytes(AssetFile(assetId, assetId + ".jpg"), (byte[])image);
        }

        // IMetadataSrv2
        public string GetAccessRules(string clientId, string path) {
            lock (_lock) {
                string rules;
                return _rules.TryGetValue(path, out rules) ? rules : "";
            }
        }

        public void RegisterClientEx(string machine, string name, string password, string domain, bool encrypted, string clientId) {
            lock (_lock) {
                _clients[clientId] = name;
            }
        }

        public void SetAccessRules(string clientId, string path, string rulesXml) {
            lock (_lock) {
                _rules[path] = rulesXml;
            }
        }

        public bool VerifyPermission(string clientId, string path, Permissions permission) {
            lock (_lock) {
                string user, rules;
                if (!_clients.TryGetValue(clientId, out user) || !_rules.TryGetValue(path, out rules)) return true;
                return !XElement.Parse(rules).Elements("deny").Any(d =>
                    ((string)d.Attribute("user") == user) && ((string)d.Attribute("permission") == permission.ToString()));
            }
        }

        // IMetadataSrv3: "N" no such asset, "U" unknown client, "L" locked by another client,
        // "O" open, then "R" or "W" for this client's own open.
        public string GetAssetState(string clientId, string assetId, string assetPath, uint flags) {
            string id, binId;
            lock (_lock) {
                string state = _clients.ContainsKey(clientId) ? "" : "U";
                if (!_cache.TryGetAssetId(assetPath, out id, out binId)) return "N" + state;
                Dictionary<string, uint> opens;
                if (_opens.TryGetValue(id, out opens) && (opens.Count > 0)) {
                    if (opens.Any(o => (o.Key != clientId) && (o.Value == Exclusive))) state += "L";
                    state += "O";
                    uint mine;
                    if (opens.TryGetValue(clientId, out mine)) state += (mine == ReadOnly) ? "R" : "W";
                }
                return state;
            }
        }

        // IMetadataCache, answered by the server's own DBCacheAccess
        public void ClientUpdate(string notice) {
            _cache.ClientUpdate(notice);
        }

        public void CloseResults(ushort resultCode) {
            _cache.CloseResults(resultCode);
        }

        public void CloseAllResults(string clientId) {
            _cache.CloseAllResults(clientId);
        }

        public void Copy(string volume, uint flags, out object snapshot, out uint iterCount, out int index) {
            _cache.Copy(volume, flags, out snapshot, out iterCount, out index);
        }

        public ushort EnumerateAssets(string clientId, string binPath, out int count) {
            return _cache.EnumerateAssets(clientId, binPath, out count);
        }

        public ushort EnumerateBins(string clientId, string parentPath, out int count) {
            return _cache.EnumerateBins(clientId, parentPath, out count);
        }

        public ushort EnumerateVolumes(string clientId, out int count) {
            return _cache.EnumerateVolumes(clientId, out count);
        }

        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid) {
            return _cache.GetAssetProperty(assetPath, propertyQuery, out valid);
        }

        public object GetBinProperty(string binPath, string propertyQuery, out bool valid) {
            return _cache.GetBinProperty(binPath, propertyQuery, out valid);
        }

        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all) {
            return _cache.GetChanges(ref iterCount, ref index, maxCount, all);
        }

        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid) {
            return _cache.GetExtensionProperty(volume, extensionId, propertyQuery, out valid);
        }

        public string GetInstanceId(ref uint updateCount) {
            IntPtr instance = _cache.GetInstanceId(ref updateCount);
            string id = Marshal.PtrToStringAuto(instance);
            Marshal.FreeCoTaskMem(instance);
            return id;
        }

        public int GetNumAssets(string binPath) {
            return _cache.GetNumAssets(binPath);
        }

        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count) {
            return _cache.GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);
        }

        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count) {
            return _cache.GetXmlResults(resultCode, startIndex, maxCount, out count);
        }

        public ushort Select(string clientId, string volume, string query, out int count) {
            return _cache.Select(clientId, volume, query, out count);
        }

        public ushort SelectAssets(string clientId, string volume, string where, out int count) {
            return _cache.SelectAssets(clientId, volume, where, out count);
        }

        public ushort SelectBins(string clientId, string volume, string where, out int count) {
            return _cache.SelectBins(clientId, volume, where, out count);
        }

        public ushort SelectExtension(string clientId, string volume, string where, out int count) {
            return _cache.SelectExtension(clientId, volume, where, out count);
        }

        public string CreatePath(string volume, string bin, string name) {
            return _cache.CreatePath(volume, bin, name);
        }

        public string GetAssetId(string assetPath) {
            return _cache.GetAssetId(assetPath);
        }

        public string GetAssetPath(string volume, string assetId) {
            return _cache.GetAssetPath(volume, assetId);
        }

        public string GetBaseDir(string volume) {
            return _cache.GetBaseDir(volume);
        }

        public string GetBinId(string binPath) {
            return _cache.GetBinId(binPath);
        }

        public string GetBinPath(string volume, string binId) {
            return _cache.GetBinPath(volume, binId);
        }

        public void RemoveId(string id) {
            _cache.RemoveId(id);
        }

        public void RenameId(string id, string newPath) {
            _cache.RenameId(id, newPath);
        }

        public bool TryGetAssetId(string assetPath, out string assetId, out string binId) {
            return _cache.TryGetAssetId(assetPath, out assetId, out binId);
        }

        public bool TryGetBinId(string binPath, out string binId, out string parentId) {
            return _cache.TryGetBinId(binPath, out binId, out parentId);
        }
    }
}
