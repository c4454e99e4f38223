// Stand-in for the common front-end library's remote file list: the capture files of the frame
// server's data directory (the server runs on this machine) and the local folder to use.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GT
{
    public class RemoteFileForm : Form
    {
        private readonly ListBox m_files = new ListBox();
        private readonly TextBox m_localDir = new TextBox();

        public RemoteFileForm()
        {
            Text = "Files on the frame server";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 320);
            m_files.SetBounds(12, 12, 416, 220);
            m_files.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            foreach (string file in Directory.GetFiles(new CommonSettings().GetDataDirectory(), "*.gpa_frame"))
            {
                m_files.Items.Add(Path.GetFileName(file));
            }
            if (m_files.Items.Count > 0)
            {
                m_files.SelectedIndex = 0;
            }
            m_files.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };
            Label label = new Label { Text = "Local folder:", Location = new Point(12, 245), AutoSize = true };
            label.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_localDir.SetBounds(100, 242, 328, 20);
            m_localDir.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(272, 285) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(353, 285) };
            ok.Anchor = cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.AddRange(new Control[] { m_files, label, m_localDir, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string LocalFileDirectory
        {
            get { return m_localDir.Text; }
            set { m_localDir.Text = value; }
        }

        // The chosen file's name, or "" when nothing is chosen.
        public string FileName
        {
            get { return m_files.SelectedItem as string ?? ""; }
        }
    }
}
