// Connects to the metadata server on 127.0.0.1 for volume MV1:, keeps a bin and two assets there,
// queries them and reads one back. Start the stand-in server first (see README.md).
using System;
using IxmeZo.Mseries.MetadataSrv;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            MetadataProxy proxy = new MetadataProxy();
            // The volume name passed here is the prefix of every bin path below and the scope
            // given to SelectAssets.
            proxy.ConnectEx("127.0.0.1", null, "MV1:", false);
            Console.WriteLine("Connected: {0}", proxy.IsServerConnected("MV1:"));
            string clientId = proxy.RegisterClient(Environment.MachineName, Environment.UserName, "");
            Console.WriteLine("Registered client {0}", clientId);

            // The timestamp suffix gives each run a new bin, so runs in different seconds don't
            // collide.
            string bin = "MV1:/Example" + DateTime.Now.ToString("yyyyMMddHHmmss");
            proxy.CreateBin(clientId, bin);
            proxy.CreateAsset(clientId, bin + "/Story1", "<clip version=\"4\"><title>Story one</title></clip>");
            proxy.CreateAsset(clientId, bin + "/Story2", "<clip version=\"4\"><title>Story two</title></clip>");

            int count;
            // The LIKE pattern with a trailing % matches every asset path under the new bin, such
            // as bin + "/Story1"; count receives the number of matches.
            ushort results = proxy.SelectAssets(clientId, "MV1:", "path LIKE '" + bin + "/%'", out count);
            // Reads the path property of rows 0 to count, then overwrites count with the out value
            // that is printed next.
            object[] paths = (object[])proxy.GetResultProperty(results, "path", 0, count, out count);
            Console.WriteLine("SelectAssets found {0}:", count);
            foreach (object path in paths)
                Console.WriteLine("  {0}", path);
            // Closes the results handle only after every read from it is done.
            proxy.CloseResults(results);

            bool valid;
            object xml = proxy.GetAssetProperty(bin + "/Story1", "xml", out valid);
            Console.WriteLine("XML of {0}/Story1: {1}", bin, xml);

            // Revokes the registered client id before disconnecting, while the connection still
            // exists.
            proxy.RevokeClient(clientId);
            proxy.Disconnect();
            Console.WriteLine("Disconnected");
        }
    }
}
