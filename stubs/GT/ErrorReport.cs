// Stand-in for the common front-end library's error reporting: the report settings (what was
// open when the error happened), the error dialog and the report file written by automation.
using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace GT
{
    public class ErrorReportConfig
    {
        public enum ERROR_SOURCE_APP
        {
            FRAME_ANALYZER,
        }

        public static ErrorReportConfig Instance { get; } = new ErrorReportConfig();

        public string CaptureFileName { get; set; }
        public string CmdLineArgs { get; set; }
        public ERROR_SOURCE_APP ErrorSourceApp { get; set; }
        public bool RemoteCaptureFile { get; set; }
    }

    public class ErrorReportDialog
    {
        public enum ERROR_TYPE
        {
            USER_ERROR_RECOVERABLE,
            USER_ERROR_YES_NO,
        }

        private readonly ManagedException m_ex;
        private readonly bool m_exitApp;
        private readonly bool m_yesNo;

        // exitApp: the caller ends the process after the dialog; the text says so.
        public ErrorReportDialog(ManagedException ex, bool exitApp)
        {
            m_ex = ex;
            m_exitApp = exitApp;
        }

        public ErrorReportDialog(ManagedException ex, ERROR_TYPE type)
        {
            m_ex = ex;
            m_yesNo = type == ERROR_TYPE.USER_ERROR_YES_NO;
        }

        // OK for a report, Yes or No for a yes/no error.
        public DialogResult ShowErrorDialog(IWin32Window owner)
        {
            StringBuilder text = new StringBuilder(m_ex.GetMsg());
            text.AppendLine().AppendLine();
            text.AppendFormat("Error: {0} / {1} ({2})", m_ex.GetErrClassType(), m_ex.GetErrCodeType(), m_ex.GetErrCode());
            if (!string.IsNullOrEmpty(m_ex.GetExtraParam()))
            {
                text.AppendLine().Append("Detail: ").Append(m_ex.GetExtraParam());
            }
            string capture = ErrorReportConfig.Instance.CaptureFileName;
            if (!string.IsNullOrEmpty(capture))
            {
                text.AppendLine().Append("Capture file: ").Append(capture);
            }
            if (m_yesNo)
            {
                text.AppendLine().AppendLine().Append("Do you want to continue?");
                return MessageBox.Show(owner, text.ToString(), "Error", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            }
            if (m_exitApp)
            {
                text.AppendLine().AppendLine().Append("The program will now close.");
            }
            return MessageBox.Show(owner, text.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public class ErrorReportSave
    {
        // Writes the error and the report settings to an XML file (overwritten).
        public void SaveErrorFile(ManagedException ex, string fileName)
        {
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter w = XmlWriter.Create(fileName, settings))
            {
                ErrorReportConfig cfg = ErrorReportConfig.Instance;
                w.WriteStartElement("ErrorReport");
                w.WriteElementString("Time", DateTime.Now.ToString("o"));
                w.WriteElementString("Source", cfg.ErrorSourceApp.ToString());
                w.WriteElementString("CaptureFile", cfg.CaptureFileName ?? "");
                w.WriteElementString("RemoteCaptureFile", cfg.RemoteCaptureFile.ToString());
                w.WriteElementString("CommandLine", cfg.CmdLineArgs ?? "");
                for (ManagedException e = ex; e != null; e = e.GetPrevEx())
                {
                    w.WriteStartElement("Error");
                    w.WriteElementString("Class", e.GetErrClassType().ToString());
                    w.WriteElementString("Code", e.GetErrCode().ToString());
                    w.WriteElementString("CodeName", e.GetErrCodeType().ToString());
                    w.WriteElementString("Message", e.GetMsg() ?? "");
                    w.WriteElementString("Detail", e.GetExtraParam() ?? "");
                    w.WriteElementString("StackTrace", e.StackTrace ?? e.InnerException?.StackTrace ?? "");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }
    }
}
