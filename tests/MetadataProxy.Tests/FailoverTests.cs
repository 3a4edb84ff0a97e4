using System.Runtime.InteropServices;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataProxyTests
{
    // Job 13: a primary/backup pair on 127.0.0.1 and 127.0.0.2, and a server that stops answering.
    public class FailoverTests
    {
        private const int TimedOut = -2147200430;
        private readonly MetadataProxy _proxy = new MetadataProxy();

        [Fact]
        public void TheBackupTakesOverWithTheClientsAndNoticesResentToIt()
        {
            using (StandInServer primary = new StandInServer("127.0.0.1"))
            using (StandInServer backup = new StandInServer("127.0.0.2", true))
            {
                try
                {
                    _proxy.ConnectEx("127.0.0.1", "127.0.0.2", "MV1:", false);
                    string clientId = _proxy.RegisterClient("test", "alice", "");
                    _proxy.AddNotice("MV1:", "Story1 was played");

                    primary.Dispose();
                    ServerTest.WaitUntil(() => !_proxy.IsServerConnected("MV1:"));
                    backup.TakeOverAsPrimary();
                    ServerTest.WaitUntil(() => _proxy.IsServerConnected("MV1:"));

                    _proxy.CreateBin(clientId, "MV1:/News");
                    Assert.True(_proxy.BinExists(clientId, "MV1:/News"));
                    Assert.Equal("N", _proxy.GetAssetState(clientId, "", "MV1:/News/Story1", 0));
                    uint iterCount = 0;
                    int index = 0;
                    Assert.Contains((string[])_proxy.GetChanges(ref iterCount, ref index, 100, true),
                        change => change.Contains("'Story1 was played'"));
                }
                finally
                {
                    _proxy.Disconnect();
                }
            }
        }

        [Fact]
        public void ACallThatTheServerDoesNotAnswerEndsInAComError()
        {
            using (StandInServer server = new StandInServer("127.0.0.1"))
            {
                try
                {
                    _proxy.ConnectEx("127.0.0.1", null, "MV1:", false);
                    string clientId = _proxy.RegisterClient("test", "alice", "");
                    server.Signal("STOP");
                    Assert.Equal(TimedOut, Assert.Throws<COMException>(() => _proxy.CreateBin(clientId, "MV1:/News")).ErrorCode);
                }
                finally
                {
                    server.Signal("CONT");
                    _proxy.Disconnect();
                }
            }
        }

        [Fact]
        public void APairWhoseServersBothAnswerPrimaryIsRefused()
        {
            using (new StandInServer("127.0.0.1"))
            using (new StandInServer("127.0.0.2"))
            {
                try
                {
                    Assert.Equal(TimedOut, Assert.Throws<COMException>(() => _proxy.ConnectEx("127.0.0.1", "127.0.0.2", "MV1:", false)).ErrorCode);
                }
                finally
                {
                    _proxy.Disconnect();
                }
            }
        }
    }
}
