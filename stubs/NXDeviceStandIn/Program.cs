// STAND-IN for the NX device (the data logger itself, which these machines do not have). It plays
// the device's side of the command protocol over TCP:
//   --listen ADDR:PORT    wait for clients (HotSpot tab, library clients, Bluetooth stand-in)
//   --connect ADDR:PORT   join the PC listener, sending the hello MAC_ADDRESS=<mac> first
//   --card DIR            the SD card's files (see SdCard.cs)
//   --nxnet               reply in the NxNet layout (NXNET_NXDevice_WiFi_90) instead of the OTA one
//   --mac, --firmware, --battery-state, --battery-volts, --temperature   the simulated device state
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NS_NXDevice;

namespace NXDeviceStandIn
{
    public class Program
    {
        readonly Dictionary<string, string> options;
        readonly SdCard card;
        readonly bool nxnet;
        string mode = "CMD";

        Program(Dictionary<string, string> options)
        {
            this.options = options;
            card = new SdCard(Option("card", "."));
            nxnet = options.ContainsKey("nxnet");
        }

        string Option(string name, string fallback)
        {
            return options.TryGetValue(name, out string value) ? value : fallback;
        }

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                options[args[i].Substring(2)] = hasValue ? args[++i] : "";
            }
            var device = new Program(options);

            if (options.TryGetValue("connect", out string connectTo))
            {
                using (var client = new TcpClient())
                {
                    client.Connect(ParseEndPoint(connectTo));
                    byte[] hello = Encoding.ASCII.GetBytes("MAC_ADDRESS=" + device.Option("mac", "70:B3:D5:4E:58:01"));
                    client.GetStream().Write(hello, 0, hello.Length);
                    device.Serve(client);
                }
                return 0;
            }
            if (options.TryGetValue("listen", out string listenOn))
            {
                var listener = new TcpListener(ParseEndPoint(listenOn));
                listener.Start();
                Console.WriteLine("NX device stand-in listening on {0}", listener.LocalEndpoint);
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => { using (client) device.Serve(client); }) { IsBackground = true }.Start();
                }
            }
            Console.Error.WriteLine("usage: NXDeviceStandIn (--listen|--connect) ADDR:PORT --card DIR [--nxnet] [--mac M] [--firmware V] [--battery-state S] [--battery-volts V] [--temperature T]");
            return 2;
        }

        static IPEndPoint ParseEndPoint(string text)
        {
            int colon = text.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(text.Substring(0, colon)), int.Parse(text.Substring(colon + 1)));
        }

        static byte[] ReadExact(Stream s, int count)
        {
            var bytes = new byte[count];
            for (int n = 0, got; n < count; n += got)
                if ((got = s.Read(bytes, n, count - n)) == 0) throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>Reads command frames ($MTX, three digits, one byte, arguments, CR LF) until the
        /// link closes.</summary>
        void Serve(TcpClient client)
        {
            NetworkStream s = client.GetStream();
            try
            {
                var window = new Queue<byte>();
                while (true)
                {
                    // Find the start of the next frame.
                    window.Enqueue(ReadExact(s, 1)[0]);
                    if (window.Count > 4) window.Dequeue();
                    if (Encoding.ASCII.GetString(window.ToArray()) != "$MTX") continue;
                    window.Clear();

                    byte[] head = ReadExact(s, 4);
                    string command = Encoding.ASCII.GetString(head, 0, 3);
                    if (!Answer(command, s)) return;
                }
            }
            catch (IOException) { }
        }

        /// <summary>Reads the command's arguments and trailing CR LF, then replies; false ends the
        /// link.</summary>
        bool Answer(string command, NetworkStream s)
        {
            switch (command)
            {
                case "222":
                case "223":
                    uint address = BitConverter.ToUInt32(ReadExact(s, 4), 0);
                    uint count = BitConverter.ToUInt32(ReadExact(s, 4), 0);
                    ReadExact(s, 2);
                    SendBlocks(s, address, count);
                    return true;
                case "333":
                    uint writeAddress = BitConverter.ToUInt32(ReadExact(s, 4), 0);
                    card.Write(writeAddress, ReadExact(s, NXDevice_Constants.BlockByteSize));
                    ReadExact(s, 2);
                    return true;
            }
            ReadExact(s, 2);
            switch (command)
            {
                case "111": SendValue(s, "Firmware", Option("firmware", "NX-1.0.0")); return true;
                case "113": SendValue(s, "BatteryChargingState", Option("battery-state", "Charging")); return true;
                case "114": SendValue(s, "BatteryVolts", Option("battery-volts", "3.92")); return true;
                case "115": SendValue(s, "Temperature", Option("temperature", "24.5")); return true;
                case "010": SendText(s, string.Format("SD-Card formatted: {0} files erased", card.Format())); return true;
                case "120": mode = "CMD"; SendText(s, "Mode=" + mode); return true;
                case "130": mode = "DATA"; SendText(s, "Mode=" + mode); return true;
                case "980": return false;
                case "999": Environment.Exit(0); return false;
                default: Console.WriteLine("unknown command {0}", command); return true;
            }
        }

        static void SendText(NetworkStream s, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>OTA layout: plain text for firmware, name=value for the sensors. NxNet layout: a
        /// name=value message, its length at byte 4 and its text from byte 6.</summary>
        void SendValue(NetworkStream s, string name, string value)
        {
            if (!nxnet)
            {
                SendText(s, name == "Firmware" ? value : name + "=" + value);
                return;
            }
            byte[] text = Encoding.ASCII.GetBytes(name + "=" + value);
            var message = new List<byte> { 0x4E, 0x58, 0x02, 0x01, (byte)text.Length, 0 };
            message.AddRange(text);
            s.Write(Framed(message), 0, message.Count + 2);
        }

        /// <summary>OTA layout and NxNet multi-block replies: count x 512 raw bytes. NxNet one-block
        /// reply: a 522-byte frame, header, block, checksum.</summary>
        void SendBlocks(NetworkStream s, uint address, uint count)
        {
            if (nxnet && count == 1)
            {
                var frame = new List<byte>(NXBufferOverlayHelper<NXNET_MSG_HDR_STRUCT>.ObjectToByteArray(new NXNET_MSG_HDR_STRUCT
                {
                    nxSyncByte0 = 0x4E, nxSyncByte1 = 0x58, nxClass = 0x01, nxID = 0x01, nxPayLoadLength = NXDevice_Constants.BlockByteSize
                }));
                frame.AddRange(card.Read(address));
                s.Write(Framed(frame), 0, frame.Count + 2);
                return;
            }
            for (uint i = 0; i < count; i++)
            {
                byte[] block = card.Read(address + i);
                s.Write(block, 0, block.Length);
            }
        }

        /// <summary>Appends the two checksum bytes (8-bit Fletcher over everything after the sync
        /// bytes).</summary>
        static byte[] Framed(List<byte> message)
        {
            byte a = 0, b = 0;
            foreach (byte x in message.Skip(2)) { a += x; b += a; }
            return message.Concat(new[] { a, b }).ToArray();
        }
    }
}
