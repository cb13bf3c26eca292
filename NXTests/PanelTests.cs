using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NS_NXDevice;
using WindowsFormsApp1;
using Xunit;

namespace NXTests
{
    /// <summary>
    /// The main form as Program runs it: on its own UI thread, listener started by its Load.
    /// </summary>
    public class MainWindow : IDisposable
    {
        /// <summary>
        /// Assigned on the UI thread before the Shown handler is attached, so it is already set
        /// once the constructor's wait returns.
        /// </summary>
        public MainForm Form;

        /// <summary>
        /// Blocks until the form's Shown event fires, which comes after Load, so MainForm_Load has
        /// already tried to start the listener. If the form is not shown within 60 seconds, the
        /// assertion fails and the fixture is never built.
        /// </summary>
        public MainWindow()
        {
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Form = new MainForm();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            // Windows Forms needs a single-threaded apartment on the thread that creates the
            // controls and runs their message loop.
            ui.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the test process alive if the message loop
            // never ends.
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(60000));
        }

        /// <summary>
        /// Invoke blocks until f has run on the UI thread and returns its result as an object,
        /// which the cast unboxes back to T.
        /// </summary>
        public T On<T>(Func<T> f) { return (T)Form.Invoke(f); }

        public void Do(Action a) { Form.Invoke(a); }

        public T Find<T>(string name, Control root = null) where T : Control
        {
            // Searches every descendant of root, or of the main form when root is null, and takes
            // the first match. If no control has that name, the index throws; if the control has
            // another type, the cast throws.
            return On(() => (T)(root ?? Form).Controls.Find(name, true)[0]);
        }

        /// <summary>Brings the button's tab to the front, then clicks it.</summary>
        public void Click(string name, Control root = null)
        {
            var button = Find<Button>(name, root);
            Do(() =>
            {
                // Selects every enclosing tab page, innermost first, so that tabs nested in tabs
                // also come forward. PerformClick does nothing for a button that cannot be
                // selected, and a button on a hidden page is not visible.
                for (Control c = button; c != null; c = c.Parent)
                    if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
                button.PerformClick();
            });
        }

        public string[] Items(string name, Control root = null)
        {
            var list = Find<ListBox>(name, root);
            // Trailing NUL characters are dropped so that items compare equal to plain strings.
            return On(() => list.Items.Cast<object>().Select(o => o.ToString().TrimEnd('\0')).ToArray());
        }

        /// <summary>
        /// Throws InvalidOperationException when the list box is empty.
        /// </summary>
        public string Last(string name) { return Items(name).Last(); }

