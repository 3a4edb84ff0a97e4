/*
 * Runs every fact of QueryJobTests a second time through the clip cache, then adds facts only a
 * cache needs: that server changes reach it, how the change feed is counted and filtered, that
 * access rules hide assets per user, and that a failed attach or a repeated update leaves it as it
 * should be. Each fact connects with Connect(true). A server change reaches the cache only later,
 * so each fact waits on WaitUntil for a lookup to succeed before asserting anything that depends
 * on it.
 */
using System;
using System.IO;
using System.Text;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataProxyTests
{
    // With useClipCache, the queries of QueryJobTests, the change feed and the access rules
    // through the clip cache that the connection keeps current from the server.
    public class ClipCacheTests : QueryJobTests
    {
        /// <summary>
        /// The base constructor stores the flag and each inherited fact passes it to Connect, so
        /// all of QueryJobTests runs here through the cache.
        /// </summary>
        public ClipCacheTests() : base(true)
        {
        }

        [Fact]
        public void ChangesMadeThroughTheServerShowInTheCache()
        {
            Connect(true);
            string id, binId;
            Proxy.CreateBin(ClientId, "MV1:/News");
            Proxy.CreateBin(ClientId, "MV1:/Archive");
            Proxy.CreateAsset(ClientId, "MV1:/News/Story1", "<clip/>");
            // Each WaitUntil holds the fact until the cache answers the path that the previous
            // change produced, before the next change is made.
            WaitUntil(() => Proxy.TryGetAssetId("MV1:/News/Story1", out id, out binId));
            Proxy.RenameBin(ClientId, "MV1:/News", "Sport");
            // The rename changes only the bin, so finding Story1 under Sport shows that the cache
            // rewrote the paths of the assets that the bin holds.
            WaitUntil(() => Proxy.TryGetAssetId("MV1:/Sport/Story1", out id, out binId));
            Proxy.MoveBin(ClientId, "MV1:/Sport", "MV1:/Archive/Sport");
            // After the move, the asset must resolve by its new path and must also carry the id of
            // the bin now found under Archive.
            WaitUntil(() => Proxy.TryGetAssetId("MV1:/Archive/Sport/Story1", out id, out binId)
                && binId == Proxy.GetBinId("MV1:/Archive/Sport"));
            Proxy.DeleteAsset(ClientId, "MV1:/Archive/Sport/Story1");
            // The deletion is seen when the asset count of the moved bin drops to zero.
            WaitUntil(() => Proxy.GetNumAssets("MV1:/Archive/Sport") == 0);
        }

        [Fact]
        public void TheChangeFeedAnswersChangesAfterTheIndexAndThisClientsOwnApart()
        {
            Connect(true);
            object snapshot;
            uint iterCount;
            int index;
            Proxy.Copy("MV1:", 0, out snapshot, out iterCount, out index);
            // Copy answers the snapshot as a byte array, and its header text marks it as an SQLite
            // database file.
            Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString((byte[])snapshot));

            iterCount = 0;
            // A read of up to int.MaxValue entries drains what is already in the feed, so start is
            // the index after all earlier changes.
            Proxy.GetChanges(ref iterCount, ref index, int.MaxValue, true);
            int start = index;
            uint before = 0;
            // The instance id and its counter are read before the two changes so that both can be
            // compared after them.
            string instance = Proxy.GetInstanceId(ref before);
            Proxy.CreateBin(ClientId, "MV1:/News");
            string id, parentId;
            WaitUntil(() => Proxy.TryGetBinId("MV1:/News", out id, out parentId));
            Proxy.ClientUpdate("Story1 was played");

            // Two entries follow start, in order: the bin creation and the ClientUpdate text. The
            // index moves on by exactly two, so a start of 7 gives 9.
            string[] all = (string[])Proxy.GetChanges(ref iterCount, ref index, 10, true);
            Assert.Equal(2, all.Length);
            Assert.Contains("'MV1:/News'", all[0]);
            Assert.Contains("'Story1 was played'", all[1]);
            Assert.Equal(start + 2, index);
            // From the advanced index GetChangesEx has nothing new. Rewound to start with false,
            // it answers only the ClientUpdate entry and leaves out the bin creation that this
            // client made.
            Assert.Empty((string[])Proxy.GetChangesEx("MV1:", ref iterCount, ref index, 10, true));
            index = start;
            Assert.Equal(new[] { all[1] }, Proxy.GetChangesEx("MV1:", ref iterCount, ref index, 10, false));

            uint after = 0;
            Assert.Equal(instance, Proxy.GetInstanceId(ref after));
            Assert.True(Guid.TryParse(instance, out Guid parsed));
            // The id stays the same and parses as a Guid, while the counter answered with it grew
            // by two, one for each change.
            Assert.Equal(before + 2, after);
        }

        [Fact]
        public void AssetsOfABinThatTheClientMayNotExploreAreLeftOut()
        {
            Connect(true);
            string bob = Proxy.RegisterClient("test", "bob", "");
            Proxy.CreateBin(ClientId, "MV1:/News");
            Proxy.CreateBin(ClientId, "MV1:/Secret");
            Proxy.CreateAsset(ClientId, "MV1:/News/Story1", "<clip/>");
            Proxy.CreateAsset(ClientId, "MV1:/Secret/Story2", "<clip/>");
            // The rule denies Explore to alice alone, the user that ClientId was registered for;
            // bob has no rule against him.
            Proxy.SetAccessRules(ClientId, "MV1:/Secret", "<rules><deny user=\"alice\" permission=\"Explore\" /></rules>");
            string id, binId;
            WaitUntil(() => Proxy.TryGetAssetId("MV1:/Secret/Story2", out id, out binId));
            int count;
            ushort result = Proxy.SelectAssets(ClientId, "MV1:", "", out count);
            // For alice the volume-wide selection answers only News/Story1, with the asset in
            // Secret left out; bob counts both assets.
            Assert.Equal(new object[] { "MV1:/News/Story1" }, Proxy.GetResultProperty(result, "path", 0, 5, out count));
            Proxy.SelectAssets(bob, "MV1:", "", out count);
            Assert.Equal(2, count);
            Proxy.EnumerateAssets(ClientId, "MV1:/Secret", out count);
            Assert.Equal(0, count);
            Proxy.EnumerateAssets(bob, "MV1:/Secret", out count);
            Assert.Equal(1, count);
        }

        [Fact]
        public void ExcludingBinsFromAResultWithoutBinIdsLeavesItsRows()
        {
            Connect(true);
            Proxy.CreateBin(ClientId, "MV1:/News");
            string id, parentId;
            WaitUntil(() => Proxy.TryGetBinId("MV1:/News", out id, out parentId));
            int count;
            ushort result = Proxy.SelectBins(ClientId, "MV1:", "", out count);
            // The result holds only the News bin row, so excluding Secret, which is not in it,
            // still answers 1.
            Assert.Equal(1, new DBCacheAccess(true).ExcludeResultBinInfo(result, new[] { "MV1:/Secret" }));
        }

        [Fact]
        public void ASnapshotThatCannotBeOpenedLeavesNoCopyBehind()
        {
            string snapshot = Path.GetTempFileName();
            File.WriteAllText(snapshot, "not a database, but long enough to be read as one");
            // Cache copies in the temp folder are counted before and after an Attach of a text
            // file that is not a database. An unchanged count means any copy that Attach made
            // before it threw was removed.
            int copies = Directory.GetFiles(Path.GetTempPath(), "MetadataCache-*.db").Length;
            Assert.ThrowsAny<Exception>(() => new DBCacheAccess(true).Attach("MV2:", 0, snapshot));
            Assert.Equal(copies, Directory.GetFiles(Path.GetTempPath(), "MetadataCache-*.db").Length);
            File.Delete(snapshot);
        }

        [Fact]
        public void ChangesAppliedTwiceLeaveTheCacheAsOnce()
        {
            Connect(true);
            uint iterCount = 0;
            int index = 0;
            // The feed is drained first so that start marks the point just before this fact's four
            // changes.
            Proxy.GetChanges(ref iterCount, ref index, int.MaxValue, true);
            int start = index;
            Proxy.CreateBin(ClientId, "MV1:/News");
            Proxy.CreateAsset(ClientId, "MV1:/News/Story1", "<clip/>");
            Proxy.AddNotice("MV1:", "Story1 was played");
            Proxy.RenameBin(ClientId, "MV1:/News", "Sport");
            string id, binId;
            WaitUntil(() => Proxy.TryGetAssetId("MV1:/Sport/Story1", out id, out binId));

            index = start;
            // Rewinds to start and replays the same changes through Update, after the connection's
            // cache has already applied them.
            new DBCacheAccess(true).Update(Proxy.GetChanges(ref iterCount, ref index, int.MaxValue, true));
            int count;
            // UNION ALL keeps duplicates, so a bin, asset or notice applied twice would show up as
            // an extra value in the answered column.
            ushort result = Proxy.Select(ClientId, "MV1:",
                "SELECT path FROM bins UNION ALL SELECT path FROM assets UNION ALL SELECT notice FROM notices", out count);
            Assert.Equal(new object[] { "MV1:/Sport", "MV1:/Sport/Story1", "Story1 was played" },
                Proxy.GetResultProperty(result, "path", 0, 5, out count));
        }
    }
}
