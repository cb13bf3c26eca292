// STAND-IN for the InTheHand.Net Bluetooth stack (32feet), which no package registry here serves and
// which needs a Bluetooth radio these machines do not have. It holds only the members that
// NXDevice_BluetoothDiscover and NXDevice_OTA_Bluetooth call. A "Bluetooth device" is a device
// stand-in listening on a loopback TCP endpoint; the devices come from the appSettings key
// "BluetoothDevices": "name|AA:BB:CC:DD:EE:FF|127.0.0.1:5001;name2|...".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        readonly string address;

        public BluetoothAddress(string text) { address = text.Trim().ToUpperInvariant(); }

        public override string ToString() { return address; }
        public override bool Equals(object obj) { return obj is BluetoothAddress other && other.address == address; }
        public override int GetHashCode() { return address.GetHashCode(); }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }
        public Guid Service { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>Serial Port Profile service class.</summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        internal static readonly HashSet<BluetoothAddress> Paired = new HashSet<BluetoothAddress>();

        /// <summary>Pairs when the device answers on its endpoint.</summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            // The pin is ignored, and pairing only checks that the configured TCP endpoint accepts
            // a connection. In the library, PairRequest pairs through the Bluetooth stack using
            // the pin.
            if (!BluetoothDeviceInfo.Answers(device)) return false;
            lock (Paired) Paired.Add(device);
            return true;
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            lock (Paired) return Paired.Remove(device);
        }
    }

    public class DiscoverDevicesEventArgs : EventArgs
    {
        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices) { Devices = devices; }

        public BluetoothDeviceInfo[] Devices { get; }
    }

    /// <summary>Discovery on a background thread: every configured device that accepts a connection
    /// is reported by a progress event, then the complete event carries them all.</summary>
    public class BluetoothComponent : IDisposable
    {
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        /// <summary>
        /// Only maxDevices is used here. The authenticated, remembered, unknown and
        /// discoverableOnly flags are ignored, whereas the library uses them to choose which
        /// devices it reports.
        /// </summary>
        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            new Thread(() =>
            {
                var found = new List<BluetoothDeviceInfo>();
                foreach (var device in BluetoothDeviceInfo.Configured().Take(maxDevices))
                {
                    if (!BluetoothDeviceInfo.Answers(device.DeviceAddress)) continue;
                    found.Add(device);
                    DiscoverDevicesProgress?.Invoke(this, new DiscoverDevicesEventArgs(new[] { device }));
                }
                DiscoverDevicesComplete?.Invoke(this, new DiscoverDevicesEventArgs(found.ToArray()));
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        readonly string name;
        internal readonly IPEndPoint EndPoint;

        BluetoothDeviceInfo(string name, BluetoothAddress address, IPEndPoint endPoint)
        {
            this.name = name;
            DeviceAddress = address;
            EndPoint = endPoint;
        }

        public BluetoothAddress DeviceAddress { get; }

        public bool Authenticated
        {
            get { lock (Bluetooth.BluetoothSecurity.Paired) return Bluetooth.BluetoothSecurity.Paired.Contains(DeviceAddress); }
        }

        public override string ToString() { return name + " " + DeviceAddress; }

        internal static IEnumerable<BluetoothDeviceInfo> Configured()
        {
            string setting = ConfigurationManager.AppSettings["BluetoothDevices"] ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('|');
                string[] hostPort = parts[2].Split(':');
                yield return new BluetoothDeviceInfo(parts[0].Trim(), new BluetoothAddress(parts[1]),
                    new IPEndPoint(IPAddress.Parse(hostPort[0].Trim()), int.Parse(hostPort[1])));
            }
        }

        internal static IPEndPoint EndPointOf(BluetoothAddress address)
        {
            BluetoothDeviceInfo device = Configured().FirstOrDefault(d => d.DeviceAddress.Equals(address));
            if (device == null) throw new SocketException((int)SocketError.HostNotFound);
            return device.EndPoint;
        }

        /// <summary>True when the device's endpoint accepts a connection.</summary>
        internal static bool Answers(BluetoothAddress address)
        {
            try
            {
                using (var probe = new TcpClient())
                {
                    probe.Connect(EndPointOf(address));
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>An RFCOMM link carried over a TCP socket to the device's endpoint.</summary>
    public class BluetoothClient : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();

        public void Connect(BluetoothEndPoint remoteEP)
        {
            // Connects a TCP socket to the configured endpoint and ignores the service GUID,
            // unlike the library, which opens an RFCOMM connection to that service.
            tcp.Connect(BluetoothDeviceInfo.EndPointOf(remoteEP.Address));
        }

        public bool Connected { get { return tcp.Connected; } }

        public int Available { get { return tcp.Available; } }

        public Socket Client { get { return tcp.Client; } }

        public NetworkStream GetStream() { return tcp.GetStream(); }

        public void Close() { tcp.Close(); }

        public void Dispose() { tcp.Close(); }
    }
}
