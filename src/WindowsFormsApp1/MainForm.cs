using System;
using System.Windows.Forms;
using NS_NXDevice;

namespace WindowsFormsApp1
{
    /// <summary>
    /// Holds the device panel and the listener that devices connect to; each new device is logged
    /// in and handed to the panel.
    /// </summary>
    public partial class MainForm : Form
    {
        NXDevice_WiFiAsyncListener nxDeviceListener = new NXDevice_WiFiAsyncListener();
        bool isListening = false;

        public MainForm()
        {
            InitializeComponent();
            nxDeviceListener.serverMsgHandler += (sender, msg) => Console.WriteLine(msg);
            nxDeviceListener.newConnectionEventHandler += NxDeviceListener_NewConnection;
        }

        private void NxDeviceListener_NewConnection(object sender, NXDevice_StateObject e)
        {
            e.BeginLogin();
            ucNXDevicePanel1.SetDevice_StateObject(e);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            isListening = nxDeviceListener.ServerStart();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (isListening)
                nxDeviceListener.ServerStop();
        }
    }
}
