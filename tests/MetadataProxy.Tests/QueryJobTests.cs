/*
 * Holds the query facts for two concrete classes: ServerQueryTests passes false and ClipCacheTests
 * passes true, and every fact connects with that flag. The same assertions therefore check both
 * ways of answering. MakeRecords builds two bins, three assets and one attachment, and it waits
 * until the last asset and the attachment can be seen before any fact queries them.
 */
using System;
using Xunit;

namespace MetadataProxyTests
{
    // Queries, ids, paths and properties of records made through the server, answered by the
    // server's IMetadataCache or, with the clip cache, by DBCacheAccess.
    public abstract class QueryJobTests : ServerTest
    {
        /// <summary>
        /// The HResult expected from a result handle that has been closed, compared with
        /// Exception.HResult.
        /// </summary>
        private const int NotFound = -2147024894;
        private readonly bool _useClipCache;
        /// <summary>
        /// A new Guid for each instance, so each fact's attachment has a name that no other fact
        /// uses.
        /// </summary>
        private readonly string _extensionId = Guid.NewGuid().ToString();

        protected QueryJobTests(bool useClipCache)
        {
            _useClipCache = useClipCache;
        }

        private void MakeRecords()
        {
            Connect(_useClipCache);
            Proxy.CreateBin(ClientId, "MV1:/News");
            Proxy.CreateBin(ClientId, "MV1:/Sport");
            Proxy.CreateAsset(ClientId, "MV1:/News/Story1", "<clip>News</clip>");
            Proxy.CreateAsset(ClientId, "MV1:/News/Story2", "<clip>News</clip>");
            Proxy.CreateAsset(ClientId, "MV1:/Sport/Match1", "<clip>Sport</clip>");
            string assetId, binId;
            // Match1 is made last, and the facts rely on its lookup succeeding to mean that the
            // earlier bins and assets are there too.
            WaitUntil(() => Proxy.TryGetAssetId("MV1:/Sport/Match1", out assetId, out binId));
            // The attachment goes on Story1 under _extensionId. Waiting on its data property lets
            // SelectExtension and the assetid lookup find it later.
            Proxy.WriteAttachment(ClientId, "MV1:", Proxy.GetAssetId("MV1:/News/Story1"), _extensionId, new byte[] { 1 });
            bool valid;
            WaitUntil(() => Proxy.GetExtensionProperty("MV1:", _extensionId, "data", out valid) != null);
        }

        [Fact]
        public void QueriesAnswerTheirRowsByColumnAndAsXml()
        {
            MakeRecords();
            int count;
            // Ordered by path, the three rows are Story1, Story2 and Match1.
            ushort result = Proxy.Select(ClientId, "MV1:", "SELECT path FROM assets ORDER BY path", out count);
            Assert.Equal(3, count);
            // Starting at row 1 with a limit of 5 answers the two rows left and sets count to 2.
            Assert.Equal(new object[] { "MV1:/News/Story2", "MV1:/Sport/Match1" }, Proxy.GetResultProperty(result, "path", 1, 5, out count));
            Assert.Equal(2, count);
            // One row from row 0 comes back as XML, with each column as an element inside row.
            Assert.Equal(new[] { "<row><path>MV1:/News/Story1</path></row>" }, Proxy.GetXmlResults(result, 0, 1, out count));

            // The where clause matches the two News assets by their xml text.
            Proxy.SelectAssets(ClientId, "MV1:", "xml = '<clip>News</clip>'", out count);
            Assert.Equal(2, count);
            Proxy.SelectBins(ClientId, "MV1:", "path = 'MV1:/Sport'", out count);
            Assert.Equal(1, count);
            Proxy.SelectExtension(ClientId, "MV1:", "", out count);
            Assert.Equal(1, count);
            result = Proxy.EnumerateVolumes(ClientId, out count);
            Assert.Equal(new object[] { "MV1:" }, Proxy.GetResultProperty(result, "name", 0, 5, out count));
            Proxy.EnumerateBins(ClientId, "MV1:", out count);
            Assert.Equal(2, count);
            result = Proxy.EnumerateAssets(ClientId, "MV1:/News", out count);
            Assert.Equal(new object[] { "MV1:/News/Story1", "MV1:/News/Story2" }, Proxy.GetResultProperty(result, "path", 0, 5, out count));
            Assert.Equal(2, Proxy.GetNumAssets("MV1:/News"));
        }

