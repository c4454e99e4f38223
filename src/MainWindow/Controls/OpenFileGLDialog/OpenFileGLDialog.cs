/*
 * Lets the user pick a GL capture file and a replay device, or only a device when constructed in
 * device-only mode. The form is the view for OpenFileDialogPresenter, which is built with a new
 * OpenFileModel and fills the file and device lists through the IOpenFileDialogView methods. User
 * selections go back to the presenter, while the m_updating flag keeps selection changes made by
 * those methods from echoing back. File list updates may come from another thread and are moved
 * onto the UI thread. The form disposes the model with itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Framealyzer.MainWindow.Controls.OpenFileGLDialog
{
    /// <summary>
    /// The dialog that picks a GL capture file from the data directory and the device to replay it
    /// on. In device-only mode (the file came from the command line) only the device is asked for.
    /// The view of OpenFileDialogPresenter; the model lists the files and watches the folder.
    /// </summary>
    public class OpenFileGLDialog : Form, IOpenFileDialogView
    {
        /// <summary>
        /// Hides the file list and Delete button, shrinks the form to the device row and lets OK go
        /// without a file.
        /// </summary>
        private readonly bool m_deviceOnly;
        private OpenFileModel m_model;
        private ListView m_listFiles;
        private ComboBox m_comboDevices;
        private Button m_buttonDelete;
        private Button m_buttonOK;
        private Button m_buttonCancel;
        // Set while the view itself changes a selection, so the change is not sent back.
        private bool m_updating;

        public OpenFileGLDialog(bool deviceOnly, IEnumerable<string> deviceNames)
        {
            m_deviceOnly = deviceOnly;
            InitializeComponent();

            // The presenter fills the lists from its constructor, so the controls come first.
            m_model = new OpenFileModel();
            // Must follow InitializeComponent, since the presenter's constructor calls back into
            // the list controls.
            Presenter = new OpenFileDialogPresenter(this, m_model, deviceNames);
            UpdateOKButton();
        }

        public OpenFileDialogPresenter Presenter { get; private set; }

        private void InitializeComponent()
        {
            // The file list takes the top of the form; in device-only mode it is left out.
            int top = m_deviceOnly ? 0 : 268;
            ClientSize = new Size(484, 83 + top);

            m_listFiles = new ListView();
            m_listFiles.View = View.Details;
            m_listFiles.FullRowSelect = true;
            m_listFiles.HideSelection = false;
            m_listFiles.MultiSelect = false;
            m_listFiles.Location = new Point(12, 12);
            m_listFiles.Size = new Size(460, 220);
            m_listFiles.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_listFiles.Columns.Add("Name", 250);
            m_listFiles.Columns.Add("Date", 120);
            m_listFiles.Columns.Add("Size", 80, HorizontalAlignment.Right);
            m_listFiles.SelectedIndexChanged += listFiles_SelectedIndexChanged;

            m_buttonDelete = new Button();
            m_buttonDelete.Text = "Delete";
            m_buttonDelete.Location = new Point(12, 240);
            m_buttonDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_buttonDelete.Enabled = false;
            m_buttonDelete.Click += buttonDelete_Click;

            Label labelDevice = new Label();
            labelDevice.Text = "Device:";
            labelDevice.AutoSize = true;
            labelDevice.Location = new Point(12, top + 15);
            labelDevice.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            m_comboDevices = new ComboBox();
            m_comboDevices.DropDownStyle = ComboBoxStyle.DropDownList;
            m_comboDevices.Location = new Point(70, top + 12);
            m_comboDevices.Size = new Size(402, 21);
            m_comboDevices.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_comboDevices.SelectedIndexChanged += comboDevices_SelectedIndexChanged;

            m_buttonOK = new Button();
            m_buttonOK.Text = "OK";
            m_buttonOK.DialogResult = DialogResult.OK;
            m_buttonOK.Location = new Point(316, top + 48);
            m_buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            m_buttonCancel = new Button();
            m_buttonCancel.Text = "Cancel";
            m_buttonCancel.DialogResult = DialogResult.Cancel;
            m_buttonCancel.Location = new Point(397, top + 48);
            m_buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            m_listFiles.Visible = !m_deviceOnly;
            m_buttonDelete.Visible = !m_deviceOnly;
            Controls.Add(m_listFiles);
            Controls.Add(m_buttonDelete);
            Controls.Add(labelDevice);
            Controls.Add(m_comboDevices);
            Controls.Add(m_buttonOK);
            Controls.Add(m_buttonCancel);

            AcceptButton = m_buttonOK;
            CancelButton = m_buttonCancel;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            if (m_deviceOnly)
            {
                FormBorderStyle = FormBorderStyle.FixedDialog;
                Text = "Select a Device";
            }
            else
            {
                Text = "Open a GL Capture File";
            }
        }

        #region IOpenFileDialogView

        /// <summary>
        /// Each row is { name, date, size }. May be called from the folder watcher's thread.
        /// </summary>
        public void SetFileList(IEnumerable<string[]> filenames)
        {
            if (InvokeRequired)
            {
                // The rows are copied into a list on the calling thread before being queued, so
                // the UI thread does not enumerate the caller's sequence later.
                BeginInvoke(new Action<IEnumerable<string[]>>(SetFileList), filenames.ToList());
                return;
            }

            // Clearing and refilling can raise selection events; the flag keeps them from reaching
            // the presenter.
            m_updating = true;
            m_listFiles.BeginUpdate();
            m_listFiles.Items.Clear();
            foreach (string[] row in filenames)
            {
                m_listFiles.Items.Add(new ListViewItem(row));
            }
            m_listFiles.EndUpdate();
            m_updating = false;
            UpdateOKButton();
        }

        public void SetDeviceList(IEnumerable<string> devicenames)
        {
            m_updating = true;
            m_comboDevices.Items.Clear();
            if (devicenames != null)
            {
                foreach (string name in devicenames)
                {
                    m_comboDevices.Items.Add(name);
                }
            }
            m_updating = false;
            UpdateOKButton();
        }

        public void SetSelectedDevice(string selectedDevice)
        {
            m_updating = true;
            // A name not in the list gives index -1, which clears the selection and leaves OK
            // disabled.
            m_comboDevices.SelectedIndex = m_comboDevices.Items.IndexOf(selectedDevice);
            m_updating = false;
            UpdateOKButton();
        }

        public void SetSelectedFiles(IEnumerable<string> filenames)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<IEnumerable<string>>(SetSelectedFiles), filenames.ToList());
                return;
            }

            m_updating = true;
            foreach (ListViewItem item in m_listFiles.Items)
            {
                // Matches on the item text, the Name column, so the presenter's file names must
                // equal the first column of the rows.
                item.Selected = filenames.Contains(item.Text);
            }
            m_updating = false;
            UpdateOKButton();
        }

        #endregion

        private void listFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!m_updating)
            {
                // Only user-made selections reach here with the flag clear; the presenter receives
                // the names of the selected rows.
                Presenter.SelectedFiles = m_listFiles.SelectedItems.Cast<ListViewItem>().Select(item => item.Text).ToList();
            }
            UpdateOKButton();
        }

        private void comboDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!m_updating)
            {
                // Null when nothing is selected.
                Presenter.SelectedDevice = m_comboDevices.SelectedItem as string;
            }
            UpdateOKButton();
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Delete the selected capture file?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The model's folder watcher reports the change, which refreshes the list.
                Presenter.DeleteSelectedFiles();
            }
        }

        /// <summary>
        /// OK needs a device, and a file unless only the device is asked for.
        /// </summary>
        private void UpdateOKButton()
        {
            bool haveFile = m_listFiles.SelectedItems.Count > 0;
            m_buttonDelete.Enabled = haveFile;
            // For example, with a device chosen but no file selected, OK stays disabled in the
            // full dialog and enabled in device-only mode; Delete follows the file selection
            // alone.
            m_buttonOK.Enabled = m_comboDevices.SelectedIndex >= 0 && (m_deviceOnly || haveFile);
        }

        protected override void Dispose(bool disposing)
        {
            // The model is released once; clearing the field keeps a second Dispose from touching
            // it again.
            if (disposing && m_model != null)
            {
                m_model.Dispose();
                m_model = null;
            }
            base.Dispose(disposing);
        }
    }
}
