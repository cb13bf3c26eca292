namespace WindowsFormsApp1
{
    partial class ucNXDevicePanel
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.NXDevice = new System.Windows.Forms.TabPage();
            this.listBoxFileSystemMetaData = new System.Windows.Forms.ListBox();
            this.groupBoxDevice = new System.Windows.Forms.GroupBox();
            this.buttonSetDataMode = new System.Windows.Forms.Button();
            this.buttonSetCmdMode = new System.Windows.Forms.Button();
            this.NXDevice_Format_Sd_Card = new System.Windows.Forms.Button();
            this.buttonListboxClear = new System.Windows.Forms.Button();
            this.buttonGetFirmwareVersion = new System.Windows.Forms.Button();
            this.buttonGetFileSystemMetaData = new System.Windows.Forms.Button();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.splitter2 = new System.Windows.Forms.Splitter();
            this.richTextBoxFileData = new System.Windows.Forms.RichTextBox();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.listBoxFileMetaData = new System.Windows.Forms.ListBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.buttonlistBoxFileMetaData = new System.Windows.Forms.Button();
            this.splitter4 = new System.Windows.Forms.Splitter();
            this.listBoxFileSelect = new System.Windows.Forms.ListBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.buttonGetFileMetaDataList_WiFi = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.buttonHotSpotGetFileList = new System.Windows.Forms.Button();
            this.buttonHotSpotDisconnect = new System.Windows.Forms.Button();
            this.buttonGetVersion = new System.Windows.Forms.Button();
            this.listBoxHotSpot = new System.Windows.Forms.ListBox();
            this.buttonHotSpotConnect = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.NXDevice.SuspendLayout();
            this.groupBoxDevice.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.richTextBox1.Location = new System.Drawing.Point(0, 842);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(1163, 223);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.splitter1.Location = new System.Drawing.Point(0, 839);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(1163, 3);
            this.splitter1.TabIndex = 1;
            this.splitter1.TabStop = false;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.NXDevice);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(1163, 839);
            this.tabControl1.TabIndex = 2;
            // 
            // NXDevice
            // 
            this.NXDevice.Controls.Add(this.listBoxFileSystemMetaData);
            this.NXDevice.Controls.Add(this.groupBoxDevice);
            this.NXDevice.Location = new System.Drawing.Point(4, 29);
            this.NXDevice.Name = "NXDevice";
            this.NXDevice.Padding = new System.Windows.Forms.Padding(3);
            this.NXDevice.Size = new System.Drawing.Size(1155, 806);
            this.NXDevice.TabIndex = 0;
            this.NXDevice.Text = "NXDevice";
            this.NXDevice.UseVisualStyleBackColor = true;
            // 
            // listBoxFileSystemMetaData
            // 
            this.listBoxFileSystemMetaData.Dock = System.Windows.Forms.DockStyle.Left;
            this.listBoxFileSystemMetaData.FormattingEnabled = true;
            this.listBoxFileSystemMetaData.ItemHeight = 20;
            this.listBoxFileSystemMetaData.Location = new System.Drawing.Point(3, 200);
            this.listBoxFileSystemMetaData.Name = "listBoxFileSystemMetaData";
            this.listBoxFileSystemMetaData.Size = new System.Drawing.Size(795, 603);
            this.listBoxFileSystemMetaData.TabIndex = 10;
            // 
            // groupBoxDevice
            // 
            this.groupBoxDevice.Controls.Add(this.buttonSetDataMode);
            this.groupBoxDevice.Controls.Add(this.buttonSetCmdMode);
            this.groupBoxDevice.Controls.Add(this.NXDevice_Format_Sd_Card);
            this.groupBoxDevice.Controls.Add(this.buttonListboxClear);
            this.groupBoxDevice.Controls.Add(this.buttonGetFirmwareVersion);
            this.groupBoxDevice.Controls.Add(this.buttonGetFileSystemMetaData);
            this.groupBoxDevice.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBoxDevice.Location = new System.Drawing.Point(3, 3);
            this.groupBoxDevice.Name = "groupBoxDevice";
            this.groupBoxDevice.Size = new System.Drawing.Size(1149, 197);
            this.groupBoxDevice.TabIndex = 9;
            this.groupBoxDevice.TabStop = false;
            this.groupBoxDevice.Text = "Device";
            // 
            // buttonSetDataMode
            // 
            this.buttonSetDataMode.Location = new System.Drawing.Point(726, 117);
            this.buttonSetDataMode.Name = "buttonSetDataMode";
            this.buttonSetDataMode.Size = new System.Drawing.Size(195, 54);
            this.buttonSetDataMode.TabIndex = 12;
            this.buttonSetDataMode.Text = "Set Data-Mode";
            this.buttonSetDataMode.UseVisualStyleBackColor = true;
            this.buttonSetDataMode.Click += new System.EventHandler(this.buttonSetDataMode_Click);
            // 
            // buttonSetCmdMode
            // 
            this.buttonSetCmdMode.Location = new System.Drawing.Point(503, 117);
            this.buttonSetCmdMode.Name = "buttonSetCmdMode";
            this.buttonSetCmdMode.Size = new System.Drawing.Size(195, 54);
            this.buttonSetCmdMode.TabIndex = 11;
            this.buttonSetCmdMode.Text = "Set CMD Mode";
            this.buttonSetCmdMode.UseVisualStyleBackColor = true;
            this.buttonSetCmdMode.Click += new System.EventHandler(this.buttonSetCmdMode_Click);
            // 
            // NXDevice_Format_Sd_Card
            // 
            this.NXDevice_Format_Sd_Card.Location = new System.Drawing.Point(503, 17);
            this.NXDevice_Format_Sd_Card.Name = "NXDevice_Format_Sd_Card";
            this.NXDevice_Format_Sd_Card.Size = new System.Drawing.Size(195, 54);
            this.NXDevice_Format_Sd_Card.TabIndex = 10;
            this.NXDevice_Format_Sd_Card.Text = "Format_Sd-Card";
            this.NXDevice_Format_Sd_Card.UseVisualStyleBackColor = true;
            this.NXDevice_Format_Sd_Card.Click += new System.EventHandler(this.NXDevice_Format_Sd_Card_Click);
            // 
            // buttonListboxClear
            // 
            this.buttonListboxClear.Location = new System.Drawing.Point(251, 25);
            this.buttonListboxClear.Name = "buttonListboxClear";
            this.buttonListboxClear.Size = new System.Drawing.Size(160, 46);
            this.buttonListboxClear.TabIndex = 9;
            this.buttonListboxClear.Text = "Clear";
            this.buttonListboxClear.UseVisualStyleBackColor = true;
            this.buttonListboxClear.Click += new System.EventHandler(this.buttonListboxClear_Click);
            // 
            // buttonGetFirmwareVersion
            // 
            this.buttonGetFirmwareVersion.Location = new System.Drawing.Point(21, 27);
            this.buttonGetFirmwareVersion.Name = "buttonGetFirmwareVersion";
            this.buttonGetFirmwareVersion.Size = new System.Drawing.Size(197, 51);
            this.buttonGetFirmwareVersion.TabIndex = 7;
            this.buttonGetFirmwareVersion.Text = "Get Firmware Version";
            this.buttonGetFirmwareVersion.UseVisualStyleBackColor = true;
            this.buttonGetFirmwareVersion.Click += new System.EventHandler(this.buttonGetFirmwareVersion_Click);
            // 
            // buttonGetFileSystemMetaData
            // 
            this.buttonGetFileSystemMetaData.Location = new System.Drawing.Point(23, 94);
            this.buttonGetFileSystemMetaData.Name = "buttonGetFileSystemMetaData";
            this.buttonGetFileSystemMetaData.Size = new System.Drawing.Size(195, 54);
            this.buttonGetFileSystemMetaData.TabIndex = 6;
            this.buttonGetFileSystemMetaData.Text = "GetFileSystemMetaData";
            this.buttonGetFileSystemMetaData.UseVisualStyleBackColor = true;
            this.buttonGetFileSystemMetaData.Click += new System.EventHandler(this.buttonGetFileSystemMetaData_Click);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.splitter2);
            this.tabPage2.Controls.Add(this.richTextBoxFileData);
            this.tabPage2.Controls.Add(this.groupBox7);
            this.tabPage2.Location = new System.Drawing.Point(4, 29);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(1155, 806);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "File Selector";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // splitter2
            // 
            this.splitter2.Location = new System.Drawing.Point(513, 3);
            this.splitter2.Name = "splitter2";
            this.splitter2.Size = new System.Drawing.Size(3, 800);
            this.splitter2.TabIndex = 4;
            this.splitter2.TabStop = false;
            // 
            // richTextBoxFileData
            // 
            this.richTextBoxFileData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxFileData.Location = new System.Drawing.Point(513, 3);
            this.richTextBoxFileData.Name = "richTextBoxFileData";
            this.richTextBoxFileData.Size = new System.Drawing.Size(639, 800);
            this.richTextBoxFileData.TabIndex = 3;
            this.richTextBoxFileData.Text = "";
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.listBoxFileMetaData);
            this.groupBox7.Controls.Add(this.panel2);
            this.groupBox7.Controls.Add(this.splitter4);
            this.groupBox7.Controls.Add(this.listBoxFileSelect);
            this.groupBox7.Controls.Add(this.panel1);
            this.groupBox7.Dock = System.Windows.Forms.DockStyle.Left;
            this.groupBox7.Location = new System.Drawing.Point(3, 3);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(510, 800);
            this.groupBox7.TabIndex = 2;
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "Device Files";
            // 
            // listBoxFileMetaData
            // 
            this.listBoxFileMetaData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listBoxFileMetaData.FormattingEnabled = true;
            this.listBoxFileMetaData.ItemHeight = 20;
            this.listBoxFileMetaData.Location = new System.Drawing.Point(3, 414);
            this.listBoxFileMetaData.Name = "listBoxFileMetaData";
            this.listBoxFileMetaData.Size = new System.Drawing.Size(504, 331);
            this.listBoxFileMetaData.TabIndex = 2;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.buttonlistBoxFileMetaData);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(3, 745);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(504, 52);
            this.panel2.TabIndex = 4;
            // 
            // buttonlistBoxFileMetaData
            // 
            this.buttonlistBoxFileMetaData.Location = new System.Drawing.Point(7, 8);
            this.buttonlistBoxFileMetaData.Name = "buttonlistBoxFileMetaData";
            this.buttonlistBoxFileMetaData.Size = new System.Drawing.Size(113, 32);
            this.buttonlistBoxFileMetaData.TabIndex = 8;
            this.buttonlistBoxFileMetaData.Text = "Clear";
            this.buttonlistBoxFileMetaData.UseVisualStyleBackColor = true;
            this.buttonlistBoxFileMetaData.Click += new System.EventHandler(this.buttonlistBoxFileMetaData_Click);
            // 
            // splitter4
            // 
            this.splitter4.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitter4.Location = new System.Drawing.Point(3, 411);
            this.splitter4.Name = "splitter4";
            this.splitter4.Size = new System.Drawing.Size(504, 3);
            this.splitter4.TabIndex = 1;
            this.splitter4.TabStop = false;
            // 
            // listBoxFileSelect
            // 
            this.listBoxFileSelect.Dock = System.Windows.Forms.DockStyle.Top;
            this.listBoxFileSelect.FormattingEnabled = true;
            this.listBoxFileSelect.ItemHeight = 20;
            this.listBoxFileSelect.Location = new System.Drawing.Point(3, 87);
            this.listBoxFileSelect.Name = "listBoxFileSelect";
            this.listBoxFileSelect.Size = new System.Drawing.Size(504, 324);
            this.listBoxFileSelect.TabIndex = 0;
            this.listBoxFileSelect.DoubleClick += new System.EventHandler(this.listBoxFileSelect_DoubleClick);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.buttonGetFileMetaDataList_WiFi);
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(3, 22);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(504, 65);
            this.panel1.TabIndex = 3;
            // 
            // buttonGetFileMetaDataList_WiFi
            // 
            this.buttonGetFileMetaDataList_WiFi.Location = new System.Drawing.Point(16, 11);
            this.buttonGetFileMetaDataList_WiFi.Name = "buttonGetFileMetaDataList_WiFi";
            this.buttonGetFileMetaDataList_WiFi.Size = new System.Drawing.Size(223, 42);
            this.buttonGetFileMetaDataList_WiFi.TabIndex = 9;
            this.buttonGetFileMetaDataList_WiFi.Text = "WiFi_GetFileMetaDataList";
            this.buttonGetFileMetaDataList_WiFi.UseVisualStyleBackColor = true;
            this.buttonGetFileMetaDataList_WiFi.Click += new System.EventHandler(this.buttonGetFileMetaDataList_WiFi_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.labelStatus.Location = new System.Drawing.Point(297, 22);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(51, 20);
            this.labelStatus.TabIndex = 8;
            this.labelStatus.Text = "label1";
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.buttonHotSpotGetFileList);
            this.tabPage1.Controls.Add(this.buttonHotSpotDisconnect);
            this.tabPage1.Controls.Add(this.buttonGetVersion);
            this.tabPage1.Controls.Add(this.listBoxHotSpot);
            this.tabPage1.Controls.Add(this.buttonHotSpotConnect);
            this.tabPage1.Location = new System.Drawing.Point(4, 29);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(1155, 806);
            this.tabPage1.TabIndex = 2;
            this.tabPage1.Text = "HotSpot";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // buttonHotSpotGetFileList
            // 
            this.buttonHotSpotGetFileList.Location = new System.Drawing.Point(529, 36);
            this.buttonHotSpotGetFileList.Name = "buttonHotSpotGetFileList";
            this.buttonHotSpotGetFileList.Size = new System.Drawing.Size(211, 70);
            this.buttonHotSpotGetFileList.TabIndex = 14;
            this.buttonHotSpotGetFileList.Text = "Get File List";
            this.buttonHotSpotGetFileList.UseVisualStyleBackColor = true;
            this.buttonHotSpotGetFileList.Click += new System.EventHandler(this.buttonHotSpotGetFileList_Click);
            // 
            // buttonHotSpotDisconnect
            // 
            this.buttonHotSpotDisconnect.Location = new System.Drawing.Point(263, 25);
            this.buttonHotSpotDisconnect.Name = "buttonHotSpotDisconnect";
            this.buttonHotSpotDisconnect.Size = new System.Drawing.Size(211, 70);
            this.buttonHotSpotDisconnect.TabIndex = 13;
            this.buttonHotSpotDisconnect.Text = "Disconnect";
            this.buttonHotSpotDisconnect.UseVisualStyleBackColor = true;
            this.buttonHotSpotDisconnect.Click += new System.EventHandler(this.buttonHotSpotDisconnect_Click);
            // 
            // buttonGetVersion
            // 
            this.buttonGetVersion.Location = new System.Drawing.Point(529, 157);
            this.buttonGetVersion.Name = "buttonGetVersion";
            this.buttonGetVersion.Size = new System.Drawing.Size(211, 70);
            this.buttonGetVersion.TabIndex = 12;
            this.buttonGetVersion.Text = "Get Version";
            this.buttonGetVersion.UseVisualStyleBackColor = true;
            this.buttonGetVersion.Click += new System.EventHandler(this.buttonGetVersion_Click);
            // 
            // listBoxHotSpot
            // 
            this.listBoxHotSpot.FormattingEnabled = true;
            this.listBoxHotSpot.ItemHeight = 20;
            this.listBoxHotSpot.Location = new System.Drawing.Point(81, 242);
            this.listBoxHotSpot.Name = "listBoxHotSpot";
            this.listBoxHotSpot.Size = new System.Drawing.Size(393, 464);
            this.listBoxHotSpot.TabIndex = 11;
            // 
            // buttonHotSpotConnect
            // 
            this.buttonHotSpotConnect.Location = new System.Drawing.Point(27, 25);
            this.buttonHotSpotConnect.Name = "buttonHotSpotConnect";
            this.buttonHotSpotConnect.Size = new System.Drawing.Size(211, 70);
            this.buttonHotSpotConnect.TabIndex = 10;
            this.buttonHotSpotConnect.Text = "Connect";
            this.buttonHotSpotConnect.UseVisualStyleBackColor = true;
            this.buttonHotSpotConnect.Click += new System.EventHandler(this.buttonHotSpotConnect_Click);
            // 
            // ucNXDevicePanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.richTextBox1);
            this.Name = "ucNXDevicePanel";
            this.Size = new System.Drawing.Size(1163, 1065);
            this.tabControl1.ResumeLayout(false);
            this.NXDevice.ResumeLayout(false);
            this.groupBoxDevice.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.groupBox7.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tabPage1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage NXDevice;
        private System.Windows.Forms.ListBox listBoxFileSystemMetaData;
        private System.Windows.Forms.GroupBox groupBoxDevice;
        private System.Windows.Forms.Button buttonListboxClear;
        private System.Windows.Forms.Button buttonGetFirmwareVersion;
        private System.Windows.Forms.Button buttonGetFileSystemMetaData;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.ListBox listBoxFileMetaData;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button buttonlistBoxFileMetaData;
        private System.Windows.Forms.Splitter splitter4;
        private System.Windows.Forms.ListBox listBoxFileSelect;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button buttonGetFileMetaDataList_WiFi;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.RichTextBox richTextBoxFileData;
        private System.Windows.Forms.Splitter splitter2;
        private System.Windows.Forms.Button NXDevice_Format_Sd_Card;
        private System.Windows.Forms.Button buttonSetDataMode;
        private System.Windows.Forms.Button buttonSetCmdMode;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Button buttonHotSpotConnect;
        private System.Windows.Forms.ListBox listBoxHotSpot;
        private System.Windows.Forms.Button buttonGetVersion;
        private System.Windows.Forms.Button buttonHotSpotDisconnect;
        private System.Windows.Forms.Button buttonHotSpotGetFileList;
    }
}
