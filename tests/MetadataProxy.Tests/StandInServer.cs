using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataProxyTests
{
    // Runs the stand-in metadata server (MetadataServer.exe) for volume MV1: and stops it again.
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;

        public StandInServer(string address, bool backup = false)
        {
            BaseDir = Path.Combine(Path.GetTempPath(), "MetadataServer-" + Guid.NewGuid());
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MetadataServer.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono",
                string.Format("\"{0}\" {1} MV1:={2}{3}", exe, address, BaseDir, backup ? " --backup" : ""));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            _process = Process.Start(info);
            // Blocks on the first output line; any other line, or end of output (null), cleans up
            // and then fails the constructor.
            if (_process.StandardOutput.ReadLine() != "ready")
            {
                Dispose();
                throw new InvalidOperationException("The stand-in server did not start on " + address);
            }
        }

        public string BaseDir { get; private set; }

        public void TakeOverAsPrimary()
        {
            _process.StandardInput.WriteLine("primary");
        }

        public void Signal(string name)
        {
            // The name goes to kill as its -name option, aimed at the server's pid, and the call
            // waits for kill to finish.
            using (Process kill = Process.Start("kill", "-" + name + " " + _process.Id))
                kill.WaitForExit();
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
            if (Directory.Exists(BaseDir))
                Directory.Delete(BaseDir, true);
        }
    }

    // A test with its own stand-in server on 127.0.0.1 and a MetadataProxy to reach it.
    public abstract class ServerTest : IDisposable
    {
        protected readonly StandInServer Server = new StandInServer("127.0.0.1");
        protected readonly MetadataProxy Proxy = new MetadataProxy();
        protected string ClientId;

        protected void Connect(bool useClipCache, string volume = "MV1:")
        {
            Proxy.ConnectEx("127.0.0.1", null, volume, useClipCache);
            ClientId = Proxy.RegisterClient("test", "alice", "");
        }

        internal static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, then checks once more, so a condition met on the
            // last try still passes.
            for (int ii = 0; ii < 100 && !condition(); ++ii)
                Thread.Sleep(100);
            Assert.True(condition(), "Not true within 10 seconds");
        }

        public virtual void Dispose()
        {
            Proxy.Disconnect();
            Server.Dispose();
        }
    }
}
