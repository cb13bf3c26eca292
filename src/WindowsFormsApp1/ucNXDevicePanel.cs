/*
 * A WinForms user control that sends commands to a device over socket clients and shows the
 * replies in list boxes and text boxes. The device and File Selector tabs use nxDeviceWiFi, which
 * stays null until one of the two Set methods attaches a socket. The HotSpot tab uses its own
 * client, which it connects itself. Double-clicking a listed file starts an asynchronous
 * multi-block read. Its progress and completion events are marshalled to the UI thread with
 * Invoke, and the completion handler stores the received bytes in nxDeviceBlockList and then shows
 * them as UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.IO;
using NS_NXDevice;

namespace WindowsFormsApp1
{
    public partial class ucNXDevicePanel : UserControl
    {
        //ASYNC call_back delegates
        private delegate void DelegateProgress(string bci);
        /// <summary>
        /// Delegates of this shape let Invoke run a string-taking UI method on the control's own
        /// thread.
        /// </summary>
        private delegate void DelegateDisplayMessage(string bci);
        private delegate void DelegateAsyncComplete(String bci);


        public NXDevice_StateObject nxDevice_StateObject = null;
        /// <summary>
        /// Client used by the NXDevice and File Selector tabs; each of their handlers skips the
        /// device call when it is null and still displays its default result.
        /// </summary>
        public NXDevice_OTA_WiFi_Client nxDeviceWiFi = null;

        /// <summary>
        /// Grows by one entry per completed multi-block read; the display code reads only its last
        /// entry.
        /// </summary>
        List<MX_DataArrayItem> nxDeviceBlockList = new List<MX_DataArrayItem>();


        string dbClientsDBFilePath;
        string dbSOLVITRADevicesDBFilePath;
        string dbSOLVITRAIndividualSessionDBFilePath;

        string mtxdbFileExt;

        /// <summary>
        /// Set when a read starts and when it completes; their difference gives the elapsed time in
        /// the completion message.
        /// </summary>
        DateTime dtStart;
        DateTime dtEnd;

        /// <summary>
        /// Text identifying the attached connection, also added to the device list when a socket is
        /// attached.
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// Closes the previous client only if it is still connected, then adopts the given client.
        /// </summary>
        public void SetDevice_HotSpot_Socket(NXDevice_OTA_WiFi_Client client)
        {
            if (nxDeviceWiFi != null)
            {
                if (nxDeviceWiFi.IsConnected())
                    nxDeviceWiFi.ConnectionClose();
                nxDeviceWiFi = null;
            }

            nxDeviceWiFi = client;

            // Reads and discards any bytes already waiting on the socket, so later reads see only
            // replies to commands sent from here.
            int count = nxDeviceWiFi.nxClientSocketStream.Available;
            if (count > 0)
            {
                byte[] dummy = new byte[count];
                nxDeviceWiFi.nxClientSocketStream.Receive(dummy);
            }

            ConnectionString = nxDeviceWiFi.nxClientSocketStream.RemoteEndPoint.ToString();

            // This may be called off the UI thread; WinForms controls may only be touched on their
            // own thread, so the message goes through Invoke.
            if (this.InvokeRequired == true)
            {
                DelegateProgress d = new DelegateProgress(DisplayMessage);
                this.Invoke(d, new object[] { ConnectionString });
            }
            else
                DisplayMessage(ConnectionString);

        }
        /// <summary>
        /// Wraps the state object's socket in a new client; unlike SetDevice_HotSpot_Socket it does
        /// not close the previous client.
        /// </summary>
        public void SetDevice_StateObject(NXDevice_StateObject _nxDevice_StateObject)
        {
            nxDeviceWiFi = new NXDevice_OTA_WiFi_Client();

            nxDeviceWiFi.nxClientSocketStream = _nxDevice_StateObject.workSocket;

            int count = nxDeviceWiFi.nxClientSocketStream.Available;
            if (count > 0)
            {
                byte[] dummy = new byte[count];
                nxDeviceWiFi.nxClientSocketStream.Receive(dummy);
            }

            ConnectionString =_nxDevice_StateObject.ConnectionString; 

            if (this.InvokeRequired == true)
            {
                DelegateProgress d = new DelegateProgress(DisplayMessage);
                this.Invoke(d, new object[] { ConnectionString });
            }
            else
                DisplayMessage(ConnectionString);

        }
        /// <summary>
        /// Appends to the NXDevice tab list; callers on other threads must go through Invoke.
        /// </summary>
        void DisplayMessage(string msg)
        {
            listBoxFileSystemMetaData.Items.Add(msg);
            listBoxFileMetaData.Update();
        }
        /// <summary>
        /// Empties both the device list and the bottom log box.
        /// </summary>
        void DisplayMessage_Clear()
        {
            listBoxFileSystemMetaData.Items.Clear();
            richTextBox1.Text = "";
        }

        void DisplayMessage_FileMetaData_Clear()
        {
            listBoxFileMetaData.Items.Clear();
        }

        public ucNXDevicePanel()
        {
            InitializeComponent();

        }


        /// <summary>
        /// Without a client fwVersion stays empty and a blank line is added.
        /// </summary>
        private void buttonGetFirmwareVersion_Click(object sender, EventArgs e)
        {
            string fwVersion = "";
            
            if(nxDeviceWiFi != null)
                nxDeviceWiFi.nxGet_FirmwareVersion(ref fwVersion);

            DisplayMessage(fwVersion);
        }

        /// <summary>
        /// The format command is sent only after the user answers Yes.
        /// </summary>
        private void NXDevice_Format_Sd_Card_Click(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show("Format will DESTROY all data!!", "WARNING!!", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                string status = "";
     
                if (nxDeviceWiFi != null)
                    nxDeviceWiFi.nxFormat_SdCard(ref status);

                DisplayMessage(status);
            }

        }

        private void buttonSetCmdMode_Click(object sender, EventArgs e)
        {
            string status = "";

            if (nxDeviceWiFi != null)
                nxDeviceWiFi.nxDevice_Set_Cmd_Mode(ref status);

            DisplayMessage(status);


        }

        private void buttonSetDataMode_Click(object sender, EventArgs e)
        {
            string status = "";

            if (nxDeviceWiFi != null)
                nxDeviceWiFi.nxDevice_Set_Data_Mode(ref status);

            DisplayMessage(status);
        }

        private void buttonGetFileSystemMetaData_Click(object sender, EventArgs e)
        {

            // The block address shown is a constant, printed before any device call.
            DisplayMessage(string.Format("File System BlockAddress:{0}", NXDevice_Constants.MX_BA_FILE_SYSTEM_METADATA_BLOCK));
            DisplayMessage("*******************************");

            NX_FILE_SYSTEM_METADATA_STRUCT_ITEM nx_FileSystemMetaDataItem = new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM();

            // With no client, the fields of the freshly constructed item are displayed unchanged.
            if (nxDeviceWiFi != null)
                nxDeviceWiFi.nxGet_FileSystemMetaData(ref nx_FileSystemMetaDataItem);

            DisplayMessage("File:" + nx_FileSystemMetaDataItem.BlockLabel);
            DisplayMessage(string.Format("Index of Next FileItem:{0}", nx_FileSystemMetaDataItem.idxNextFileItem));
            DisplayMessage(string.Format("Device Total File Count:{0}", nx_FileSystemMetaDataItem.TotalFileCount));


        }

        private void buttonListboxClear_Click(object sender, EventArgs e)
        {
            DisplayMessage_Clear();
        }


        private void NXDevice_GetFileMetaDataList_WiFi()
        {

            DisplayMessage("Getting File List:");
            DisplayMessage("*******************************");

            // Fetched file entries are appended, not replacing older ones, so each click adds the
            // whole list again; the ListBox shows each item through its ToString.
            List<NX_File_MetaData_Item> nxFileMetaDataList = new List<NX_File_MetaData_Item>();

            if (nxDeviceWiFi != null)
                nxDeviceWiFi.nxGet_FileList_MetaData(ref nxFileMetaDataList);

            foreach (NX_File_MetaData_Item nx_File_MetaData_Item in nxFileMetaDataList)
            {
                listBoxFileSelect.Items.Add(nx_File_MetaData_Item);
            }
        }

        private void buttonGetFileMetaDataList_WiFi_Click(object sender, EventArgs e)
        {
            NXDevice_GetFileMetaDataList_WiFi();
        }

        private void listBoxFileSelect_DoubleClick(object sender, EventArgs e)
        {
            if (listBoxFileSelect.SelectedItem == null)
                return;

            NX_File_MetaData_Item nx_File_MetaData_item = (NX_File_MetaData_Item)listBoxFileSelect.SelectedItem;

            listBoxFileMetaData.Items.Add("File: " + nx_File_MetaData_item.BlockLabel);

            //Get DataBlock 1st Address 
            //All files stored START on next BlockAddress
            //Eg LEN FILEITEM is at Address x000
            //Data Block start @ Address  x001
            UInt32 BlockStartAddress = nx_File_MetaData_item.BlockAddressOf_File + NXDevice_Constants.mxFile_WithinFile_DataStartBlock_Offset;
            listBoxFileMetaData.Items.Add(string.Format("BlockStartAddress: {0}", BlockStartAddress));
            listBoxFileMetaData.Items.Add(string.Format("BlockCount: {0}", nx_File_MetaData_item.DataBlockCount));
            listBoxFileMetaData.Items.Add(string.Format("FileUsedCount: {0}", nx_File_MetaData_item.FileUsedCount));


            if (nxDeviceWiFi != null)
            {

                // Handlers are attached per read and detached in the completion handler, so one
                // pair is active for each read in progress.
                nxDeviceWiFi.OnMultiBlocksAsync_ProgressEvent_Handler += NxDeviceWiFi_OnMultiBlocksAsync_ProgressEvent_Handler;
                nxDeviceWiFi.OnMultiBlocksAsync_CompletedEvent_Handler += NxDeviceWiFi_OnMultiBlocksAsync_CompletedEvent_Handler;

                // Taken just before the read starts so the measured time covers only the transfer.
                dtStart = DateTime.Now;


                nxDeviceWiFi.nxGet_MultiBlocksAsync(BlockStartAddress, nx_File_MetaData_item.DataBlockCount);


            }


        }

        /// <summary>
        /// Completion can arrive on a worker thread, so the handler prepares its text first and
        /// then invokes the display method.
        /// </summary>
        private void NxDeviceWiFi_OnMultiBlocksAsync_CompletedEvent_Handler(object sender, NXDevice_OTA_WiFi_Client.OnMultiBlocksAsync_CompletedEventArgs e)
        {
            dtEnd = DateTime.Now;

            // Detaching here keeps the next read from firing this handler more than once per
            // completion.
            nxDeviceWiFi.OnMultiBlocksAsync_ProgressEvent_Handler -= NxDeviceWiFi_OnMultiBlocksAsync_ProgressEvent_Handler;
            nxDeviceWiFi.OnMultiBlocksAsync_CompletedEvent_Handler -= NxDeviceWiFi_OnMultiBlocksAsync_CompletedEvent_Handler;


            MX_DataArrayItem mxDataItem = new MX_DataArrayItem();

            mxDataItem.BlockStartAddress = e.multiBlockParameterItem.dataBlock_StartAddress;
            mxDataItem.BlockCount = e.multiBlockParameterItem.BlockCount;
            mxDataItem.byteData = e.multiBlockParameterItem.rxBuffer;

            // Added before the display call, so the display method's last-item lookup returns this
            // read's data.
            nxDeviceBlockList.Add(mxDataItem);

            string str = string.Format("Rx StartAddress: {0} BlockCount:{1} \r\n", mxDataItem.BlockStartAddress, mxDataItem.BlockCount);

            TimeSpan ts = dtEnd - dtStart;
            Double elapsedSeconds = ts.TotalSeconds;

            str += string.Format(" TimeSpan: {0:0.00} mSec\r\n", elapsedSeconds);

            Double lenBytes = mxDataItem.byteData.Length;
            str += string.Format(" Count:{0}", lenBytes);
            // Bytes per second; for example 4096 bytes over 0.5 seconds gives a rate of 8192.
            str += string.Format(" Rate:{0:0}", lenBytes / elapsedSeconds);

            if (this.InvokeRequired == true)
            {
                DelegateAsyncComplete d = new DelegateAsyncComplete(DisplayMessageFromRemoteDevice);
                this.Invoke(d, new object[] { str });
            }
            else
            {
                DisplayMessageFromRemoteDevice(str);
            }




        }

        /// <summary>
        /// Shows the running count of received blocks in labelStatus, marshalled to the UI thread.
        /// </summary>
        private void NxDeviceWiFi_OnMultiBlocksAsync_ProgressEvent_Handler(object sender, NXDevice_OTA_WiFi_Client.OnMultiBlocksAsync_ProgressEventArgs e)
        {


            string str = string.Format("{0}\r\n", e.BlockCountReceived);
            if (this.InvokeRequired == true)
            {
                DelegateProgress d = new DelegateProgress(DisplayMessage_Progress);
                this.Invoke(d, new object[] { str });
            }
            else
            {
                DisplayMessage_Progress(str);
            }

        }
        void DisplayMessage_Progress(string msg)
        {
            labelStatus.Text = msg;
        }
        /// <summary>
        /// Replaces the file-data text with the newest block buffer decoded as UTF-8; it requires
        /// at least one entry in nxDeviceBlockList, otherwise the index lookup throws.
        /// </summary>
        void DisplayMessageFromRemoteDevice(string msg)
        {
            listBoxFileMetaData.Items.Add(msg);
            MX_DataArrayItem lastItem = nxDeviceBlockList[nxDeviceBlockList.Count - 1];
            string txt = System.Text.Encoding.UTF8.GetString(lastItem.byteData, 0, lastItem.byteData.Length);
            richTextBoxFileData.Text = txt;
        }

        private void buttonlistBoxFileMetaData_Click(object sender, EventArgs e)
        {
            DisplayMessage_FileMetaData_Clear();
        }

        /// <summary>
        /// Connection for the HotSpot tab, created with the control and never reassigned, separate
        /// from nxDeviceWiFi.
        /// </summary>
        NXDevice_OTA_WiFi_Client client = new NXDevice_OTA_WiFi_Client();

        private void buttonHotSpotConnect_Click(object sender, EventArgs e)
        {

            // The address the device takes when it runs its own hotspot (setting "HotSpotAddress"),
            // reached on port 80.
            String HotSpotModeAddress = System.Configuration.ConfigurationManager.AppSettings["HotSpotAddress"] ?? "192.168.4.1";
            // Port 80 is fixed; rc reports whether the connection opened and is only displayed.
            Boolean rc = client.ConnectionOpen(HotSpotModeAddress, 80);

            DisplayMessageHotSpot("Connection to " + HotSpotModeAddress + ": " + (rc ? "Succeded" : "Failed"));
        }

        void DisplayMessageHotSpot(string msg)
        {
            listBoxHotSpot.Items.Add(msg);
            listBoxHotSpot.Update();
        }

        private void buttonGetVersion_Click(object sender, EventArgs e)
        {
            string fwVersion = "";

            if (client != null && client.IsConnected())
            {
                client.nxGet_FirmwareVersion(ref fwVersion);
                DisplayMessageHotSpot(fwVersion);
            }
            else
            {
                DisplayMessageHotSpot("Client is NULL or NOT CONNECTED");
            }
        }

        /// <summary>
        /// When connected, the client stop command is sent before the socket is closed; nothing is
        /// displayed either way.
        /// </summary>
        private void buttonHotSpotDisconnect_Click(object sender, EventArgs e)
        {
            if (client != null)
                if (client.IsConnected())
                {
                    client.nxDBase_SendCmd_ClientStop();
                    client.ConnectionClose();
                }
        }

        private void buttonHotSpotGetFileList_Click(object sender, EventArgs e)
        {
            // The heading lines go to the NXDevice tab list through DisplayMessage, while the file
            // entries go into the HotSpot list.
            DisplayMessage("Getting File List:");
            DisplayMessage("*******************************");

            List<NX_File_MetaData_Item> nxFileMetaDataList = new List<NX_File_MetaData_Item>();

            client.nxGet_FileList_MetaData(ref nxFileMetaDataList);

            foreach (NX_File_MetaData_Item nx_File_MetaData_Item in nxFileMetaDataList)
            {
                listBoxHotSpot.Items.Add(nx_File_MetaData_Item);
            }
        }
    }
}