        /// <summary>Answers the warning box that the click opens.</summary>
        public void ClickAndAnswer(string name, string answer)
        {
            // The click is only queued, not awaited, because it opens a modal box and would not
            // return until the box is answered. The modal box's own message loop still handles the
            // Invoke calls below.
            IAsyncResult clicked = Form.BeginInvoke((Action)(() => Click(name)));
            Form box = null;
            // Polls the open forms until one is titled exactly "WARNING!!".
            Device.WaitFor(() => (box = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "WARNING!!"))) != null);
            // Ampersands are removed so that a caption such as "&Yes" matches "Yes".
            Do(() => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer).PerformClick());
            // Returns once the click handler has finished after the answer, and rethrows any
            // exception the handler raised.
            Form.EndInvoke(clicked);
        }

        /// <summary>A device stand-in joins the listener; waits until the panel shows its hello.</summary>
        public void ConnectDevice(string mac, params string[] args)
        {
            Device.Start(new[] { "--connect", "127.0.0.1:80", "--mac", mac }.Concat(args).ToArray());
            Device.WaitFor(() => Items("listBoxFileSystemMetaData").Contains("MAC_ADDRESS=" + mac));
            Thread.Sleep(200);
        }

        /// <summary>A panel of its own, in a form of its own, that no device has been handed to.</summary>
        public ucNXDevicePanel LonePanel()
        {
            // Built on the UI thread, like every other control. The form is never closed here, so
            // it stays open for the whole run.
            return On(() =>
            {
                var form = new Form();
                var panel = new ucNXDevicePanel();
                form.Controls.Add(panel);
                form.Show();
                return panel;
            });
        }

        /// <summary>
        /// Closing the form ends Application.Run, and with it the UI thread.
        /// </summary>
        public void Dispose() { Do(() => Form.Close()); }
    }

    /// <summary>
    /// IClassFixture gives every test the same MainWindow, and so the same panel. Each
    /// ConnectDevice therefore uses its own MAC, and the asserts read the newest items.
    /// </summary>
    public class PanelTests : IClassFixture<MainWindow>
    {
        readonly MainWindow w;

        public PanelTests(MainWindow window) { w = window; }

        /// <summary>
        /// Kept in a static field so the client stays reachable, and its connection stays open,
        /// after the test returns.
        /// </summary>
        static System.Net.Sockets.TcpClient silent;

        [Fact]
        public void Start_OpensThePanelWithThreeTabs_AndTheListenerWaits()
        {
            var panel = w.Find<ucNXDevicePanel>("ucNXDevicePanel1");
            Assert.Equal(DockStyle.Fill, w.On(() => panel.Dock));
            var tabs = w.Find<TabControl>("tabControl1");
            Assert.Equal(new[] { "NXDevice", "File Selector", "HotSpot" }, w.On(() => tabs.TabPages.Cast<TabPage>().Select(t => t.Text).ToArray()));
            Assert.Contains(new IPEndPoint(IPAddress.Loopback, 80), IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners());
        }

        [Fact]
        public void AConnectingDevice_ShowsItsFirstMessage()
        {
            // A connection still silent about its first message does not hold up the next device.
            silent = new System.Net.Sockets.TcpClient("127.0.0.1", 80);
            // The device connects after the silent client, which never sends a hello, so its hello
            // showing proves the listener did not wait on the earlier connection.
            w.ConnectDevice("70:B3:D5:4E:58:02");
            Assert.Equal("MAC_ADDRESS=70:B3:D5:4E:58:02", w.Last("listBoxFileSystemMetaData"));
        }

        [Fact]
        public void GetFirmwareVersion_ShowsTheDevicesVersion()
        {
            w.ConnectDevice("70:B3:D5:4E:58:03", "--firmware", "NX-2.3.1");
            w.Click("buttonGetFirmwareVersion");
            Assert.Equal("NX-2.3.1", w.Last("listBoxFileSystemMetaData"));
        }

        [Fact]
        public void Format_AfterYesEmptiesTheCard_AfterNoLeavesIt()
        {
            w.ConnectDevice("70:B3:D5:4E:58:14");
            // Answering "No" sends nothing to the device, so the hello is still the last item.
            w.ClickAndAnswer("NXDevice_Format_Sd_Card", "No");
            Assert.Equal("MAC_ADDRESS=70:B3:D5:4E:58:14", w.Last("listBoxFileSystemMetaData"));
            w.Click("buttonGetFileSystemMetaData");
            Assert.Equal("Device Total File Count:2", w.Last("listBoxFileSystemMetaData"));

            w.ClickAndAnswer("NXDevice_Format_Sd_Card", "Yes");
            Assert.Equal("SD-Card formatted: 2 files erased", w.Last("listBoxFileSystemMetaData"));
            w.Click("buttonGetFileSystemMetaData");
            Assert.Equal("Device Total File Count:0", w.Last("listBoxFileSystemMetaData"));
        }

        [Fact]
        public void CmdAndDataMode_ShowTheDevicesReplies()
        {
            w.ConnectDevice("70:B3:D5:4E:58:05");
            w.Click("buttonSetCmdMode");
            Assert.Equal("Mode=CMD", w.Last("listBoxFileSystemMetaData"));
            w.Click("buttonSetDataMode");
            Assert.Equal("Mode=DATA", w.Last("listBoxFileSystemMetaData"));
        }

        [Fact]
        public void FileSystemMetaData_ShowsLabelNextIndexAndCount_ThenClears()
        {
            w.ConnectDevice("70:B3:D5:4E:58:06");
            w.Click("buttonGetFileSystemMetaData");
            // Only the last three items are compared, because the hello stays above them.
            Assert.Equal(new[] { "File:NXCARD", "Index of Next FileItem:2", "Device Total File Count:2" }, w.Items("listBoxFileSystemMetaData").Skip(w.Items("listBoxFileSystemMetaData").Length - 3));
            w.Click("buttonListboxClear");
            Assert.Empty(w.Items("listBoxFileSystemMetaData"));

            // Before any device is handed over, the device buttons show nothing from one.
            var lonePanel = w.LonePanel();
            // A panel without a device reports a file count of 0 and adds no lines to the file
            // list.
            w.Click("buttonGetFileSystemMetaData", lonePanel);
            Assert.Equal("Device Total File Count:0", w.Items("listBoxFileSystemMetaData", lonePanel).Last());
            w.Click("buttonGetFileMetaDataList_WiFi", lonePanel);
            Assert.Empty(w.Items("listBoxFileSelect", lonePanel));
        }

        [Fact]
        public void FileList_ThenDoubleClickDownloadsTheChosenFile()
        {
            w.ConnectDevice("70:B3:D5:4E:58:07");
            w.Click("buttonGetFileMetaDataList_WiFi");
            string[] files = w.Items("listBoxFileSelect");
            Assert.Equal(20, files.Length);
            Assert.Equal("lap_a.csv  2024/05/06 07:08:09  Size: 2 kBytes ", files[0]);
            Assert.StartsWith("lap_b.csv", files[1]);

            var list = w.Find<ListBox>("listBoxFileSelect");
            var text = w.Find<RichTextBox>("richTextBoxFileData");
            w.Do(() =>
            {
                w.Find<TabControl>("tabControl1").SelectedIndex = 1;
                text.Text = "";
                list.SelectedIndex = 1;
                // OnDoubleClick is protected, so reflection calls it to raise DoubleClick as a
                // user would. Index 1 selects lap_b.csv on the "File Selector" tab. Clearing the
                // text first lets the wait below see only the new download.
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
            });
            Device.WaitFor(() => w.On(() => text.Text).StartsWith(Device.FileB));
            string[] info = w.Items("listBoxFileMetaData");
            Assert.Contains("File: lap_b.csv", info);
            Assert.Contains("BlockStartAddress: 201001", info);
            // The block count is the file length rounded up to whole 512-byte blocks. For example,
            // 1000 bytes gives (1000 + 511) / 512 = 2.
            Assert.StartsWith("Rx StartAddress: 201001 BlockCount:" + (Device.FileB.Length + 511) / 512, info.Last());
            Assert.Contains(" Rate:", info.Last());
            Assert.Equal((Device.FileB.Length + 511) / 512 + "\r\n", w.On(() => w.Find<Label>("labelStatus").Text));
        }

        [Fact]
        public void HotSpot_ConnectVersionFileListDisconnect_AndNoDeviceFails()
        {
            var lonePanel = w.LonePanel();
            w.Click("buttonHotSpotConnect", lonePanel);
            Assert.Equal("Connection to 127.0.0.2: Failed", w.Items("listBoxHotSpot", lonePanel).Last());

            Device.Start("--listen", "127.0.0.2:80", "--firmware", "NX-HOTSPOT");
            w.Click("buttonHotSpotConnect");
            Assert.Equal("Connection to 127.0.0.2: Succeded", w.Last("listBoxHotSpot"));
            w.Click("buttonGetVersion");
            Assert.Equal("NX-HOTSPOT", w.Last("listBoxHotSpot"));
            w.Click("buttonHotSpotGetFileList");
            string[] items = w.Items("listBoxHotSpot");
            // The file list is appended to the log, so its 20 entries are the last 20 items, with
            // lap_a.csv first.
            Assert.StartsWith("lap_a.csv", items[items.Length - 20]);
            Assert.StartsWith("lap_b.csv", items[items.Length - 19]);
            w.Click("buttonHotSpotDisconnect");
            w.Click("buttonGetVersion");
            // After the disconnect, a version request finds no connected client.
            Assert.Equal("Client is NULL or NOT CONNECTED", w.Last("listBoxHotSpot"));
        }

        [Fact]
        public void AHandedOverHotSpotClient_ServesTheDeviceTab()
        {
            // The test connects the client itself and hands it to the main panel, which logs the
            // client's endpoint.
            int port = Device.Listen("--firmware", "NX-HANDED");
            var client = new NXDevice_OTA_WiFi_Client();
            Assert.True(client.ConnectionOpen("127.0.0.1", port));
            w.Find<ucNXDevicePanel>("ucNXDevicePanel1").SetDevice_HotSpot_Socket(client);
            Assert.Equal("127.0.0.1:" + port, w.Last("listBoxFileSystemMetaData"));
            w.Click("buttonGetFirmwareVersion");
            Assert.Equal("NX-HANDED", w.Last("listBoxFileSystemMetaData"));
        }
    }
}
