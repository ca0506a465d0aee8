/*
 * Lets a user pick a serial port and a firmware file, then sends the file over YModem on a
 * background thread while the form shows progress. The Update click handler reads the whole file
 * and opens the port on the UI thread, storing both in fields that the worker's DoWork then uses.
 * The port is closed once the worker completes. Progress and status text come back through the
 * worker's ProgressChanged event, and the value SendFile returns decides the final status.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using YMODEM;

namespace fxSeriesUpdateTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opened in buttonUpdate_Click and closed in RunWorkerCompleted; the worker thread uses it
        /// in between.
        /// </summary>
        private SerialPort port;
        private string fileName;
        private byte[] image;

        public MainForm()
        {
            InitializeComponent();
            comboPort.Items.AddRange(SerialPort.GetPortNames());
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    textFile.Text = dialog.FileName;
            }
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            if (comboPort.Text.Length == 0 || textFile.Text.Length == 0)
            {
                MessageBox.Show(this, "Choose a serial port and a firmware file.", Text);
                return;
            }
            try
            {
                fileName = textFile.Text;
                image = File.ReadAllBytes(fileName);
                port = new SerialPort(comboPort.Text, 115200, Parity.None, 8, StopBits.One);
                port.Open();
            }
            catch (Exception ex)
            {
                port?.Dispose();
                MessageBox.Show(this, ex.Message, Text);
                return;
            }
            buttonUpdate.Enabled = false;
            progressBar.Value = 0;
            // The checkbox state is passed in as the argument, so DoWork never reads a control
            // from the worker thread.
            backgroundWorker.RunWorkerAsync(checkRestart.Checked);
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = new YModem(port).SendFile((bool)e.Argument, fileName, image, backgroundWorker);
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            labelStatus.Text = (string)e.UserState;
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            port.Close();
            buttonUpdate.Enabled = true;
            // Error is tested first because reading Result after DoWork threw would raise an
            // exception.
            labelStatus.Text = e.Error == null && (bool)e.Result ? "Update succeeded" : "Update failed";
        }
    }
}
