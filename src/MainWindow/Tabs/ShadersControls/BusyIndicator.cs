using System;
using System.ComponentModel;
using System.Windows.Forms;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;

namespace Framealyzer.MainWindow.Tabs.ShadersControls
{
    /// <summary>
    /// Modal progress window for one shader profile batch: shows the batch's percentage, closes
    /// itself when the batch completes, and its Cancel button cancels the batch.
    /// </summary>
    public class BusyIndicator : Form
    {
        private readonly IShaderProfileErgBatch m_batch;
        private bool m_complete;
        private Label labelMessage;
        private ProgressBar progressBar;
        private Button buttonCancel;

        /// <summary>
        /// Subscribes at once, before the batch is run, so no progress or completion is missed.
        /// </summary>
        public BusyIndicator(IShaderProfileErgBatch batch)
        {
            InitializeComponent();

            m_batch = batch;
            m_batch.ProgressUpdate += BatchProgressUpdate;
            m_batch.BatchComplete += BatchComplete;
        }

        /// <summary>
        /// Shows the window modally; posted to the message loop by the caller. Does nothing when
        /// the batch has already completed.
        /// </summary>
        public void YouMayFireWhenReady()
        {
            if (m_complete)
            {
                Dispose();
                return;
            }
            ShowDialog();
            Dispose();
        }

        private void BatchProgressUpdate(object sender, ProgressChangedEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<ProgressChangedEventArgs>(BatchProgressUpdate), sender, e);
                return;
            }
            if (!IsDisposed)
            {
                progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, e.ProgressPercentage));
            }
        }

        /// <summary>
        /// Also raised after a cancel (with empty results), which is what closes the window then.
        /// </summary>
        private void BatchComplete(object sender, ShaderProfileBatchCompleteArguments e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<ShaderProfileBatchCompleteArguments>(BatchComplete), sender, e);
                return;
            }
            m_complete = true;
            m_batch.ProgressUpdate -= BatchProgressUpdate;
            m_batch.BatchComplete -= BatchComplete;
            if (Visible)
            {
                Close();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // The window stays until the batch reports its completion.
            buttonCancel.Enabled = false;
            m_batch.Cancel();
        }

        private void InitializeComponent()
        {
            this.labelMessage = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelMessage
            // 
            this.labelMessage.AutoSize = true;
            this.labelMessage.Location = new System.Drawing.Point(12, 12);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = LocalizationStrings.ProcessingDialog_actionTwo;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 36);
            this.progressBar.Maximum = 100;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(296, 20);
            this.progressBar.TabIndex = 1;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(233, 66);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = LocalizationStrings.ShaderReplacer_Button_Cancel;
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // BusyIndicator
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(320, 100);
            this.ControlBox = false;
            this.Controls.Add(this.labelMessage);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "BusyIndicator";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = LocalizationStrings.TabName_ShaderProfiler;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
