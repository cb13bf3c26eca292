using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NXTests
{
    /// <summary>
    /// Runs the NX device stand-in in this process, on a card folder of two files.
    /// </summary>
    public static class Device
    {
        public static readonly string CardFolder = MakeCard();
        public static readonly string FileA = File.ReadAllText(Path.Combine(CardFolder, "lap_a.csv"));
        public static readonly string FileB = File.ReadAllText(Path.Combine(CardFolder, "lap_b.csv"));

        static string MakeCard()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nxcard_" + Guid.NewGuid().ToString("N"), "NXCARD");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "lap_a.csv"), string.Concat(Enumerable.Range(1, 200).Select(i => $"a,{i},{i * 7 % 13}\n")));
            File.WriteAllText(Path.Combine(dir, "lap_b.csv"), string.Concat(Enumerable.Range(1, 500).Select(i => $"b,{i},{i * 3 % 17}\n")));
            File.SetLastWriteTimeUtc(Path.Combine(dir, "lap_a.csv"), new DateTime(2024, 5, 6, 7, 8, 9));
            return dir;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts the stand-in with these arguments (the card folder added) and waits until
        /// a listening one accepts connections.</summary>
        public static void Start(params string[] args)
        {
            var all = args.Concat(new[] { "--card", CardFolder }).ToArray();
            new Thread(() => NXDeviceStandIn.Program.Main(all)) { IsBackground = true }.Start();
            int listen = Array.IndexOf(args, "--listen");
            if (listen < 0) return;
            string[] hostPort = args[listen + 1].Split(':');
            WaitFor(() =>
            {
                try { using (new TcpClient(hostPort[0], int.Parse(hostPort[1]))) return true; }
                catch (SocketException) { return false; }
            });
        }

        /// <summary>A listening stand-in on a free loopback port; returns the port.</summary>
        public static int Listen(params string[] args)
        {
            int port = FreePort();
            Start(new[] { "--listen", "127.0.0.1:" + port }.Concat(args).ToArray());
            return port;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in time");
                Thread.Sleep(50);
            }
        }

        /// <summary>A reply decoded from a whole receive buffer, without its trailing NULs.</summary>
        public static string Text(string reply)
        {
            return reply.TrimEnd('\0');
        }
    }
}
