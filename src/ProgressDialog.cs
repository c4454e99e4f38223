/*
 * Modeless progress form that implements Database.IProgress for work running on another thread.
 * Every UI change is marshalled through the parent control's Invoke, so callers block until the UI
 * thread has applied it. Show disables the parent and Hide enables it again, and a cancel flag set
 * by the button or by closing the form is polled through Canceled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Framealyzer
{
    public partial class ProgressDialog : Form, Database.IProgress
    {
        private delegate void DoInvokeDelegate();

        private System.Windows.Forms.Control m_parent;

        private bool m_canceled;

        
        public ProgressDialog(System.Windows.Forms.Control parent)
            : base()
        {
            this.InitializeComponent();

            this.CancelButton = this.cancelButton;

            this.m_parent = parent;            
        }
        
        private void DoInvoke(DoInvokeDelegate d)
        {
            // Invoke is synchronous: a worker calling SetStatusText waits until the label is
            // updated, and a call made on the UI thread runs directly.
            this.m_parent.Invoke(d);
        }

        #region IProgressMonitorMethods

        public void SetRange(int lo, int hi)
        {
            this.DoInvoke(delegate()
            {
                this.bar.Minimum = lo;
                this.bar.Maximum = hi;
            });            
        }

        public void SetMainText(string text)
        {
            this.DoInvoke(delegate()
            {
                this.topLabel.Text = text;
            });            
        }

        public void SetStatusText(string text)
        {
            this.DoInvoke(delegate()
            {
                this.statusLabel.Text = text;
            });
        }

        public bool Canceled()
        {
            return this.m_canceled;
        }
        #endregion       

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Only records the request; the work has to poll Canceled() to stop.
            m_canceled = true;
        }

        #region IProgressMonitorMethods

        /// <summary>
        /// Takes the absolute bar position, not a step: Increment(40) sets Value to 40. It must lie
        /// within the range given to SetRange.
        /// </summary>
        public void Increment(int value)
        {
            this.DoInvoke(delegate()
            {
                bar.Value = value;
            });
        }

        public void Show()
        {
            this.DoInvoke(delegate()
            {
                this.m_parent.Enabled = false;

                // Center the dialog over the main window
                int new_X = m_parent.Location.X + (m_parent.Width / 2 - this.Width / 2);
                int new_Y = m_parent.Location.Y + (m_parent.Height / 2 - this.Height / 2);

                this.Location = new System.Drawing.Point(new_X, new_Y);
                // Manual start position makes the computed Location apply instead of the
                // CenterParent value from the designer.
                this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                base.Show(this.m_parent);
            });
        }

        /// <summary>
        /// Declared with new, so a call through a Form reference reaches Form.Hide and leaves the
        /// parent disabled.
        /// </summary>
        public new void Hide()
        {
            this.DoInvoke(delegate()
            {
                base.Hide();
                this.m_parent.Enabled = true;
            });
        }

        private void ProgressDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Any close attempt is routed through the cancel button, so closing the form also sets
            // the cancel flag.
            this.CancelButton.PerformClick();
        }        

        #endregion
    }
}
