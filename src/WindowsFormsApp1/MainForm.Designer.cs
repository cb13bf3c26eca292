namespace WindowsFormsApp1
{
    partial class MainForm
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
            this.ucNXDevicePanel1 = new WindowsFormsApp1.ucNXDevicePanel();
            this.SuspendLayout();
            // 
            // ucNXDevicePanel1
            // 
            this.ucNXDevicePanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ucNXDevicePanel1.Location = new System.Drawing.Point(0, 0);
            this.ucNXDevicePanel1.Name = "ucNXDevicePanel1";
            this.ucNXDevicePanel1.Size = new System.Drawing.Size(1163, 1065);
            this.ucNXDevicePanel1.TabIndex = 0;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1163, 1065);
            this.Controls.Add(this.ucNXDevicePanel1);
            this.Name = "MainForm";
            this.Text = "NX Device";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);

        }

        private ucNXDevicePanel ucNXDevicePanel1;
    }
}
