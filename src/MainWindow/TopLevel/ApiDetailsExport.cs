/*
 * Modal dialog that collects an export scope, file format and target file name, which the caller
 * reads through properties after it closes. Radio-button handlers keep Scope and Format in step
 * with the checked buttons. The export button carries DialogResult.OK, so clicking it closes the
 * dialog. If the save-file prompt is cancelled, m_cancelClose makes FormClosing veto that one
 * close.
 */
using System;
using System.Windows.Forms;

namespace Framealyzer.MainWindow.TopLevel
{
    public partial class ApiDetailsExport: Form
    {
        /// <summary>
        /// Set when the save prompt is cancelled and consumed by the next FormClosing.
        /// </summary>
        private bool m_cancelClose;

        #region Parent Data
        public enum Scopes
        {
            All,
            Filter,
            Selected
        }

        public enum Formats
        {
            CSV,
            XML
        }

        public Scopes Scope
        {
            get;
            private set;
        }

        public Formats Format
        {
            get;
            private set;
        }

        public string FileName
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// Setting Checked here raises the CheckedChanged handlers, so Scope and Format start as
        /// All and CSV. The Selected option can only be chosen when the caller reports that
        /// selected items exist.
        /// </summary>
        public ApiDetailsExport(bool SelectedItemsAvailable)
        {
            InitializeComponent();
            scopeAllRadioButton.Checked = true;
            formatCsvRadioButton.Checked = true;
            scopeSelectedRadioButton.Enabled = SelectedItemsAvailable;
        }

        /// <summary>
        /// Cancels only one close and then clears the flag, so a later Cancel or close goes
        /// through.
        /// </summary>
        private void ApiDetailsExport_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_cancelClose)
            {
                e.Cancel = true;
                m_cancelClose = false;
            }
        }

        #region Scope Tab Methods
        /// <summary>
        /// CheckedChanged also fires on the button losing its check, which is why each handler
        /// tests Checked.
        /// </summary>
        private void scopeAllRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (scopeAllRadioButton.Checked)
                Scope = Scopes.All;
        }

        private void scopeFilterRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (scopeFilteredRadioButton.Checked)
                Scope = Scopes.Filter;
        }

        private void scopeSelectedRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (scopeSelectedRadioButton.Checked)
                Scope = Scopes.Selected;
        }
        #endregion

        #region Export Tab Methods
        private void formatCsvRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (formatCsvRadioButton.Checked)
                Format = Formats.CSV;
        }

        private void formatXmlRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (formatXmlRadioButton.Checked)
                Format = Formats.XML;
        }

        /// <summary>
        /// The default extension and filter follow the currently chosen Format.
        /// </summary>
        private void exportButton_Click(object sender, EventArgs e)
        {
            // insure that the user selected a file name
            using (SaveFileDialog fileDialog = new SaveFileDialog()
            {
                DefaultExt = Format == Formats.CSV ? "csv" : "xml",
                Filter = Format == Formats.CSV ? "Comma Separated Value|*.csv" : "Extensible Markup Language|*.xml"
            })
            {
                if (fileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    FileName = fileDialog.FileName;
                }
                else
                {
                    m_cancelClose = true;
                }
            }
        }
        #endregion
    }
}
