/*
 * Drives each device transport of the wireless comms library (the OTA Wi-Fi client and server, the
 * NxNet Wi-Fi client, the NXNET 90 client and Bluetooth) against the in-process device from
 * Device, which serves a card folder of two files. Shared helpers pin the card layout that the
 * transports must report, so the transport tests differ mostly in how they connect. Other tests
 * use a bare TcpListener that never answers, a raw peer that inspects frames, or a slow relay that
 * splits replies, to check timeouts, wire format and the reassembly of partial reads. Downloads
 * are asynchronous, and their results arrive through completion events that are collected with a
 * bounded wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NS_NXDevice;
using NX_WirelessCommsLIB;
using Xunit;

namespace NXTests
{
    public class LibraryTests
    {
        /// <summary>
        /// A fixed configuration record; its fields are read back in the round-trip test and
        /// matched against raw frame bytes in the wire test.
        /// </summary>
        static MX_CONFIG_0_STRUCT_ITEM Config()
        {
            return new MX_CONFIG_0_STRUCT_ITEM { nxDeviceName = "NX-Pit-3", nxSSID = "paddock", nxSSID_Password = "secret", nxSerialNo = "SN-0042", nxModel = "NX90", nxOwner = "team" };
        }

        /// <summary>
        /// The file table is expected to hold 20 entries, of which only the first two are used and
        /// the rest have empty labels. DataBlockCount is the file length rounded up to 512-byte
        /// blocks: a 1900-character file gives (1900 + 511) / 512 = 4. The two block addresses are
        /// checked exactly as the device reports them.
        /// </summary>
        static void AssertFiles(List<NX_File_MetaData_Item> list)
        {
            Assert.Equal(20, list.Count);
            Assert.Equal("lap_a.csv", list[0].BlockLabel);
            Assert.Equal(1000u, list[0].BlockAddressOf_File);
            Assert.Equal((uint)(Device.FileA.Length + 511) / 512, list[0].DataBlockCount);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), list[0].NXGet_Session_DateTime_UTC());
            Assert.Equal("lap_b.csv", list[1].BlockLabel);
            Assert.Equal(201000u, list[1].BlockAddressOf_File);
            Assert.Equal("", list[2].BlockLabel);
        }

        /// <summary>
        /// TotalFileCount and idxNextFileItem must both equal the number of files on the card (2
        /// normally, 0 after a format), against a fixed maximum of 20.
        /// </summary>
        static void AssertFileSystem(NX_FILE_SYSTEM_METADATA_STRUCT_ITEM fs, uint files)
        {
            Assert.Equal("NXCARD", fs.BlockLabel);
            Assert.Equal(files, fs.TotalFileCount);
            Assert.Equal(files, fs.idxNextFileItem);
            Assert.Equal(20u, fs.MaxFileCount);
        }

        /// <summary>Firmware, file system record and file list through the transport's overrides.</summary>
        static List<NX_File_MetaData_Item> ReadsTheCard(NXDevice_OTA_Base device, string firmware)
        {
            // Every result comes back through a ref argument; the firmware string can carry
            // trailing NULs from the receive buffer, which is why Device.Text trims it before the
            // comparison.
            string fw = "";
            device.nxGet_FirmwareVersion(ref fw);
            Assert.Equal(firmware, Device.Text(fw));
            var fs = new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM();
            device.nxGet_FileSystemMetaData(ref fs);
            AssertFileSystem(fs, 2);
            List<NX_File_MetaData_Item> list = null;
            device.nxGet_FileList_MetaData(ref list);
            AssertFiles(list);
            return list;
        }

        /// <summary>
        /// The receive buffer holds the file's bytes followed by at least one NUL, so matching
        /// expected + "\0" also rejects a buffer with extra data right after the file.
        /// </summary>
        static bool Downloaded(NXMultiBlockParameterItem item, string expected)
        {
            return Encoding.ASCII.GetString(item.rxBuffer).StartsWith(expected + "\0");
        }

        [Fact]
        public void ConfigWrite_PutsTheBlock989FrameOnTheWire()
        {
            // A plain listener plays the device here, so the test can read the raw frame the
            // client sends without sending any reply.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var client = new NXDevice_OTA_WiFi_Client();
            Assert.True(client.ConnectionOpen("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port));
            using (Socket device = peer.AcceptSocket())
            {
                client.nxConfig0_WriteBlock(Config());

                // A config write is one 526-byte frame, and the loop keeps receiving until all of
                // it has arrived, since one Receive can return less. The checks cover a
                // 7-character ASCII header, block number 989 read with BitConverter at offset 8,
                // the block label at 12, the device name at 28, and CR LF as the last two bytes.
                var frame = new byte[526];
                for (int n = 0; n < frame.Length; n += device.Receive(frame, n, frame.Length - n, SocketFlags.None)) { }
                Assert.Equal("$MTX333", Encoding.ASCII.GetString(frame, 0, 7));
                Assert.Equal(989u, BitConverter.ToUInt32(frame, 8));
                Assert.Equal("Config_0", Encoding.ASCII.GetString(frame, 12, 8));
                Assert.Equal("NX-Pit-3", Encoding.ASCII.GetString(frame, 28, 8));
                Assert.Equal(new byte[] { 0x0d, 0x0a }, frame.Skip(524).ToArray());
            }
            peer.Stop();
        }

        [Fact]
        public void ConfigBlock_ReadsBackWhatWasWritten_InBothLayouts()
        {
            // The same record is written and read back through the OTA layout and then through the
            // NXNET layout; the NXNET check leaves out the SSID password.
            var ota = new NXDevice_OTA_WiFi_Client();
            Assert.True(ota.ConnectionOpen("127.0.0.1", Device.Listen()));
            ota.nxConfig0_WriteBlock(Config());
            var cfg = new MX_CONFIG_0_STRUCT_ITEM();
            Assert.True(ota.nxConfig0_ReadBlock(ref cfg));
            Assert.Equal(("Config_0", "NX-Pit-3", "paddock", "secret", "SN-0042", "NX90"), (cfg.BlockLabel, cfg.nxDeviceName, cfg.nxSSID, cfg.nxSSID_Password, cfg.nxSerialNo, cfg.nxModel));

            var nxnet = new NXNET_NXDevice_WiFi_90();
            Assert.True(nxnet.ConnectionOpen("127.0.0.1", Device.Listen("--nxnet")));
            nxnet.nxConfig0_WriteBlock(Config());
            var cfgN = new MX_CONFIG_0_STRUCT_ITEM();
            Assert.True(nxnet.NXN_Config0_ReadBlock(ref cfgN));
            Assert.Equal(("Config_0", "NX-Pit-3", "paddock", "SN-0042", "NX90"), (cfgN.BlockLabel, cfgN.nxDeviceName, cfgN.nxSSID, cfgN.nxSerialNo, cfgN.nxModel));
        }

        [Fact]
        public void NxNetClient_AnswersEveryQuery()
        {
            var dev = new NXNET_NXDevice_WiFi_90();
            // Each option fixes what the device reports, so every query below can be checked for
            // an exact value; the same string variable is reused across the ref calls.
            Assert.True(dev.ConnectionOpen("127.0.0.1", Device.Listen("--nxnet", "--firmware", "NX-9.8.7", "--battery-state", "Full", "--battery-volts", "4.11", "--temperature", "31.5")));

            string value = "";
            dev.nxGet_FirmwareVersion(ref value);
            Assert.Equal("NX-9.8.7", value);
            dev.nxGet_BatteryChargingState(ref value);
            Assert.Equal("Full", value);
            dev.nxGet_BatteryVolts(ref value);
            Assert.Equal("4.11", value);
            dev.nxGet_NXDeviceTemperature(ref value);
            Assert.Equal("31.5", value);

            var fs = new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM();
            dev.nxGet_FileSystemMetaData(ref fs);
            AssertFileSystem(fs, 2);

            List<NX_File_MetaData_Item> list = null;
            dev.nxGet_FileList_MetaData(ref list);
            AssertFiles(list);

            byte[] block = null;
            // An NXNET single-block read returns 522 bytes, with the 512 data bytes starting at
            // offset 8, so here they must equal the first 512 characters of lap_b.csv.
            Assert.Equal(522, dev.nxGet_SingleBlock(list[1].BlockAddressOf_FileData, ref block));
            Assert.Equal(Device.FileB.Substring(0, 512), Encoding.ASCII.GetString(block, 8, 512));

            // Mode and format replies come back NUL-padded, and after the format the file-system
            // record reports 0 files.
            dev.nxDevice_Set_Cmd_Mode(ref value);
            Assert.Equal("Mode=CMD", Device.Text(value));
            dev.nxDevice_Set_Data_Mode(ref value);
            Assert.Equal("Mode=DATA", Device.Text(value));
            dev.nxFormat_SdCard(ref value);
            Assert.Equal("SD-Card formatted: 2 files erased", Device.Text(value));
            dev.nxGet_FileSystemMetaData(ref fs);
            AssertFileSystem(fs, 0);
        }

        [Fact]
        public void QueuedSessionDownloads_ArriveWhole_OnBothClients()
        {
            // Two clients download the same two files at once from two separate devices, so four
            // completion events are expected; the file list read through ota supplies the
            // addresses for both clients.
            var nxnet = new NXNET_NXDevice_WiFi_90();
            Assert.True(nxnet.ConnectionOpen("127.0.0.1", Device.Listen("--nxnet")));
            var ota = new NXDevice_NxNet_WiFi_Client();
            Assert.True(ota.ConnectionOpen("127.0.0.1", Device.Listen()));
            List<NX_File_MetaData_Item> list = null;
            ota.nxGet_FileList_MetaData(ref list);

            var done = new BlockingCollection<OnMultiBlocksAsync_CompletedEventArgs>();
            int progress = 0;
            nxnet.OnMultiBlocksAsync_ProgressEvent_Handler += (s, e) => Interlocked.Increment(ref progress);
            nxnet.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e);
            ota.OnMultiBlocksAsync_ProgressEvent_Handler += (s, e) => Interlocked.Increment(ref progress);
            ota.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e);
            // The streaming threads are started first, and each file is then queued as a parameter
            // item of its start block and block count.
            nxnet.nxMultiBlock_StartThreads();
            ota.nxMultiBlock_StartThreads();
            foreach (var file in list.Take(2))
            {
                nxnet.NX_Session_Download(new NXMultiBlockParameterItem(file.BlockAddressOf_FileData, file.DataBlockCount));
                ota.NX_Session_Download(new NXMultiBlockParameterItem(file.BlockAddressOf_FileData, file.DataBlockCount));
            }

            var results = new List<OnMultiBlocksAsync_CompletedEventArgs>();
            // Completions can arrive in any order, so the results are counted per file, with each
            // file expected once per client; TryTake bounds each wait at 20 seconds, and progress
            // must have fired at least once per download.
            for (int i = 0; i < 4; i++)
            {
                Assert.True(done.TryTake(out var e, 20000));
                results.Add(e);
            }
            nxnet.NXDevice_Stop_NXDeviceStreamingThread();
            ota.NXDevice_Stop_NXDeviceStreamingThread();

            Assert.All(results, e => Assert.False(e.TimeoutError));
            Assert.Equal(2, results.Count(e => Downloaded(e.multiBlockParameterItem, Device.FileA)));
            Assert.Equal(2, results.Count(e => Downloaded(e.multiBlockParameterItem, Device.FileB)));
            Assert.True(progress >= 4);
        }

        [Fact]
        public void ADeviceThatStopsSending_EndsInTimeoutAfterFiveSeconds()
        {
            // A listener that accepts connections but never replies; each queued download must end
            // with TimeoutError, no sooner than five seconds after start was taken.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            var nxnet = new NXNET_NXDevice_WiFi_90();
            Assert.True(nxnet.ConnectionOpen("127.0.0.1", port));
            var ota = new NXDevice_NxNet_WiFi_Client();
            Assert.True(ota.ConnectionOpen("127.0.0.1", port));

            var done = new BlockingCollection<OnMultiBlocksAsync_CompletedEventArgs>();
            nxnet.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e);
            ota.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e);
            nxnet.nxMultiBlock_StartThreads();
            ota.nxMultiBlock_StartThreads();
            DateTime start = DateTime.Now;
            nxnet.NX_Session_Download(new NXMultiBlockParameterItem(1001, 4));
            ota.NX_Session_Download(new NXMultiBlockParameterItem(1001, 4));

            Assert.True(done.TryTake(out var first, 20000));
            Assert.True(done.TryTake(out var second, 20000));
            Assert.True(first.TimeoutError && second.TimeoutError);
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(5));

            // The link closed under a download ends it as a failure, not the process.
            var closing = new NXNET_NXDevice_WiFi_90();
            Assert.True(closing.ConnectionOpen("127.0.0.1", port));
            closing.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e);
            closing.nxMultiBlock_StartThreads();
            closing.NX_Session_Download(new NXMultiBlockParameterItem(1001, 4));
            Thread.Sleep(200);
            closing.nxDispose();
            Assert.True(done.TryTake(out var closed, 20000));
            Assert.True(closed.TimeoutError);
            silent.Stop();
        }

        [Fact]
        public void OtaWiFiClient_ReadsTheCardAndDownloadsAFile()
        {
            var client = new NXDevice_OTA_WiFi_Client();
            // IsConnected reports true after ConnectionOpen and false after nxDispose.
            Assert.True(client.ConnectionOpen("127.0.0.1", Device.Listen("--firmware", "NX-OTA")));
            Assert.True(client.IsConnected());
            List<NX_File_MetaData_Item> list = ReadsTheCard(client, "NX-OTA");

            var done = new BlockingCollection<NXMultiBlockParameterItem>();
            int progress = 0;
            // progress keeps the last BlockCountReceived, which must equal the file's block count
            // once the download has completed.
            client.OnMultiBlocksAsync_ProgressEvent_Handler += (s, e) => progress = e.BlockCountReceived;
            client.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e.multiBlockParameterItem);
            client.nxGet_MultiBlocksAsync(list[1].BlockAddressOf_FileData, list[1].DataBlockCount);
            Assert.True(done.TryTake(out var item, 20000));
            Assert.True(Downloaded(item, Device.FileB));
            Assert.Equal((int)list[1].DataBlockCount, progress);

            client.nxDispose();
            Assert.False(client.IsConnected());
        }

        [Fact]
        public void NxNetWiFiClient_ReadsTheCard()
        {
            var client = new NXDevice_NxNet_WiFi_Client();
            Assert.True(client.ConnectionOpen("127.0.0.1", Device.Listen("--firmware", "NX-NXNET")));
            List<NX_File_MetaData_Item> list = ReadsTheCard(client, "NX-NXNET");
            byte[] block = null;
            // This client returns just the 512 data bytes with no header, unlike the NXNET
            // client's 522.
            Assert.Equal(512, client.nxGet_SingleBlock(list[0].BlockAddressOf_FileData, ref block));
            Assert.Equal(Device.FileA.Substring(0, 512), Encoding.ASCII.GetString(block));
        }

        [Fact]
        public void OtaWiFiServer_ReadsTheCardAndDownloadsAFile()
        {
            var server = new NXDevice_OTA_WiFi_Server();
            Assert.True(server.ConnectionOpen("127.0.0.1", Device.Listen("--firmware", "NX-SERVER")));
            List<NX_File_MetaData_Item> list = ReadsTheCard(server, "NX-SERVER");

            var done = new BlockingCollection<NXMultiBlockParameterItem>();
            server.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e.multiBlockParameterItem);
            server.nxGet_MultiBlocksAsync(list[0].BlockAddressOf_FileData, list[0].DataBlockCount);
            Assert.True(done.TryTake(out var item, 20000));
            Assert.True(Downloaded(item, Device.FileA));
        }

        [Fact]
        public void LoginServer_AnswersKnownDevices_AndClosesOthers()
        {
            // ServerStart listens on the fixed port that Hello connects to. Each hello opens a new
            // connection, sends one ASCII message and returns what a single Read gives, which is
            // empty when the server closes without replying.
            var server = new NXDevice_OTA_WiFi_Server();
            server.ServerStart();

            string Hello(string hello)
            {
                using (var c = new TcpClient("127.0.0.1", 4088))
                {
                    c.ReceiveTimeout = 10000;
                    byte[] bytes = Encoding.ASCII.GetBytes(hello);
                    c.GetStream().Write(bytes, 0, bytes.Length);
                    var reply = new byte[256];
                    return Encoding.ASCII.GetString(reply, 0, c.GetStream().Read(reply, 0, reply.Length));
                }
            }

            // A MAC_ADDRESS hello gets OK, a product hello gets the welcome line whether or not
            // its number is zero-padded, and the HTTP request is closed unanswered.
            Assert.Equal("OK", Hello("MAC_ADDRESS=70:B3:D5:4E:58:09"));
            Assert.Equal("Welcome from the CalnoVex IntraPlanetary Cloud Server", Hello("$AMRPROD=07"));
            Assert.Equal("Welcome from the CalnoVex IntraPlanetary Cloud Server", Hello("$AMRPROD=7"));
            Assert.Equal("", Hello("GET / HTTP/1.0"));
            // A hello the server fails on closes that connection, and the next device is still served.
            Assert.Equal("", Hello("MAC_ADDRESS"));
            Assert.Equal("OK", Hello("MAC_ADDRESS=70:B3:D5:4E:58:10"));
            // A device that hangs up is closed on the server's side too.
            Device.WaitFor(() => !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c => c.LocalEndPoint.Port == 4088 && c.State == TcpState.CloseWait));
            server.nxDispose();
        }

        [Fact]
        public void Bluetooth_DiscoversConnectsReadsDownloadsAndUnpairs()
        {
            // Two devices on fixed ports; discovery is expected to list exactly these two, and its
            // progress events must report both of them.
            Device.Start("--listen", "127.0.0.1:47101", "--firmware", "NX-BT-1.0");
            Device.Start("--listen", "127.0.0.1:47102");

            var discover = new NXDevice_BluetoothDiscover();
            var completed = new ManualResetEventSlim();
            int progressDevices = 0;
            discover.OnDiscover_BTDevices_ProgressEvent_Handler += (s, e) => progressDevices += e.BTDeviceItemList.Count;
            discover.OnDiscover_BTDevices_CompletedEvent_Handler += (s, e) => completed.Set();
            discover.nxDiscoverDevices();
            Assert.True(completed.Wait(20000));
            Assert.Equal(2, discover.DeviceList.Count);
            Assert.Equal(2, progressDevices);

            // The first device is unauthenticated until nxDeviceConnect, and nxDispose clears the
            // flag again.
            var info = discover.nxGetDeviceInfo_FromList(0);
            Assert.Equal("00:11:22:33:44:01", info.DeviceAddress.ToString());
            Assert.False(info.Authenticated);
            var bt = new NXDevice_OTA_Bluetooth();
            Assert.True(bt.nxDeviceConnect(info));
            Assert.True(info.Authenticated);

            List<NX_File_MetaData_Item> list = ReadsTheCard(bt, "NX-BT-1.0");

            var done = new BlockingCollection<NXMultiBlockParameterItem>();
            bt.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => done.Add(e.multiBlockParameterItem);
            bt.nxGet_MultiBlocksAsync(list[1].BlockAddressOf_FileData, list[1].DataBlockCount);
            Assert.True(done.TryTake(out var item, 20000));
            Assert.True(Downloaded(item, Device.FileB));

            bt.nxDispose();
            Assert.False(info.Authenticated);
        }

        [Fact]
        public void Connections_RefusedOpen_AndCloseOfAClosedSocket_ReportErrors_ThenALiveDeviceConnects()
        {
            // FreePort releases its port before returning, so connecting to it is refused.
            int nobody = Device.FreePort();

            var ota = new NXDevice_OTA_WiFi_Client();
            Assert.False(ota.ConnectionOpen("127.0.0.1", nobody));
            Assert.Contains("SocketException", ota.errorMsg);
            // errorMsg is cleared before ConnectionClose, so the NotNull check sees only the error
            // from closing an already disposed socket.
            ota.nxDispose();
            ota.errorMsg = null;
            ota.ConnectionClose();
            Assert.NotNull(ota.errorMsg);

            var server = new NXDevice_OTA_WiFi_Server();
            Assert.False(server.ConnectionOpen("127.0.0.1", nobody));
            Assert.Contains("SocketException", server.errorMsg);

            var nxnet = new NXNET_NXDevice_WiFi_90();
            Assert.False(nxnet.ConnectionOpen("127.0.0.1", nobody));
            Assert.Contains("SocketException", nxnet.errorMsg);
            nxnet.errorMsg = null;
            nxnet.ConnectionClose();
            Assert.NotNull(nxnet.errorMsg);

            var client = new NXDevice_NxNet_WiFi_Client();
            Assert.False(client.ConnectionOpen("127.0.0.1", nobody));
            Assert.Contains("SocketException", client.errorMsg);
            client.errorMsg = null;
            client.ConnectionClose();
            Assert.NotNull(client.errorMsg);
            Assert.False(client.IsConnected());

            // The same instances then connect to a live device, which shows that a failed open
            // leaves them usable.
            int device = Device.Listen();
            Assert.True(ota.ConnectionOpen("127.0.0.1", device));
            Assert.True(server.ConnectionOpen("127.0.0.1", device));
            Assert.True(nxnet.ConnectionOpen("127.0.0.1", device));
            Assert.True(client.ConnectionOpen("127.0.0.1", device));

            // Stopping a listener that never started is no error.
            new NXDevice_WiFiAsyncListener().ServerStop();
            new AsynchronousSocketListener().ServerStop();
        }

        [Fact]
        public void Requests_ToADeviceThatNeverAnswers_GiveUpWithinSeconds()
        {
            // Every request here goes to a listener that never replies, plus one client that never
            // connected. All of them must return within 30 seconds and leave their outputs
            // unchanged: the strings stay "none" and the record labels stay null.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            var ota = new NXDevice_OTA_WiFi_Client();
            var streaming = new NXDevice_OTA_WiFi_Client();
            var server = new NXDevice_OTA_WiFi_Server();
            var nxnet = new NXNET_NXDevice_WiFi_90();
            var client = new NXDevice_NxNet_WiFi_Client();
            Assert.True(ota.ConnectionOpen("127.0.0.1", port) && streaming.ConnectionOpen("127.0.0.1", port) && server.ConnectionOpen("127.0.0.1", port)
                && nxnet.ConnectionOpen("127.0.0.1", port) && client.ConnectionOpen("127.0.0.1", port));

            string firmware = "none", volts = "none", unconnected = "none";
            var serverFs = new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM();
            var clientFs = new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM();
            var streamed = new ManualResetEventSlim();
            streaming.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => streamed.Set();
            // A streaming download runs alongside the requests, and it too must complete instead
            // of hanging.
            streaming.nxGet_MultiBlocksAsync(1001, 4);
            Task asked = Task.WhenAll(
                Task.Run(() => ota.nxGet_FirmwareVersion(ref firmware)),
                Task.Run(() => server.nxGet_FileSystemMetaData(ref serverFs)),
                Task.Run(() => nxnet.nxGet_BatteryVolts(ref volts)),
                Task.Run(() => client.nxGet_FileSystemMetaData(ref clientFs)),
                Task.Run(() => new NXDevice_OTA_WiFi_Client().nxGet_FirmwareVersion(ref unconnected)));
            Assert.True(asked.Wait(30000));
            Assert.True(streamed.Wait(30000));
            Assert.Equal(("none", "none", "none", null, null), (firmware, volts, unconnected, serverFs.BlockLabel, clientFs.BlockLabel));
            silent.Stop();
        }

        [Fact]
        public void Replies_SplitIntoPieces_AreReadWhole_ByEveryWiFiClient()
        {
            // SlowLink sits between client and device and forwards the replies 128 bytes at a
            // time, 25 ms apart, so each client must assemble every reply from several reads.
            var ota = new NXDevice_OTA_WiFi_Client();
            Assert.True(ota.ConnectionOpen("127.0.0.1", Device.SlowLink(Device.Listen("--firmware", "NX-SLOW"))));
            List<NX_File_MetaData_Item> list = ReadsTheCard(ota, "NX-SLOW");
            byte[] block = null;
            Assert.Equal(512, ota.nxGet_SingleBlock(list[1].BlockAddressOf_FileData, ref block));
            Assert.Equal(Device.FileB.Substring(0, 512), Encoding.ASCII.GetString(block));

            var server = new NXDevice_OTA_WiFi_Server();
            Assert.True(server.ConnectionOpen("127.0.0.1", Device.SlowLink(Device.Listen("--firmware", "NX-SLOW"))));
            ReadsTheCard(server, "NX-SLOW");

            var client = new NXDevice_NxNet_WiFi_Client();
            Assert.True(client.ConnectionOpen("127.0.0.1", Device.SlowLink(Device.Listen("--firmware", "NX-SLOW"))));
            ReadsTheCard(client, "NX-SLOW");

            var nxnet = new NXNET_NXDevice_WiFi_90();
            Assert.True(nxnet.ConnectionOpen("127.0.0.1", Device.SlowLink(Device.Listen("--nxnet"))));
            var fs = new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM();
            nxnet.nxGet_FileSystemMetaData(ref fs);
            AssertFileSystem(fs, 2);
            // list is reused from the OTA read and replaced by the file list read through NXNET.
            nxnet.nxGet_FileList_MetaData(ref list);
            AssertFiles(list);
        }
        [Fact]
        public void Overlays_FileItems_AndNameValueMessages_FollowTheirRules()
        {
            // A 43-byte buffer is too short for a file-system record and throws; with an offset of
            // 10 the record is read starting at byte 10.
            Assert.Throws<ArgumentOutOfRangeException>(() => NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ByteArrayToObject(new byte[43]));
            var fs = new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM { BlockLabel = "CARD", TotalFileCount = 3 };
            byte[] record = NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ObjectToByteArray(fs);
            Assert.Equal(3u, NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ByteArrayToObject(new byte[10].Concat(record).ToArray(), 10).TotalFileCount);
            var framed = new byte[8 + record.Length];
            // BufferToObject takes the record from offset 8 and checks it against the length in
            // byte 2, so a wrong length of 43 makes it throw ArgumentException.
            framed[2] = (byte)record.Length;
            Buffer.BlockCopy(record, 0, framed, 8, record.Length);
            Assert.Equal("CARD", NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.BufferToObject(framed).BlockLabel);
            framed[2] = 43;
            Assert.Throws<ArgumentException>(() => NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.BufferToObject(framed));

            // A file with no stored time reports the fallback date asserted here. Its size in KB
            // comes from the block count: 7 × 512 = 3584 bytes, and 3584 / 1024 = 3.5, which is
            // shown as "3".
            var undated = new NX_File_MetaData_Item { DataBlockCount = 7 };
            Assert.Equal(new DateTime(2000, 1, 1), undated.NXGet_Session_DateTime_UTC());
            Assert.Equal("3", undated.NXBGet_FileSize_KiloBytes());

            // The five characters from offset 6 form the pair, and the two bytes after them are
            // not part of it.
            var pair = new NXNET_MSG_NAME_VALUE_PAIR(new byte[] { 0x4E, 0x58, 2, 1, 5, 0, (byte)'T', (byte)'=', (byte)'2', (byte)'1', (byte)'C', 9, 9 });
            Assert.Equal("T=21C", pair.ToString());
        }
    }
}
