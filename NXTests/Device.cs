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

        /// <summary>A link to a listening stand-in that passes the device's replies on in 128-byte
        /// pieces, 25 ms apart, as a slow network splits them; returns the port to connect to.</summary>
        public static int SlowLink(int devicePort)
        {
            var link = new TcpListener(IPAddress.Loopback, 0);
            link.Start();
            new Thread(() =>
            {
                Socket client = link.AcceptSocket();
                client.NoDelay = true;
                Socket device = new TcpClient("127.0.0.1", devicePort).Client;
                new Thread(() => Pass(client, device, 0)) { IsBackground = true }.Start();
                Pass(device, client, 25);
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)link.LocalEndpoint).Port;
        }

        static void Pass(Socket from, Socket to, int pauseMs)
        {
            var piece = new byte[128];
            try
            {
                for (int n; (n = from.Receive(piece)) > 0; Thread.Sleep(pauseMs))
                    to.Send(piece, n, SocketFlags.None);
            }
            catch (SocketException) { }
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
