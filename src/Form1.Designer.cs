namespace ObdeZo
{
    partial class Form1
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.panel1 = new System.Windows.Forms.Panel();
            this.tbxLog = new ComponentFactory.Krypton.Toolkit.KryptonRichTextBox();
            this.lstvCardReaders = new ComponentFactory.Krypton.Toolkit.KryptonListBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.btnReadCard = new ComponentFactory.Krypton.Toolkit.KryptonButton();
            this.btnDisconnect = new ComponentFactory.Krypton.Toolkit.KryptonButton();
            this.btnConnect = new ComponentFactory.Krypton.Toolkit.KryptonButton();
            this.btnGetReaders = new ComponentFactory.Krypton.Toolkit.KryptonButton();
            this.directoryEntry1 = new System.DirectoryServices.DirectoryEntry();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.tbxLog);
            this.panel1.Controls.Add(this.lstvCardReaders);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(678, 544);
            this.panel1.TabIndex = 0;
            // 
            // tbxLog
            // 
            this.tbxLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbxLog.Location = new System.Drawing.Point(0, 186);
            this.tbxLog.Name = "tbxLog";
            this.tbxLog.Size = new System.Drawing.Size(678, 358);
            this.tbxLog.TabIndex = 2;
            this.tbxLog.Text = "";
            // 
            // lstvCardReaders
            // 
            this.lstvCardReaders.Dock = System.Windows.Forms.DockStyle.Top;
            this.lstvCardReaders.Location = new System.Drawing.Point(0, 0);
            this.lstvCardReaders.Name = "lstvCardReaders";
            this.lstvCardReaders.Size = new System.Drawing.Size(678, 186);
            this.lstvCardReaders.TabIndex = 1;
            this.lstvCardReaders.SelectedIndexChanged += new System.EventHandler(this.lstvCardReaders_SelectedIndexChanged);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnReadCard);
            this.panel2.Controls.Add(this.btnDisconnect);
            this.panel2.Controls.Add(this.btnConnect);
            this.panel2.Controls.Add(this.btnGetReaders);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 374);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(678, 75);
            this.panel2.TabIndex = 1;
            // 
            // btnReadCard
            // 
            this.btnReadCard.Location = new System.Drawing.Point(348, 16);
            this.btnReadCard.Name = "btnReadCard";
            this.btnReadCard.Size = new System.Drawing.Size(148, 44);
            this.btnReadCard.StateCommon.Content.ShortText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnReadCard.TabIndex = 6;
            this.btnReadCard.Values.Text = "Scarica";
            this.btnReadCard.Click += new System.EventHandler(this.btnReadCard_Click);
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.Location = new System.Drawing.Point(513, 16);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new System.Drawing.Size(148, 44);
            this.btnDisconnect.StateCommon.Content.ShortText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDisconnect.TabIndex = 5;
            this.btnDisconnect.Values.Text = "Disconnetti";
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(180, 16);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(148, 44);
            this.btnConnect.StateCommon.Content.ShortText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnConnect.TabIndex = 4;
            this.btnConnect.Values.Text = "Connetti";
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // btnGetReaders
            // 
            this.btnGetReaders.Location = new System.Drawing.Point(17, 16);
            this.btnGetReaders.Name = "btnGetReaders";
            this.btnGetReaders.Size = new System.Drawing.Size(148, 44);
            this.btnGetReaders.StateCommon.Content.ShortText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnGetReaders.TabIndex = 3;
            this.btnGetReaders.Values.Text = "Lista Lettori";
            this.btnGetReaders.Click += new System.EventHandler(this.btnGetReaders_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripProgressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 334);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(678, 40);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(650, 32);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(678, 449);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GALVEFEN-CardReader";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private ComponentFactory.Krypton.Toolkit.KryptonListBox lstvCardReaders;
        private ComponentFactory.Krypton.Toolkit.KryptonRichTextBox tbxLog;
        private ComponentFactory.Krypton.Toolkit.KryptonButton btnGetReaders;
        private ComponentFactory.Krypton.Toolkit.KryptonButton btnDisconnect;
        private ComponentFactory.Krypton.Toolkit.KryptonButton btnConnect;
        private ComponentFactory.Krypton.Toolkit.KryptonButton btnReadCard;
        private System.DirectoryServices.DirectoryEntry directoryEntry1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
    }
}
