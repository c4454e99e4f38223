// Stand-in for the common front-end library's help, about box and update check: help pages are
// local files in a "help" folder next to the program, and there is no update server.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GT
{
    public static class OnlineHelp
    {
        public enum APP
        {
            FrameAnalyzer,
        }

        // The help folder, with a trailing separator; callers append a page name.
        public static string GetURLRoot()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help") + Path.DirectorySeparatorChar;
        }

        public static string GetURL(APP app)
        {
            return GetURLRoot() + "index.htm";
        }

        public static string GetPDFDownloadURL()
        {
            return GetURLRoot() + "help.pdf";
        }
    }

    public class SoftwareUpdate
    {
        public enum GPA_APP
        {
            GPA_FRAME_ANALYZER,
        }

        // No update server: reports "nothing new" from a pool thread, as a network check would.
        public void CheckForUpdates(GPA_APP app, Action<bool> callback)
        {
            ThreadPool.QueueUserWorkItem(state => callback(false));
        }

        public void ShowAvailableUpdates()
        {
            MessageBox.Show("No newer version than " + Application.ProductVersion + " is available.",
                "Software update", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // The about box: the running program's name and version.
    public class About : Form
    {
        public About()
        {
            Text = "About " + Application.ProductName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(360, 120);
            Label label = new Label
            {
                Text = Application.ProductName + Environment.NewLine + "Version " + Application.ProductVersion,
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(336, 60),
            };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(273, 85) };
            Controls.Add(label);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}

// Imported by the render-target viewer; nothing from it is used.
namespace GT.Controls.Docking.Support
{
    internal static class Marker
    {
    }
}
