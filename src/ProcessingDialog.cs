using System;
using System.Drawing;
using System.Windows.Forms;

namespace Framealyzer
{
    /// <summary>
    /// A small modeless window with a message and a progress bar, shown while a capture file is
    /// processed and while the layout initializes its controls.
    /// </summary>
    public class ProcessingDialog : Form
    {
        private Label m_label;
        private ProgressBar m_bar;
        private string m_baseText = LocalizationStrings.ProcessingDialog_actionOne;

        public ProcessingDialog()
        {
            m_label = new Label();
            m_label.Location = new Point(12, 12);
            m_label.Size = new Size(360, 34);
            m_label.Text = m_baseText;

            m_bar = new ProgressBar();
            m_bar.Location = new Point(12, 52);
            m_bar.Size = new Size(360, 20);

            Controls.Add(m_label);
            Controls.Add(m_bar);
            ClientSize = new Size(384, 86);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = LocalizationStrings.MessageBoxTitle_FrameAnalyzer;
        }

        /// <summary>
        /// The current position of the progress bar.
        /// </summary>
        public int Value
        {
            get { return m_bar.Value; }
        }

        public void SetProgressBarBounds(int min, int max)
        {
            m_bar.Minimum = min;
            m_bar.Maximum = max;
        }

        /// <summary>
        /// The text that each SetProgressBarVal message is appended to.
        /// </summary>
        public void SetBaseText(string text)
        {
            m_baseText = text;
            m_label.Text = text;
        }

        public void SetProgressBarVal(int val)
        {
            SetProgressBarVal(val, null);
        }

        public void SetProgressBarVal(int val, string text)
        {
            // A value past the bounds grows the bar rather than throwing.
            if (val > m_bar.Maximum)
                m_bar.Maximum = val;
            m_bar.Value = Math.Max(val, m_bar.Minimum);
            if (text != null)
                m_label.Text = m_baseText + text;
            Update();
        }
    }
}
