// Stand-in for the tool suite's open-capture dialog: the frame server's address and the capture
// files of the data directory; Browse brings another file into the data directory.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GT;

namespace gpautils1
{
    public enum Application_Type
    {
        FRAME,
    }

    public class OpenCaptureFile : Form
    {
        private const string Pattern = "*.gpa_frame";
        private readonly string m_dataDir = new CommonSettings().GetDataDirectory();
        private readonly TextBox m_address = new TextBox { Text = "127.0.0.1" };
        private readonly ListBox m_files = new ListBox();

        // Item1: full path of the chosen file (in the data directory), Item2: its name.
        public List<Tuple<string, string>> OpenedFiles { get; } = new List<Tuple<string, string>>();

        public string Address
        {
            get { return m_address.Text.Trim(); }
        }

        public OpenCaptureFile(Application_Type type)
        {
            Text = "Open Frame Capture";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 340);
            Label label = new Label { Text = "Frame server:", Location = new Point(12, 15), AutoSize = true };
            m_address.SetBounds(110, 12, 338, 20);
            m_address.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_files.SetBounds(12, 45, 436, 245);
            m_files.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_files.DoubleClick += (s, e) => Accept();
            Button browse = new Button { Text = "Browse...", Location = new Point(12, 305) };
            Button ok = new Button { Text = "OK", Location = new Point(292, 305) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(373, 305) };
            browse.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ok.Anchor = cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            browse.Click += (s, e) => Browse();
            ok.Click += (s, e) => Accept();
            Controls.AddRange(new Control[] { label, m_address, m_files, browse, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            FillList(null);
        }

        private void FillList(string select)
        {
            m_files.Items.Clear();
            foreach (string file in Directory.GetFiles(m_dataDir, Pattern))
            {
                m_files.Items.Add(Path.GetFileName(file));
            }
            if (select != null)
            {
                m_files.SelectedItem = select;
            }
            else if (m_files.Items.Count > 0)
            {
                m_files.SelectedIndex = 0;
            }
        }

        // The program opens captures from the data directory, so a file elsewhere is copied there.
        private void Browse()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Frame captures (" + Pattern + ")|" + Pattern + "|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string name = Path.GetFileName(dialog.FileName);
                string dest = Path.Combine(m_dataDir, name);
                try
                {
                    if (!string.Equals(Path.GetFullPath(dialog.FileName), dest, StringComparison.Ordinal))
                    {
                        File.Copy(dialog.FileName, dest, true);
                        File.SetAttributes(dest, FileAttributes.Normal);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                FillList(name);
                if (!m_files.Items.Contains(name))
                {
                    m_files.Items.Add(name);
                    m_files.SelectedItem = name;
                }
            }
        }

        private void Accept()
        {
            string name = m_files.SelectedItem as string;
            if (name == null)
            {
                return;
            }
            OpenedFiles.Clear();
            OpenedFiles.Add(Tuple.Create(Path.Combine(m_dataDir, name), name));
            DialogResult = DialogResult.OK;
        }
    }
}
