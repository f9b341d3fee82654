namespace LorraVia
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.buttonScanForInstrument = new System.Windows.Forms.Button();
            this.groupBoxDetectedInstrument = new System.Windows.Forms.GroupBox();
            this.labelBtFwVer = new System.Windows.Forms.Label();
            this.textBoxBtFwVer = new System.Windows.Forms.TextBox();
            this.textBoxFwVer = new System.Windows.Forms.TextBox();
            this.textBoxSerialNumber = new System.Windows.Forms.TextBox();
            this.textBoxModel = new System.Windows.Forms.TextBox();
            this.labelSwVer = new System.Windows.Forms.Label();
            this.labelSerialNumber = new System.Windows.Forms.Label();
            this.labelModel = new System.Windows.Forms.Label();
            this.buttonUpdateInstrument = new System.Windows.Forms.Button();
            this.groupBoxStatus = new System.Windows.Forms.GroupBox();
            this.progressBarDownload = new System.Windows.Forms.ProgressBar();
            this.textBoxStatus = new System.Windows.Forms.TextBox();
            this.labelTargetBtVer = new System.Windows.Forms.Label();
            this.textBoxTargetBtFwVer = new System.Windows.Forms.TextBox();
            this.labelAppVersion = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.textBoxTargetSystemVer = new System.Windows.Forms.TextBox();
            this.groupBoxDetectedInstrument.SuspendLayout();
            this.groupBoxStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonScanForInstrument
            // 
            this.buttonScanForInstrument.Location = new System.Drawing.Point(12, 12);
            this.buttonScanForInstrument.Name = "buttonScanForInstrument";
            this.buttonScanForInstrument.Size = new System.Drawing.Size(127, 23);
            this.buttonScanForInstrument.TabIndex = 0;
            this.buttonScanForInstrument.Text = "Scan For Instrument";
            this.buttonScanForInstrument.UseVisualStyleBackColor = true;
            this.buttonScanForInstrument.Click += new System.EventHandler(this.buttonScanForInstruments_Click);
            // 
            // groupBoxDetectedInstrument
            // 
            this.groupBoxDetectedInstrument.Controls.Add(this.labelBtFwVer);
            this.groupBoxDetectedInstrument.Controls.Add(this.textBoxBtFwVer);
            this.groupBoxDetectedInstrument.Controls.Add(this.textBoxFwVer);
            this.groupBoxDetectedInstrument.Controls.Add(this.textBoxSerialNumber);
            this.groupBoxDetectedInstrument.Controls.Add(this.textBoxModel);
            this.groupBoxDetectedInstrument.Controls.Add(this.labelSwVer);
            this.groupBoxDetectedInstrument.Controls.Add(this.labelSerialNumber);
            this.groupBoxDetectedInstrument.Controls.Add(this.labelModel);
            this.groupBoxDetectedInstrument.Location = new System.Drawing.Point(12, 41);
            this.groupBoxDetectedInstrument.Name = "groupBoxDetectedInstrument";
            this.groupBoxDetectedInstrument.Size = new System.Drawing.Size(203, 141);
            this.groupBoxDetectedInstrument.TabIndex = 1;
            this.groupBoxDetectedInstrument.TabStop = false;
            this.groupBoxDetectedInstrument.Text = "Detected Instrument:";
            // 
            // labelBtFwVer
            // 
            this.labelBtFwVer.AutoSize = true;
            this.labelBtFwVer.Location = new System.Drawing.Point(22, 107);
            this.labelBtFwVer.Name = "labelBtFwVer";
            this.labelBtFwVer.Size = new System.Drawing.Size(50, 13);
            this.labelBtFwVer.TabIndex = 7;
            this.labelBtFwVer.Text = "BtFwVer:";
            // 
            // textBoxBtFwVer
            // 
            this.textBoxBtFwVer.Location = new System.Drawing.Point(88, 104);
            this.textBoxBtFwVer.Name = "textBoxBtFwVer";
            this.textBoxBtFwVer.ReadOnly = true;
            this.textBoxBtFwVer.Size = new System.Drawing.Size(103, 20);
            this.textBoxBtFwVer.TabIndex = 6;
            // 
            // textBoxFwVer
            // 
            this.textBoxFwVer.Location = new System.Drawing.Point(88, 78);
            this.textBoxFwVer.Name = "textBoxFwVer";
            this.textBoxFwVer.ReadOnly = true;
            this.textBoxFwVer.Size = new System.Drawing.Size(103, 20);
            this.textBoxFwVer.TabIndex = 5;
            // 
            // textBoxSerialNumber
            // 
            this.textBoxSerialNumber.Location = new System.Drawing.Point(88, 49);
            this.textBoxSerialNumber.Name = "textBoxSerialNumber";
            this.textBoxSerialNumber.ReadOnly = true;
            this.textBoxSerialNumber.Size = new System.Drawing.Size(103, 20);
            this.textBoxSerialNumber.TabIndex = 4;
            // 
            // textBoxModel
            // 
            this.textBoxModel.Location = new System.Drawing.Point(88, 23);
            this.textBoxModel.Name = "textBoxModel";
            this.textBoxModel.ReadOnly = true;
            this.textBoxModel.Size = new System.Drawing.Size(103, 20);
            this.textBoxModel.TabIndex = 3;
            // 
            // labelSwVer
            // 
            this.labelSwVer.AutoSize = true;
            this.labelSwVer.Location = new System.Drawing.Point(22, 78);
            this.labelSwVer.Name = "labelSwVer";
            this.labelSwVer.Size = new System.Drawing.Size(40, 13);
            this.labelSwVer.TabIndex = 2;
            this.labelSwVer.Text = "FwVer:";
            // 
            // labelSerialNumber
            // 
            this.labelSerialNumber.AutoSize = true;
            this.labelSerialNumber.Location = new System.Drawing.Point(22, 52);
            this.labelSerialNumber.Name = "labelSerialNumber";
            this.labelSerialNumber.Size = new System.Drawing.Size(43, 13);
            this.labelSerialNumber.TabIndex = 1;
            this.labelSerialNumber.Text = "Serial#:";
            // 
            // labelModel
            // 
            this.labelModel.AutoSize = true;
            this.labelModel.Location = new System.Drawing.Point(22, 26);
            this.labelModel.Name = "labelModel";
            this.labelModel.Size = new System.Drawing.Size(39, 13);
            this.labelModel.TabIndex = 0;
            this.labelModel.Text = "Model:";
            // 
            // buttonUpdateInstrument
            // 
            this.buttonUpdateInstrument.Enabled = false;
            this.buttonUpdateInstrument.Location = new System.Drawing.Point(12, 212);
            this.buttonUpdateInstrument.Name = "buttonUpdateInstrument";
            this.buttonUpdateInstrument.Size = new System.Drawing.Size(127, 23);
            this.buttonUpdateInstrument.TabIndex = 2;
            this.buttonUpdateInstrument.Text = "Update Instrument";
            this.buttonUpdateInstrument.UseVisualStyleBackColor = true;
            this.buttonUpdateInstrument.Click += new System.EventHandler(this.buttonUpdateInstrument_Click);
            // 
            // groupBoxStatus
            // 
            this.groupBoxStatus.Controls.Add(this.progressBarDownload);
            this.groupBoxStatus.Controls.Add(this.textBoxStatus);
            this.groupBoxStatus.Location = new System.Drawing.Point(12, 241);
            this.groupBoxStatus.Name = "groupBoxStatus";
            this.groupBoxStatus.Size = new System.Drawing.Size(203, 147);
            this.groupBoxStatus.TabIndex = 3;
            this.groupBoxStatus.TabStop = false;
            this.groupBoxStatus.Text = "Status:";
            // 
            // progressBarDownload
            // 
            this.progressBarDownload.Location = new System.Drawing.Point(6, 112);
            this.progressBarDownload.Name = "progressBarDownload";
            this.progressBarDownload.Size = new System.Drawing.Size(185, 14);
            this.progressBarDownload.TabIndex = 1;
            // 
            // textBoxStatus
            // 
            this.textBoxStatus.Location = new System.Drawing.Point(6, 19);
            this.textBoxStatus.Multiline = true;
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ReadOnly = true;
            this.textBoxStatus.Size = new System.Drawing.Size(185, 87);
            this.textBoxStatus.TabIndex = 0;
            // 
            // labelTargetBtVer
            // 
            this.labelTargetBtVer.AutoSize = true;
            this.labelTargetBtVer.Location = new System.Drawing.Point(221, 97);
            this.labelTargetBtVer.Name = "labelTargetBtVer";
            this.labelTargetBtVer.Size = new System.Drawing.Size(79, 13);
            this.labelTargetBtVer.TabIndex = 4;
            this.labelTargetBtVer.Text = "Target Version:";
            // 
            // textBoxTargetBtFwVer
            // 
            this.textBoxTargetBtFwVer.Location = new System.Drawing.Point(221, 145);
            this.textBoxTargetBtFwVer.Name = "textBoxTargetBtFwVer";
            this.textBoxTargetBtFwVer.ReadOnly = true;
            this.textBoxTargetBtFwVer.Size = new System.Drawing.Size(103, 20);
            this.textBoxTargetBtFwVer.TabIndex = 8;
            // 
            // labelAppVersion
            // 
            this.labelAppVersion.AutoSize = true;
            this.labelAppVersion.Enabled = false;
            this.labelAppVersion.Location = new System.Drawing.Point(145, 22);
            this.labelAppVersion.Name = "labelAppVersion";
            this.labelAppVersion.Size = new System.Drawing.Size(82, 13);
            this.labelAppVersion.TabIndex = 9;
            this.labelAppVersion.Text = "App Version 1.3";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // textBoxTargetSystemVer
            // 
            this.textBoxTargetSystemVer.Location = new System.Drawing.Point(221, 119);
            this.textBoxTargetSystemVer.Name = "textBoxTargetSystemVer";
            this.textBoxTargetSystemVer.ReadOnly = true;
            this.textBoxTargetSystemVer.Size = new System.Drawing.Size(103, 20);
            this.textBoxTargetSystemVer.TabIndex = 10;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(365, 399);
            this.Controls.Add(this.textBoxTargetSystemVer);
            this.Controls.Add(this.labelAppVersion);
            this.Controls.Add(this.textBoxTargetBtFwVer);
            this.Controls.Add(this.labelTargetBtVer);
            this.Controls.Add(this.groupBoxStatus);
            this.Controls.Add(this.buttonUpdateInstrument);
            this.Controls.Add(this.groupBoxDetectedInstrument);
            this.Controls.Add(this.buttonScanForInstrument);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "Bluetooth Update";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.groupBoxDetectedInstrument.ResumeLayout(false);
            this.groupBoxDetectedInstrument.PerformLayout();
            this.groupBoxStatus.ResumeLayout(false);
            this.groupBoxStatus.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button buttonScanForInstrument;
        private System.Windows.Forms.GroupBox groupBoxDetectedInstrument;
        private System.Windows.Forms.TextBox textBoxFwVer;
        private System.Windows.Forms.TextBox textBoxSerialNumber;
        private System.Windows.Forms.TextBox textBoxModel;
        private System.Windows.Forms.Label labelSwVer;
        private System.Windows.Forms.Label labelSerialNumber;
        private System.Windows.Forms.Label labelModel;
        private System.Windows.Forms.Button buttonUpdateInstrument;
        private System.Windows.Forms.GroupBox groupBoxStatus;
        private System.Windows.Forms.TextBox textBoxStatus;
        private System.Windows.Forms.ProgressBar progressBarDownload;
        private System.Windows.Forms.TextBox textBoxBtFwVer;
        private System.Windows.Forms.Label labelBtFwVer;
        private System.Windows.Forms.Label labelTargetBtVer;
        private System.Windows.Forms.TextBox textBoxTargetBtFwVer;
        private System.Windows.Forms.Label labelAppVersion;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.TextBox textBoxTargetSystemVer;
    }
}
