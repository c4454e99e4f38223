// Stand-in for the common front-end library's helpers: numbered message strings, int settings,
// starting the local frame server (here it runs in-process), the documents folder and fresh
// file names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace GT
{
    public static class Utility
    {
        private static readonly Dictionary<int, string> s_strings = new Dictionary<int, string>
        {
            { 10002, "The file could not be deleted: {0}" },
            { 20000, "This program cannot run in a remote desktop session on this version of the operating system." },
            { 20001, "This system does not support the client applications." },
            { 20003, "The capture uses a graphics API that the frame server does not support." },
            { 20004, "The frame server lost its graphics device while replaying the frame." },
            { 20005, "The frame server's graphics device does not provide an interface that the capture needs." },
            { 20006, "The frame server reported a graphics API error.\n\nYes: ignore it and continue.\nNo: restart and load a new file.\nCancel: exit and report the error." },
            { 20007, "The connection to the frame server was lost; it may have run out of memory." },
            { 20008, "The open capture file will be closed. Continue?" },
            { 20009, "The system is running low on memory. Continue loading the frame?\n\nYes: continue.\nNo: exit." },
            { 20010, "Could not connect to the frame server at {0}." },
            { 20011, "The capture file is missing or is not a valid capture file." },
            { 20012, "Restoring the default layout closes the open capture file. Continue?" },
            { 20013, "Some API calls of the captured application failed during replay.\n\nYes: ignore and continue.\nNo: restart and load a new file." },
            { 20016, "This capture needs a 10.x graphics feature level that the target system cannot replay." },
            { 70000, "No network connection is available. The help document is at " },
        };

        public static string GetString(int id)
        {
            string s;
            return s_strings.TryGetValue(id, out s) ? s : "Message " + id;
        }

        public static string FormatString(int id, object[] args)
        {
            return string.Format(GetString(id), args);
        }

        // Environment variable FA_SETTING_<name>, else the settings file, else the default.
        public static int ReadSettingIntW(string name, int defaultValue)
        {
            int value;
            if (int.TryParse(Environment.GetEnvironmentVariable("FA_SETTING_" + name), out value))
            {
                return value;
            }
            foreach (KeyValuePair<string, string> pair in CommonSettings.ReadFile())
            {
                if (pair.Key == name && int.TryParse(pair.Value, out value))
                {
                    return value;
                }
            }
            return defaultValue;
        }

        // The frame server runs inside this process, so it is "running" for any name of this
        // machine and cannot be started anywhere else.
        public static bool RunLocalMonitor(Form owner, string ip)
        {
            if (IsThisMachine(ip))
            {
                return true;
            }
            MessageBox.Show(owner, "The frame server can only be started on this machine, not on " + ip + ".",
                "Frame server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        internal static bool IsThisMachine(string ip)
        {
            return ip == "127.0.0.1" || ip == "::1" || ip == "<This Machine>" ||
                string.Equals(ip, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ip, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        // The client needs nothing beyond the forms library.
        public static bool SupportsClientApps()
        {
            return true;
        }

        // The user's documents folder for this tool; created when asked.
        public static string GetIGPADocsPath(bool create = true)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FrameAnalysis");
            if (create)
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        // dir/prefix_yyyy-MM-dd[_HH-mm-ss][_n].ext: withTime adds the time; a counter keeps it new.
        public static string CreateCaptureFileName(string dir, string prefix, bool withTime, string ext)
        {
            DateTime now = DateTime.Now;
            string stem = prefix + "_" + now.ToString(withTime ? "yyyy-MM-dd_HH-mm-ss" : "yyyy-MM-dd");
            string path = Path.Combine(dir, stem + "." + ext);
            for (int i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(dir, stem + "_" + i + "." + ext);
            }
            return path;
        }
    }
}
