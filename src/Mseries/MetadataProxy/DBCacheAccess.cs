/*
 * Keeps process-wide SQLite databases, each keyed by volume name with case ignored, plus a log of
 * the SQL changes run on them and a table of open query results numbered by ushort codes. Attach
 * opens a database and creates any missing tables. A client cache first copies the file to the
 * temp folder. Update, ClientUpdate, RemoveId and RenameId run each statement on every attached
 * database, then append it to the log, which GetChanges pages through by index. Lookups pick a
 * database by the part of a path up to its first colon. Select and Enumerate queries store every
 * row as a result that the result methods read until CloseResults or CloseAllResults drops it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using Mono.Data.Sqlite;

namespace IxmeZo.Mseries.MetadataSrv {
    // The clip cache: one SQLite database a volume, the log of the changes applied to them and the
    // open query results. Its state is the process's, so every instance sees the same cache.
    // A change is an SQL statement that is applied to every volume: its paths, ids and conditions
    // keep it to the records of its own volume, and it can be applied again without harm.
    public class DBCacheAccess {
        /// <summary>
        /// Each CREATE uses IF NOT EXISTS, so running this on every Attach creates only missing
        /// tables and leaves existing rows alone. Bins point to their parent bin through parentid,
        /// assets to their bin through binid, and extensions to their asset through assetid; paths
        /// are unique within one database.
        /// </summary>
        private const string Schema =
            "CREATE TABLE IF NOT EXISTS volume (name TEXT PRIMARY KEY, basedir TEXT);" +
            "CREATE TABLE IF NOT EXISTS bins (id TEXT PRIMARY KEY, parentid TEXT, path TEXT UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS assets (id TEXT PRIMARY KEY, binid TEXT, path TEXT UNIQUE, xml TEXT);" +
            "CREATE TABLE IF NOT EXISTS extensions (extensionid TEXT PRIMARY KEY, assetid TEXT, data BLOB);" +
            "CREATE TABLE IF NOT EXISTS notices (id TEXT PRIMARY KEY, notice TEXT);";
        /// <summary>
        /// Error codes given to MetadataException: NotFound for a missing record, result or column,
        /// and NotCached when a path's volume is not attached.
        /// </summary>
        private const int NotFound = -2147024894;
        private const int NotCached = -2147200509;

        /// <summary>
        /// File is the database actually opened; when Copied is set, it is a temporary copy that
        /// Detach or a failed Attach deletes.
        /// </summary>
        private class Volume {
            public SqliteConnection Connection;
            public string File;
            public bool Copied;
        }

        /// <summary>
        /// Own is true for statements from ClientUpdate, RemoveId and RenameId, and false for those
        /// passed to Update; GetChanges with all false returns only the Own ones.
        /// </summary>
        private class Change {
            public string Sql;
            public bool Own;
        }

        /// <summary>
        /// Columns are replaced by each Read while Rows accumulate across Reads, which lets
        /// EnumerateVolumes merge several databases into one result; ClientId lets CloseAllResults
        /// find a client's results.
        /// </summary>
        private class Result {
            public string ClientId;
            public string[] Columns = new string[0];
            public List<object[]> Rows = new List<object[]>();
        }

        private static object _lock = new object();
        private static Dictionary<string, Volume> _volumes = new Dictionary<string, Volume>(StringComparer.OrdinalIgnoreCase);
        private static List<Change> _changes = new List<Change>();
        private static Dictionary<ushort, Result> _results = new Dictionary<ushort, Result>();
        /// <summary>
        /// Wraps from 65535 to 0; AddResult skips 0 and any code still open.
        /// </summary>
        private static ushort _lastResultCode;
        /// <summary>
        /// Fixed for the life of the process; GetInstanceId hands it out with the log length.
        /// </summary>
        private static string _instanceId = Guid.NewGuid().ToString();
        /// <summary>
        /// Random per process and at least 1, so an iteration count from another process, or a zero
        /// from a caller starting fresh, never matches, and GetChanges restarts at index 0.
        /// </summary>
        private static uint _iterCount = (uint)new Random().Next(1, int.MaxValue);

        private bool _clientCache;

        // clientCache: true for a client's clip cache, which attaches a copy of each snapshot that it
        // is given; false for a server's own databases, attached in place.
        public DBCacheAccess(bool clientCache) {
            _clientCache = clientCache;
        }

        /// <summary>
        /// database must be a file path string. Re-attaching a name replaces the earlier database.
        /// </summary>
        public void Attach(string volume, int flags, object database) {
            lock (_lock) {
                // Detaching first closes, and for a copy deletes, whatever was attached under this
                // name, so if the attach below fails the volume is left detached rather than on
                // its old database.
                Detach(volume, flags);
                Volume v = new Volume { File = (string)database, Copied = _clientCache };
                if (v.Copied) {
                    // A fresh GUID name gives each attach its own copy, so the client cache never
                    // writes to the file it was given.
                    string copy = Path.Combine(Path.GetTempPath(), "MetadataCache-" + Guid.NewGuid() + ".db");
                    System.IO.File.Copy(v.File, copy);
                    v.File = copy;
                }
                v.Connection = new SqliteConnection("Data Source=" + v.File);
                try {
                    v.Connection.Open();
                    Execute(v.Connection, Schema);
                } catch {
                    v.Connection.Close();
                    if (v.Copied) System.IO.File.Delete(v.File);
                    throw;
                }
                _volumes[volume] = v;
            }
        }

        public void Detach(string volume, int flags) {
            lock (_lock) {
                Volume v;
                // Detaching a volume that is not attached does nothing.
                if (!_volumes.TryGetValue(volume, out v)) return;
                _volumes.Remove(volume);
                v.Connection.Close();
                if (v.Copied) System.IO.File.Delete(v.File);
            }
        }

        public bool Verify(string volume) {
            lock (_lock) {
                // Matches the name as given (case ignored), without cutting it at the colon as
                // path lookups do.
                return _volumes.ContainsKey(volume);
            }
        }

        public void Update(object changes) {
            lock (_lock) {
                // Each string runs on every volume and is logged as not Own. If one fails, the
                // earlier strings stay applied and logged.
                foreach (string change in (IEnumerable)changes) {
                    Apply(change, false);
                }
            }
        }

        public void ClientUpdate(string notice) {
            lock (_lock) {
                // Adds the notice as a new row with a fresh GUID id to the notices table of every
                // volume, with its quotes escaped by Quote.
                Apply("INSERT OR REPLACE INTO notices (id, notice) VALUES (" + Quote(Guid.NewGuid().ToString()) + ", " + Quote(notice) + ")", true);
            }
        }

        public void Copy(string volume, uint flags, out object snapshot, out uint iterCount, out int index) {
            lock (_lock) {
                // Returns the database file's raw bytes with the current iteration count and log
                // length. A caller passing both back to GetChanges gets only changes logged after
                // this copy.
                snapshot = System.IO.File.ReadAllBytes(GetVolume(volume).File);
                iterCount = _iterCount;
                index = _changes.Count;
            }
        }

        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all) {
            lock (_lock) {
                // Example: with 5 logged changes, index 3, maxCount 10 and all true, changes 3 and
                // 4 are returned and index becomes 5. With all false, skipped entries still
                // advance index, and maxCount counts only entries returned. A mismatched iteration
                // count or negative index restarts from 0.
                if ((iterCount != _iterCount) || (index < 0)) index = 0;
                List<string> found = new List<string>();
                for (; (index < _changes.Count) && (found.Count < maxCount); index++) {
                    if (all || _changes[index].Own) found.Add(_changes[index].Sql);
                }
                iterCount = _iterCount;
                return found.ToArray();
            }
        }

        public IntPtr GetInstanceId(ref uint updateCount) {
            lock (_lock) {
                updateCount = (uint)_changes.Count;
                // The string is allocated with CoTaskMem and must be freed by the caller, as
                // MetadataServer.GetInstanceId does with FreeCoTaskMem. updateCount is the log
                // length.
                return Marshal.StringToCoTaskMemAuto(_instanceId);
            }
        }

        public void RemoveId(string id) {
            lock (_lock) {
                // PathOfId finds the path in whichever database holds the id; the path condition
                // then keeps each statement, run on every volume, to that record and everything
                // under it.
                string match = PathAndBelow(PathOfId(id));
                // Extensions go first because they are found through their assets' paths; after
                // the assets are deleted they could no longer be matched.
                Apply("DELETE FROM extensions WHERE assetid IN (SELECT id FROM assets WHERE " + match + ")", true);
                Apply("DELETE FROM assets WHERE " + match, true);
                Apply("DELETE FROM bins WHERE " + match, true);
            }
        }

        public void RenameId(string id, string newPath) {
            lock (_lock) {
                string path = PathOfId(id);
                string match = PathAndBelow(path);
                // Parent path of newPath, looked up at apply time; when it is no bin, such as "V:"
                // for "V:/y", COALESCE gives '', the parent id used for top-level records.
                string parentId = "COALESCE((SELECT id FROM bins WHERE path = " + Quote(newPath.Substring(0, Math.Max(newPath.LastIndexOf('/'), 0))) + "), '')";
                // Example: renaming "V:/a" (length 4) to "V:/x/y" turns "V:/a/b" into "V:/x/y"
                // plus substr("V:/a/b", 5), which is "V:/x/y/b".
                Apply("UPDATE assets SET path = " + Quote(newPath) + " || substr(path, " + (path.Length + 1) + ") WHERE " + match, true);
                Apply("UPDATE bins SET path = " + Quote(newPath) + " || substr(path, " + (path.Length + 1) + ") WHERE " + match, true);
                // Only one of these two statements matches, since the id belongs to either an
                // asset or a bin; they run after the path updates.
                Apply("UPDATE assets SET binid = " + parentId + " WHERE id = " + Quote(id), true);
                Apply("UPDATE bins SET parentid = " + parentId + " WHERE id = " + Quote(id), true);
            }
        }

        public string CreatePath(string volume, string bin, string name) {
            // Example: ("V:/", "/a/", "n") gives "V:/a/n"; a null or empty bin is skipped, so
            // ("V:", null, "n") gives "V:/n".
            string path = volume.TrimEnd('/');
            foreach (string part in new string[] { bin, name }) {
                if (!string.IsNullOrEmpty(part)) path += "/" + part.Trim('/');
            }
            return path;
        }

        public string GetBaseDir(string volume) {
            // The volume table is read without a condition, so the first row's basedir is
            // returned; the name only selects the database and appears in the error.
            return Lookup(volume, "SELECT basedir FROM volume", volume);
        }

        /// <summary>
        /// Each lookup picks its database from the first argument through VolumeOf, so "V:/a/n"
        /// reads the database attached as "V:", and throws NotFound when no row matches.
        /// </summary>
        public string GetAssetId(string assetPath) {
            return Lookup(assetPath, "SELECT id FROM assets WHERE path = @p0", assetPath);
        }

        public string GetAssetPath(string volume, string assetId) {
            return Lookup(volume, "SELECT path FROM assets WHERE id = @p0", assetId);
        }

        public string GetBinId(string binPath) {
            return Lookup(binPath, "SELECT id FROM bins WHERE path = @p0", binPath);
        }

        public string GetBinPath(string volume, string binId) {
            return Lookup(volume, "SELECT path FROM bins WHERE id = @p0", binId);
        }

        public bool TryGetAssetId(string assetPath, out string assetId, out string binId) {
            // A missing row gives false and empty strings instead of throwing; an unattached
            // volume still throws NotCached.
            object[] row = Row(assetPath, "SELECT id, binid FROM assets WHERE path = @p0", assetPath);
            assetId = (row == null) ? "" : (string)row[0];
            binId = (row == null) ? "" : (string)row[1];
            return row != null;
        }

        public bool TryGetBinId(string binPath, out string binId, out string parentId) {
            object[] row = Row(binPath, "SELECT id, parentid FROM bins WHERE path = @p0", binPath);
            binId = (row == null) ? "" : (string)row[0];
            parentId = (row == null) ? "" : (string)row[1];
            return row != null;
        }

        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid) {
            // propertyQuery becomes the select list, so it may name a column or an expression. No
            // row gives null with valid false; a NULL column value comes back as DBNull with valid
            // true.
            return Property(assetPath, "SELECT " + propertyQuery + " FROM assets WHERE path = @p0", assetPath, out valid);
        }

        public object GetBinProperty(string binPath, string propertyQuery, out bool valid) {
            return Property(binPath, "SELECT " + propertyQuery + " FROM bins WHERE path = @p0", binPath, out valid);
        }

        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid) {
            return Property(volume, "SELECT " + propertyQuery + " FROM extensions WHERE extensionid = @p0", extensionId, out valid);
        }

        public int GetNumAssets(string binPath) {
            // The bin id is resolved first, so an unknown bin throws NotFound. COUNT(*) comes back
            // as a 64-bit integer, hence the conversion.
            return Convert.ToInt32(Row(binPath, "SELECT COUNT(*) FROM assets WHERE binid = @p0", GetBinId(binPath))[0]);
        }

        public ushort EnumerateAssets(string clientId, string binPath, out int count) {
            // Only direct children of the bin: rows whose binid is its id.
            return Query(clientId, binPath, "SELECT * FROM assets WHERE binid = @p0", GetBinId(binPath), out count);
        }

        public ushort EnumerateBins(string clientId, string parentPath, out int count) {
            // A path that is only a volume, such as "V:", lists the top-level bins, whose parentid
            // is ''. Example: "V:/a" looks up the bin id of "V:/a" instead.
            string parentId = (VolumeOf(parentPath) == parentPath) ? "" : GetBinId(parentPath);
            return Query(clientId, parentPath, "SELECT * FROM bins WHERE parentid = @p0", parentId, out count);
        }

        public ushort EnumerateVolumes(string clientId, out int count) {
            lock (_lock) {
                // One result merges the volume table of every attached database. With none
                // attached it still gets a code, with no columns and no rows.
                Result result = new Result { ClientId = clientId };
                foreach (Volume v in _volumes.Values) {
                    Read(v.Connection, "SELECT * FROM volume", null, result);
                }
                return AddResult(result, out count);
            }
        }

        public ushort Select(string clientId, string volume, string query, out int count) {
            // The query text runs as given on the database of the volume.
            return Query(clientId, volume, query, null, out count);
        }

        public ushort SelectAssets(string clientId, string volume, string where, out int count) {
            // A null or empty where lists the whole table.
            return Query(clientId, volume, "SELECT * FROM assets" + Where(where), null, out count);
        }

        public ushort SelectBins(string clientId, string volume, string where, out int count) {
            return Query(clientId, volume, "SELECT * FROM bins" + Where(where), null, out count);
        }

        public ushort SelectExtension(string clientId, string volume, string where, out int count) {
            return Query(clientId, volume, "SELECT * FROM extensions" + Where(where), null, out count);
        }

        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count) {
            lock (_lock) {
                Result result = GetResult(resultCode);
                int column = Column(result, propertyQuery);
                if (column == -1) {
                    throw new MetadataException(string.Format("Result {0} has no column '{1}'", resultCode, propertyQuery), NotFound);
                }
                // Columns are matched by name with case ignored. Paging follows LINQ Skip and
                // Take: 10 rows with startIndex 2 and maxCount 3 give rows 2 to 4. A start past
                // the end gives none, and count is the number returned.
                object[] values = result.Rows.Skip(startIndex).Take(maxCount).Select(row => row[column]).ToArray();
                count = values.Length;
                return values;
            }
        }

        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count) {
            lock (_lock) {
                Result result = GetResult(resultCode);
                // Each row becomes one unformatted <row> element with a child per column, its name
                // passed through XmlConvert.EncodeLocalName so any column name forms a valid
                // element name.
                string[] rows = result.Rows.Skip(startIndex).Take(maxCount).Select(row => new XElement("row",
                    result.Columns.Select((name, i) => new XElement(XmlConvert.EncodeLocalName(name), row[i]))).ToString(SaveOptions.DisableFormatting)).ToArray();
                count = rows.Length;
                return rows;
            }
        }

        public object GetResultBinInfo(ushort resultCode) {
            lock (_lock) {
                Result result = GetResult(resultCode);
                int column = Column(result, "binid");
                // The distinct bin ids of the result's rows; a result without a binid column, such
                // as one from bins, gives an empty array.
                return (column == -1) ? new string[0] : result.Rows.Select(row => Convert.ToString(row[column])).Distinct().ToArray();
            }
        }

        public int ExcludeResultBinInfo(ushort resultCode, string[] binIds) {
            lock (_lock) {
                Result result = GetResult(resultCode);
                int column = Column(result, "binid");
                // Rows are removed from the stored result, so later reads of this code see only
                // the rest; the count left is returned.
                if (column != -1) result.Rows.RemoveAll(row => binIds.Contains(Convert.ToString(row[column])));
                return result.Rows.Count;
            }
        }

        public void CloseResults(ushort resultCode) {
            lock (_lock) {
                // An unknown code is ignored; a closed code can be handed out again by AddResult.
                _results.Remove(resultCode);
            }
        }

        public void CloseAllResults(string clientId) {
            lock (_lock) {
                // The keys are copied to a list first, because removing entries while enumerating
                // the dictionary would throw.
                foreach (ushort code in _results.Where(r => r.Value.ClientId == clientId).Select(r => r.Key).ToList()) {
                    _results.Remove(code);
                }
            }
        }

        // The root element names the document's version; versions 1 and 2 convert to version 4.
        public bool ToVersionXmlStr(string srcXml, int destVersion, out string destXml) {
            destXml = null;
            XDocument doc;
            try {
                doc = XDocument.Parse(srcXml);
            } catch (XmlException) {
                return false;
            }
            // A missing version attribute reads as null, so it fails the test below.
            string version = (string)doc.Root.Attribute("version");
            // Example: version "2" with destVersion 4 converts; version "3", or any destVersion
            // but 4, returns false with destXml null. Only the version attribute is rewritten.
            if ((destVersion != 4) || ((version != "1") && (version != "2"))) return false;
            doc.Root.SetAttributeValue("version", destVersion);
            destXml = doc.ToString(SaveOptions.DisableFormatting);
            return true;
        }

        public bool ToVersionXmlObj(object srcXml, int destVersion, out object destXml) {
            string xml;
            // A source that is not a string is passed on as null.
            bool converted = ToVersionXmlStr(srcXml as string, destVersion, out xml);
            destXml = xml;
            return converted;
        }

        private static string Quote(string value) {
            // Example: it's becomes 'it''s'; null becomes the SQL keyword NULL.
            return (value == null) ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }

        // The SQL condition for a record's path and the paths below it
        private static string PathAndBelow(string path) {
            // Example: "V:/a" gives path = 'V:/a' OR substr(path, 1, 5) = 'V:/a/', which matches
            // "V:/a/b" but not "V:/ab", since the compared prefix includes the slash.
            return "path = " + Quote(path) + " OR substr(path, 1, " + (path.Length + 1) + ") = " + Quote(path + "/");
        }

        private static string Where(string where) {
            return string.IsNullOrEmpty(where) ? "" : " WHERE " + where;
        }

        private static string VolumeOf(string path) {
            int ii = path.IndexOf(':');
            // Example: "V:/a/b" gives "V:", colon kept; a path without a colon is returned whole.
            return (ii == -1) ? path : path.Substring(0, ii + 1);
        }

        /// <summary>
        /// Callers hold _lock, as Row, Query and Copy do.
        /// </summary>
        private static Volume GetVolume(string path) {
            Volume v;
            if (!_volumes.TryGetValue(VolumeOf(path), out v)) {
                throw new MetadataException(string.Format("Volume '{0}' is not in the cache", VolumeOf(path)), NotCached);
            }
            return v;
        }

        private static void Execute(SqliteConnection connection, string sql) {
            using (SqliteCommand cmd = new SqliteCommand(sql, connection)) {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Callers hold _lock. The change is logged only after every database has run it; if one
        /// throws, earlier databases keep it and nothing is logged. With no volume attached it is
        /// logged and runs nowhere.
        /// </summary>
        private static void Apply(string change, bool own) {
            foreach (Volume v in _volumes.Values) {
                Execute(v.Connection, change);
            }
            _changes.Add(new Change { Sql = change, Own = own });
        }

        private static void Read(SqliteConnection connection, string sql, object arg, Result result) {
            using (SqliteCommand cmd = new SqliteCommand(sql, connection)) {
                // @p0 is always bound, even for queries that do not use it.
                cmd.Parameters.AddWithValue("@p0", arg);
                using (SqliteDataReader reader = cmd.ExecuteReader()) {
                    result.Columns = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToArray();
                    while (reader.Read()) {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        result.Rows.Add(row);
                    }
                }
            }
        }

        private static object[] Row(string path, string sql, object arg) {
            lock (_lock) {
                Result result = new Result();
                Read(GetVolume(path).Connection, sql, arg, result);
                // The first row, or null when the query returns none.
                return result.Rows.FirstOrDefault();
            }
        }

        private static string Lookup(string path, string sql, object arg) {
            object[] row = Row(path, sql, arg);
            if (row == null) {
                throw new MetadataException(string.Format("No record for '{0}' on '{1}'", arg, path), NotFound);
            }
            return (string)row[0];
        }

        private static object Property(string path, string sql, object arg, out bool valid) {
            object[] row = Row(path, sql, arg);
            valid = (row != null);
            return valid ? row[0] : null;
        }

        private static string PathOfId(string id) {
            // Volumes are tried in turn and the first with a matching asset or bin gives the path;
            // callers hold _lock.
            foreach (Volume v in _volumes.Values) {
                Result result = new Result();
                Read(v.Connection, "SELECT path FROM assets WHERE id = @p0 UNION ALL SELECT path FROM bins WHERE id = @p0", id, result);
                if (result.Rows.Count > 0) return (string)result.Rows[0][0];
            }
            throw new MetadataException(string.Format("No record for '{0}'", id), NotFound);
        }

        private static ushort Query(string clientId, string path, string sql, object arg, out int count) {
            lock (_lock) {
                Result result = new Result { ClientId = clientId };
                Read(GetVolume(path).Connection, sql, arg, result);
                return AddResult(result, out count);
            }
        }

        private static ushort AddResult(Result result, out int count) {
            do {
                _lastResultCode++;
            } while ((_lastResultCode == 0) || _results.ContainsKey(_lastResultCode));
            _results[_lastResultCode] = result;
            count = result.Rows.Count;
            return _lastResultCode;
        }

        private static Result GetResult(ushort resultCode) {
            Result result;
            // A closed or never issued code throws NotFound.
            if (!_results.TryGetValue(resultCode, out result)) {
                throw new MetadataException(string.Format("No result {0}", resultCode), NotFound);
            }
            return result;
        }

        private static int Column(Result result, string name) {
            // First column whose name matches with case ignored, or -1.
            return Array.FindIndex(result.Columns, c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
