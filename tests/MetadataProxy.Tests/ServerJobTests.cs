/*
 * Drives MetadataProxy against a running server with the clip cache off, one behaviour per fact.
 * Most facts start with Connect(false) and use the ClientId, Proxy and Server that ServerTest
 * provides. MakeStory adds the News bin and Story1 for facts that need an asset and answers the
 * asset's id. Server errors are checked as COMException error codes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IxmeZo.Mseries.MetadataSrv;
using Microsoft.Win32;
using Xunit;

namespace MetadataProxyTests
{
    // Connection, clients, bins, assets, opens, attachments, access rules and notices through the
    // server, with no clip cache.
    public class ServerJobTests : ServerTest
    {
        private const string Story = "MV1:/News/Story1";

        private string MakeStory()
        {
            Proxy.CreateBin(ClientId, "MV1:/News");
            Proxy.CreateAsset(ClientId, Story, "<clip version=\"1\"/>");
            // The id is read back by path so that a fact can later rename, move or open Story1 by
            // id.
            return Proxy.GetAssetId(Story);
        }

        [Fact]
        public void ConnectExServesTheVolumeUntilDisconnectEx()
        {
            Connect(false);
            Assert.True(Proxy.IsServerConnected("MV1:"));
            Assert.Equal(new[] { "MV1:" }, Proxy.GetVolumes());
            // After DisconnectEx the volume no longer counts as connected, and GetVolumes answers
            // an empty array.
            Proxy.DisconnectEx("MV1:");
            Assert.False(Proxy.IsServerConnected("MV1:"));
            Assert.Empty((string[])Proxy.GetVolumes());
        }

        [Fact]
        public void DisconnectExTakesAnArrayOfVolumesLikeConnectExAndIgnoresTheirCase()
        {
            // Here ConnectEx takes the volume as an array, and DisconnectEx is given lower-case
            // mv1:, which still disconnects MV1:.
            Proxy.ConnectEx("127.0.0.1", null, new[] { "MV1:" }, false);
            Proxy.DisconnectEx(new[] { "mv1:" });
            Assert.False(Proxy.IsServerConnected("MV1:"));
            Assert.Empty((string[])Proxy.GetVolumes());
        }

        [Fact]
        public void ConnectTakesTheServerAndVolumeFromTheRegistry()
        {
            // Writes the server address as FSM1 and the volume as value 0 under vfs in HKLM, where
            // Connect is expected to find them. Writing there needs rights to write HKLM.
            using (RegistryKey man = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IxmeZo Group\MAN"))
            {
                man.SetValue("FSM1", "127.0.0.1");
                man.CreateSubKey("vfs").SetValue("0", "MV1:");
            }
            try
            {
                Proxy.Connect(false);
                Assert.True(Proxy.IsServerConnected("MV1:"));
                Proxy.Disconnect();
                Assert.False(Proxy.IsServerConnected("MV1:"));
            }
            finally
            {
                // The whole key is deleted in finally so that a failed assertion leaves no values
                // behind for later facts.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IxmeZo Group");
            }
        }

        [Fact]
        public void AClientIsKnownFromRegistrationUntilRevokedAndAgainWhenReregistered()
        {
            Connect(false);
            string bob = Proxy.RegisterClientEx("test", "bob", "secret", "domain", false);
            Assert.NotEqual(ClientId, bob);
            // Both registered clients get state N for Story1, which was never created.
            Assert.Equal("N", Proxy.GetAssetState(ClientId, "", Story, 0));
            Assert.Equal("N", Proxy.GetAssetState(bob, "", Story, 0));
            Proxy.RevokeClient(bob);
            // After RevokeClient the same id answers NU, and ReregisterClient with that id brings
            // back N.
            Assert.Equal("NU", Proxy.GetAssetState(bob, "", Story, 0));
            Proxy.ReregisterClient(bob, "test", "bob", "secret", "domain", false);
            Assert.Equal("N", Proxy.GetAssetState(bob, "", Story, 0));
        }

        [Fact]
        public void ARegistrationTheServerFailsIsAComError()
        {
            Connect(false);
            Server.Signal("STOP");
            Thread.Sleep(1000); // the connection monitor now waits on the stopped server, which is still primary
            // The registration runs on another thread so that it can block on the stopped server
            // while the server is disposed under it. Awaiting the task must then give a
            // COMException.
            Task<string> registration = Task.Run(() => Proxy.RegisterClient("test", "bob", ""));
            Thread.Sleep(1000);
            Server.Dispose();
            Assert.Throws<COMException>(() => registration.GetAwaiter().GetResult());
        }

        [Fact]
        public void BinsAreCreatedRenamedMovedAndDeletedWithWhatTheyHold()
        {
            Connect(false);
            Proxy.CreateBin(ClientId, "MV1:/News");
            Proxy.CreateBin(ClientId, "MV1:/News/Today");
            Proxy.CreateBin(ClientId, "MV1:/Archive");
            // Renaming News carries its child Today to Sport/Today, and the move and delete below
            // also act on the whole subtree.
            Proxy.RenameBin(ClientId, "MV1:/News", "Sport");
            Assert.False(Proxy.BinExists(ClientId, "MV1:/News"));
            Assert.True(Proxy.BinExists(ClientId, "MV1:/Sport/Today"));
            Proxy.MoveBin(ClientId, "MV1:/Sport", "MV1:/Archive/Sport");
            Assert.True(Proxy.BinExists(ClientId, "MV1:/Archive/Sport/Today"));
            Proxy.DeleteBin(ClientId, "MV1:/Archive");
            Assert.False(Proxy.BinExists(ClientId, "MV1:/Archive"));
            Assert.False(Proxy.BinExists(ClientId, "MV1:/Archive/Sport/Today"));
        }

        [Fact]
        public void AssetsAreCreatedRenamedMovedAndDeletedAndTheirFilesRemoved()
        {
            Connect(false);
            string id = MakeStory();
            Proxy.CreateAsset(ClientId, "MV1:/News/Story2", "<clip/>");
            Proxy.CreateBin(ClientId, "MV1:/Archive");
            // RenameAsset and MoveAsset address the asset by id, so the id from MakeStory stays
            // valid through both.
            Proxy.RenameAsset(ClientId, "MV1:", id, "Story3");
            Assert.False(Proxy.AssetExists(ClientId, Story));
            Assert.True(Proxy.AssetExists(ClientId, "MV1:/News/Story3"));
            Proxy.MoveAsset(ClientId, "MV1:", id, Proxy.GetBinId("MV1:/Archive"), "MV1:/Archive/Story3");
            Assert.True(Proxy.AssetExists(ClientId, "MV1:/Archive/Story3"));
            Proxy.DeleteAsset(ClientId, "MV1:/News/Story2");
            Assert.False(Proxy.AssetExists(ClientId, "MV1:/News/Story2"));
            Assert.True(Proxy.AssetExists(ClientId, "MV1:/Archive/Story3"));

            string media = Path.Combine(Server.BaseDir, "Story3.mxf");
            File.WriteAllText(media, "media");
            // DeleteFiles resolves the listed file names against the server's BaseDir, so the file
            // written there is gone afterwards.
            Proxy.DeleteFiles(ClientId, "MV1:", id, new[] { "Story3.mxf" });
            Assert.False(File.Exists(media));
        }

        [Fact]
        public void AnExclusiveOpenRefusesOtherWritersUntilClosed()
        {
            Connect(false);
            string id = MakeStory();
            string bob = Proxy.RegisterClient("test", "bob", "");
            bool readWrite;
            // An exclusive open answers the asset id with readWrite true, and the opener sees
            // state OW.
            Assert.Equal(id, Proxy.OpenAsset(ClientId, Story, Proxy.OpenExclusive, out readWrite));
            Assert.True(readWrite);
            Assert.Equal("OW", Proxy.GetAssetState(ClientId, id, Story, 0));
            // A read-write open by bob is refused with this error code while the exclusive open is
            // held, and bob sees LO.
            COMException refused = Assert.Throws<COMException>(() => Proxy.OpenAsset(bob, Story, Proxy.OpenReadWrite, out readWrite));
            Assert.Equal(-2147024864, refused.ErrorCode);
            Assert.Equal("LO", Proxy.GetAssetState(bob, id, Story, 0));

            // The holder of the exclusive open can still modify the asset, and the new xml is read
            // back before CloseAsset.
            Proxy.ModifyAsset(ClientId, "MV1:", id, Story, Proxy.OpenExclusive, "<clip version=\"4\"/>", "Story1 modified");
            bool valid;
            Assert.Equal("<clip version=\"4\"/>", Proxy.GetAssetProperty(Story, "xml", out valid));
            Proxy.CloseAsset(ClientId, "MV1:", id);

            // After the close, bob opens read-write, and ClientId's read-only open still succeeds
            // beside it with readWrite false and state OR.
            Proxy.OpenAsset(bob, Story, Proxy.OpenReadWrite, out readWrite);
            Assert.True(readWrite);
            Proxy.OpenAsset(ClientId, Story, Proxy.OpenReadOnly, out readWrite);
            Assert.False(readWrite);
            Assert.Equal("OR", Proxy.GetAssetState(ClientId, id, Story, 0));
        }

        [Fact]
        public void AttachmentsAndThumbnailsAreWrittenReadAndDeleted()
        {
            Connect(false);
            string id = MakeStory();
            // Guid names keep the two attachments apart from those of any other fact.
            string notes = Guid.NewGuid().ToString();
            string script = Guid.NewGuid().ToString();
            bool valid;
            Proxy.WriteAttachment(ClientId, "MV1:", id, notes, new byte[] { 1, 2, 3 });
            Proxy.WriteAttachment(ClientId, "MV1:", id, script, new byte[] { 4 });
            Assert.Equal(new byte[] { 1, 2, 3 }, Proxy.ReadAttachment(ClientId, "MV1:", id, notes, out valid));
            Assert.True(valid);
            // Deleting one attachment makes it answer null with valid false, while the other one
            // stays as written.
            Proxy.DeleteAttachment(ClientId, "MV1:", id, notes);
            Assert.Null(Proxy.ReadAttachment(ClientId, "MV1:", id, notes, out valid));
            Assert.False(valid);
            Assert.Equal(new byte[] { 4 }, Proxy.ReadAttachment(ClientId, "MV1:", id, script, out valid));

            // An asset with no thumbnail answers valid false; once a thumbnail is written, its
            // bytes come back unchanged.
            Proxy.ReadThumbnail(ClientId, "MV1:", id, Story, out valid);
            Assert.False(valid);
            Proxy.WriteThumbnail(ClientId, "MV1:", id, new byte[] { 0xFF, 0xD8 });
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, Proxy.ReadThumbnail(ClientId, "MV1:", id, Story, out valid));
            Assert.True(valid);
        }

        [Fact]
        public void ADeniedExploreIsRefusedToThatUserAlone()
        {
            Connect(false);
            string bob = Proxy.RegisterClient("test", "bob", "");
            string rules = "<rules><deny user=\"alice\" permission=\"Explore\" /></rules>";
            Proxy.SetAccessRules(ClientId, "MV1:/Secret", rules);
            Assert.Equal(rules, Proxy.GetAccessRules(ClientId, "MV1:/Secret"));
            // The rule denies alice only Explore: Read is still granted to her, and bob is still
            // granted Explore.
            Assert.False(Proxy.VerifyPermission(ClientId, "MV1:/Secret", Permissions.Explore));
            Assert.True(Proxy.VerifyPermission(ClientId, "MV1:/Secret", Permissions.Read));
            Assert.True(Proxy.VerifyPermission(bob, "MV1:/Secret", Permissions.Explore));
        }

        [Fact]
        public void ANoticeReachesTheServersChangeFeed()
        {
            Connect(false);
            uint iterCount = 0;
            int index = 0;
            // The first read drains earlier changes, so the second read answers only the notice.
            Proxy.GetChanges(ref iterCount, ref index, 100, true);
            Proxy.AddNotice("MV1:", "Story1 was played");
            string[] changes = (string[])Proxy.GetChanges(ref iterCount, ref index, 100, true);
            Assert.Single(changes);
            Assert.Contains("'Story1 was played'", changes[0]);
        }

        [Fact]
        public void ErrorsArriveAsComErrorsWithTheirHresult()
        {
            Connect(false);
            // An unknown volume and a missing parent bin raise different codes, and neither error
            // drops the connection.
            Assert.Equal(-2147200509, Assert.Throws<COMException>(() => Proxy.CreateBin(ClientId, "MV9:/News")).ErrorCode);
            Assert.Equal(-2147024894, Assert.Throws<COMException>(() => Proxy.CreateAsset(ClientId, "MV1:/None/Story1", "<clip/>")).ErrorCode);
            Assert.True(Proxy.IsServerConnected("MV1:"));
        }

        [Fact]
        public void ARemoteVolumesPathsAreLocalizedInAndMadeRemoteOut()
        {
            Connect(false, "//127.0.0.1/MV1:");
            Proxy.CreateBin(ClientId, "//127.0.0.1/MV1:/News");
            Assert.True(Proxy.BinExists(ClientId, "//127.0.0.1/MV1:/News"));
            string binId = Proxy.GetBinId("//127.0.0.1/MV1:/News");
            // A remote volume's paths go in with forward slashes, and GetBinPath answers them in
            // backslash form.
            Assert.Equal(@"\\127.0.0.1\MV1:/News", Proxy.GetBinPath("//127.0.0.1/MV1:", binId));
        }
    }
}