        [Fact]
        public void IdsPathsAndPropertiesLeadToTheSameRecords()
        {
            MakeRecords();
            string binId = Proxy.GetBinId("MV1:/News");
            string assetId = Proxy.GetAssetId("MV1:/News/Story1");
            Assert.Equal("MV1:/News", Proxy.GetBinPath("MV1:", binId));
            Assert.Equal("MV1:/News/Story1", Proxy.GetAssetPath("MV1:", assetId));
            string foundId, parentId;
            Assert.True(Proxy.TryGetAssetId("MV1:/News/Story1", out foundId, out parentId));
            Assert.Equal(new[] { assetId, binId }, new[] { foundId, parentId });
            Assert.True(Proxy.TryGetBinId("MV1:/News", out foundId, out parentId));
            // A top-level bin answers an empty parent id.
            Assert.Equal(new[] { binId, "" }, new[] { foundId, parentId });
            // CreatePath joins the volume, bin and asset name, here MV1:, News and Story9, though
            // no such asset exists.
            Assert.Equal("MV1:/News/Story9", Proxy.CreatePath("MV1:", "News", "Story9"));
            Assert.Equal(Server.BaseDir, Proxy.GetBaseDir("MV1:"));
            bool valid;
            Assert.Equal("<clip>News</clip>", Proxy.GetAssetProperty("MV1:/News/Story1", "xml", out valid));
            Assert.Equal(binId, Proxy.GetBinProperty("MV1:/News", "id", out valid));
            Assert.Equal(assetId, Proxy.GetExtensionProperty("MV1:", _extensionId, "assetid", out valid));
            Assert.True(valid);

            // RenameId puts the News bin under Sport; its asset's path follows, and the bin's
            // parentid becomes the Sport bin's id.
            Proxy.RenameId(binId, "MV1:/Sport/News");
            Assert.Equal("MV1:/Sport/News/Story1", Proxy.GetAssetPath("MV1:", assetId));
            Assert.Equal(Proxy.GetBinId("MV1:/Sport"), Proxy.GetBinProperty("MV1:/Sport/News", "parentid", out valid));
            // Removing the bin's id takes its asset with it, while Match1 in Sport stays.
            Proxy.RemoveId(binId);
            Assert.False(Proxy.TryGetAssetId("MV1:/Sport/News/Story1", out foundId, out parentId));
            Assert.True(Proxy.TryGetAssetId("MV1:/Sport/Match1", out foundId, out parentId));
        }

        [Fact]
        public void AResultIsGoneAfterCloseResultsAndAllOfAClientsAfterCloseAllResults()
        {
            MakeRecords();
            string bob = Proxy.RegisterClient("test", "bob", "");
            int count;
            ushort bins = Proxy.SelectBins(ClientId, "MV1:", "", out count);
            ushort assets = Proxy.SelectAssets(ClientId, "MV1:", "", out count);
            ushort bobs = Proxy.SelectAssets(bob, "MV1:", "", out count);
            // Closing one handle makes only that handle answer NotFound.
            Proxy.CloseResults(bins);
            Assert.Equal(NotFound, Record.Exception(() => Proxy.GetResultProperty(bins, "path", 0, 5, out count)).HResult);
            Proxy.GetResultProperty(assets, "path", 0, 5, out count);
            Assert.Equal(3, count);
            // CloseAllResults closes the rest of ClientId's results, but bob's result, held for
            // another client, still answers its three rows.
            Proxy.CloseAllResults(ClientId);
            Assert.Equal(NotFound, Record.Exception(() => Proxy.GetXmlResults(assets, 0, 5, out count)).HResult);
            Proxy.GetResultProperty(bobs, "path", 0, 5, out count);
            Assert.Equal(3, count);
        }

        [Fact]
        public void ALookupOfAPathThatIsNotThereAnswersValidFalseOrTryGetFalse()
        {
            Connect(_useClipCache);
            bool valid;
            string id, parentId;
            // A missing record answers null with valid false rather than throwing, and the TryGet
            // forms answer false.
            Assert.Null(Proxy.GetAssetProperty("MV1:/News/None", "xml", out valid));
            Assert.False(valid);
            Proxy.GetBinProperty("MV1:/None", "id", out valid);
            Assert.False(valid);
            Proxy.GetExtensionProperty("MV1:", "none", "data", out valid);
            Assert.False(valid);
            Assert.False(Proxy.TryGetAssetId("MV1:/News/None", out id, out parentId));
            Assert.False(Proxy.TryGetBinId("MV1:/None", out id, out parentId));
        }
    }

    public class ServerQueryTests : QueryJobTests
    {
        /// <summary>
        /// With false, the inherited facts connect without the clip cache.
        /// </summary>
        public ServerQueryTests() : base(false)
        {
        }
    }
}
