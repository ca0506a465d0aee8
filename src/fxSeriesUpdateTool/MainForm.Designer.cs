namespace fxSeriesUpdateTool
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
            this.labelPort = new System.Windows.Forms.Label();
            this.comboPort = new System.Windows.Forms.ComboBox();
            this.labelFile = new System.Windows.Forms.Label();
            this.textFile = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.checkRestart = new System.Windows.Forms.CheckBox();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.labelStatus = new System.Windows.Forms.Label();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // labelPort
            // 
            this.labelPort.Location = new System.Drawing.Point(12, 15);
            this.labelPort.Size = new System.Drawing.Size(90, 20);
            this.labelPort.Text = "Serial port:";
            // 
            // comboPort
            // 
            this.comboPort.Location = new System.Drawing.Point(110, 12);
            this.comboPort.Size = new System.Drawing.Size(262, 21);
            // 
            // labelFile
            // 
            this.labelFile.Location = new System.Drawing.Point(12, 45);
            this.labelFile.Size = new System.Drawing.Size(90, 20);
            this.labelFile.Text = "Firmware file:";
            // 
            // textFile
            // 
            this.textFile.Location = new System.Drawing.Point(110, 42);
            this.textFile.Size = new System.Drawing.Size(181, 20);
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(297, 40);
            this.buttonBrowse.Size = new System.Drawing.Size(75, 23);
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // checkRestart
            // 
            this.checkRestart.Checked = true;
            this.checkRestart.Location = new System.Drawing.Point(110, 72);
            this.checkRestart.Size = new System.Drawing.Size(181, 20);
            this.checkRestart.Text = "Restart after transfer";
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(297, 70);
            this.buttonUpdate.Size = new System.Drawing.Size(75, 23);
            this.buttonUpdate.Text = "Update";
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 105);
            this.progressBar.Size = new System.Drawing.Size(360, 23);
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(12, 138);
            this.labelStatus.Size = new System.Drawing.Size(360, 20);
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(384, 170);
            this.Controls.Add(this.labelPort);
            this.Controls.Add(this.comboPort);
            this.Controls.Add(this.labelFile);
            this.Controls.Add(this.textFile);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.checkRestart);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.labelStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Text = "fxSeries Update Tool";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.ComboBox comboPort;
        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.TextBox textFile;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.CheckBox checkRestart;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label labelStatus;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
    }
}
