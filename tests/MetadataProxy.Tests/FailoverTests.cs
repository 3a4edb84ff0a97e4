/*
 * Checks MetadataProxy when servers of a pair fail or misbehave. It covers a backup that takes
 * over and receives the registered client and the notice again, a backup lost in the middle of its
 * takeover, a server lost while a connection is prepared, a call that gets no answer, and a pair
 * that cannot be connected. LogTrigger ties a server's disposal to a line that the library traces,
 * so a failure lands at an exact step. NoticeThenTakeOver builds the shared starting state, and
 * each fact disconnects in finally before its servers are disposed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataProxyTests
{
    // Failover: a primary/backup pair on 127.0.0.1 and 127.0.0.2, and a server that stops answering.
    public class FailoverTests
    {
        /// <summary>
        /// The error code that each failure fact compares with COMException.ErrorCode.
        /// </summary>
        private const int TimedOut = -2147200430;
        /// <summary>
        /// xUnit makes a new instance for each fact, so each fact drives its own proxy.
        /// </summary>
        private readonly MetadataProxy _proxy = new MetadataProxy();

        // Runs an action once, on the thread that logs it, when the library logs a line that holds the text.
        private sealed class LogTrigger : TraceListener
        {
            private readonly string _text;
            private Action _action;

            public LogTrigger(string text, Action action)
            {
                _text = text;
                _action = action;
                // Adding itself in the constructor means the trigger listens from creation until
                // Dispose removes it.
                Trace.Listeners.Add(this);
            }

            public bool Fired
            {
                // True once the action has run, because WriteLine leaves null in the field when it
                // takes the action.
                get { return _action == null; }
            }

            public override void Write(string message)
            {
                // Each written piece is matched on its own, so text split across two Write calls
                // would not match.
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                // Interlocked.Exchange takes the action and leaves null in one step, so when
                // several threads log matching lines at once, only one gets the action and it runs
                // once.
                Action action = message.Contains(_text) ? Interlocked.Exchange(ref _action, null) : null;
                if (action != null)
                    action();
            }

            protected override void Dispose(bool disposing)
            {
                // Removing the listener stops the library's later trace lines from reaching a
                // disposed trigger.
                Trace.Listeners.Remove(this);
                base.Dispose(disposing);
            }
        }

        // Connects to the pair, registers a client and adds a notice; then the primary stops and the backup takes over.
        private string NoticeThenTakeOver(StandInServer primary, StandInServer backup)
        {
            _proxy.ConnectEx("127.0.0.1", "127.0.0.2", "MV1:", false);
            string clientId = _proxy.RegisterClient("test", "alice", "");
            // The notice is added while the primary serves, so finding it in the feed later shows
            // that it was sent again to the new primary.
            _proxy.AddNotice("MV1:", "Story1 was played");

            primary.Dispose();
            // The backup takes over only after the proxy reports the volume as disconnected, so
            // the proxy sees the primary lost before a new one appears.
            ServerTest.WaitUntil(() => !_proxy.IsServerConnected("MV1:"));
            backup.TakeOverAsPrimary();
            return clientId;
        }

        private void AssertTheNoticeIsInTheChangeFeed()
        {
            uint iterCount = 0;
            int index = 0;
            Assert.Contains((string[])_proxy.GetChanges(ref iterCount, ref index, 100, true),
                change => change.Contains("'Story1 was played'"));
        }

        [Fact]
        public void TheBackupTakesOverWithTheClientsAndNoticesResentToIt()
        {
            using (StandInServer primary = new StandInServer("127.0.0.1"))
            using (StandInServer backup = new StandInServer("127.0.0.2", true))
            {
                try
                {
                    string clientId = NoticeThenTakeOver(primary, backup);
                    ServerTest.WaitUntil(() => _proxy.IsServerConnected("MV1:"));

                    _proxy.CreateBin(clientId, "MV1:/News");
                    Assert.True(_proxy.BinExists(clientId, "MV1:/News"));
                    // The client id registered with the primary is used unchanged after the
                    // takeover, and its state is N, the same state a registered client gets in
                    // ServerJobTests.
                    Assert.Equal("N", _proxy.GetAssetState(clientId, "", "MV1:/News/Story1", 0));
                    AssertTheNoticeIsInTheChangeFeed();
                }
                finally
                {
                    _proxy.Disconnect();
                }
            }
        }

        [Fact]
        public void NoticesOutliveABackupLostWhileItTakesOver()
        {
            using (StandInServer primary = new StandInServer("127.0.0.1"))
            using (StandInServer backup = new StandInServer("127.0.0.2", true))
            using (LogTrigger trigger = new LogTrigger("'127.0.0.2' taking over as primary", backup.Dispose))
            {
                StandInServer restarted = null;
                try
                {
                    NoticeThenTakeOver(primary, backup);
                    ServerTest.WaitUntil(() => trigger.Fired);
                    // The restarted server at the backup address is made without the second flag,
                    // and it is the server that the proxy must reconnect to.
                    restarted = new StandInServer("127.0.0.2");
                    Thread.Sleep(15000); // the connection monitor waits 15 s before it connects again
                    ServerTest.WaitUntil(() => _proxy.IsServerConnected("MV1:"));

                    // The notice must still reach the feed after the failed takeover and the
                    // reconnect.
                    AssertTheNoticeIsInTheChangeFeed();
                }
                finally
                {
                    _proxy.Disconnect();
                    // restarted stays null if the fact failed before creating it.
                    if (restarted != null)
                        restarted.Dispose();
                }
            }
        }

        [Fact]
        public void AServerLostWhileThePrimaryIsPreparedFailsTheConnectionNotTheProcess()
        {
            using (StandInServer server = new StandInServer("127.0.0.1"))
            using (new LogTrigger("Caching clips from 127.0.0.1", server.Dispose))
            {
                try
                {
                    // The server is disposed when the library logs that it is caching clips,
                    // during a connect with the flag true. ConnectEx must then throw a
                    // COMException with TimedOut.
                    Assert.Equal(TimedOut, Assert.Throws<COMException>(() => _proxy.ConnectEx("127.0.0.1", null, "MV1:", true)).ErrorCode);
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
                    // STOP leaves the server unanswering, so the next call ends in TimedOut. CONT
                    // in finally sets it running again before Disconnect and the server's
                    // disposal.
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
                    // Both servers are made without the second flag, and ConnectEx refuses that
                    // pair with TimedOut.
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
