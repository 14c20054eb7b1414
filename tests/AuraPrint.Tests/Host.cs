using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuraPrint.Tests
{
    // Loopback ports and the engine's data folder, which the tests share and so run one at a time.
    internal static class Host
    {
        public static TcpListener Listen(out int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return listener;
        }

        public static int ClosedPort()
        {
            Listen(out int port).Stop();
            return port;
        }

        public static void ResetData()
        {
            foreach (string f in new[] { AppMeta.ConfigPath, AppMeta.StatePath, Path.Combine(AppMeta.DataDir, "last_diagnose.txt") })
            {
                if (File.Exists(f)) File.Delete(f);
            }
        }
    }
}
