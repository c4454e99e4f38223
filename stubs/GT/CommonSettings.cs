// Stand-in for the common front-end library's settings: a small "key=value" file in the user's
// application-data folder (server list, warning switches, int settings) and the data directory
// where capture files live (environment variable FA_DATA_DIR, else a folder under the documents).
using System;
using System.Collections.Generic;
using System.IO;

namespace GT
{
    public class ServerSettings
    {
        public List<string> servers = new List<string>();

        // Most recent first, each host once.
        public void AddServer(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                return;
            }
            servers.RemoveAll(s => string.Equals(s, server, StringComparison.OrdinalIgnoreCase));
            servers.Insert(0, server);
        }
    }

    public class WarningSettings
    {
        public bool showGPUWarnings = true;
    }

    public class CommonSettings
    {
        private const string ServerKey = "server";
        private const string GpuWarningsKey = "showGPUWarnings";

        private readonly ServerSettings m_servers = new ServerSettings();
        private readonly WarningSettings m_warnings = new WarningSettings();
        // Keys this class does not own (e.g. int settings), written back unchanged.
        private readonly List<KeyValuePair<string, string>> m_other = new List<KeyValuePair<string, string>>();

        internal static string SettingsFile
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FrameAnalysis");
                return Path.Combine(dir, "settings.txt");
            }
        }

        internal static List<KeyValuePair<string, string>> ReadFile()
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            string file = SettingsFile;
            if (!File.Exists(file))
            {
                return pairs;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    pairs.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            return pairs;
        }

        public void Load()
        {
            m_servers.servers.Clear();
            m_warnings.showGPUWarnings = true;
            m_other.Clear();
            foreach (KeyValuePair<string, string> pair in ReadFile())
            {
                if (pair.Key == ServerKey)
                {
                    m_servers.servers.Add(pair.Value);
                }
                else if (pair.Key == GpuWarningsKey)
                {
                    m_warnings.showGPUWarnings = pair.Value != "0";
                }
                else
                {
                    m_other.Add(pair);
                }
            }
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in m_other)
            {
                lines.Add(pair.Key + "=" + pair.Value);
            }
            lines.Add(GpuWarningsKey + "=" + (m_warnings.showGPUWarnings ? "1" : "0"));
            foreach (string server in m_servers.servers)
            {
                lines.Add(ServerKey + "=" + server);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllLines(SettingsFile, lines);
        }

        public ServerSettings GetServerSettings()
        {
            return m_servers;
        }

        public WarningSettings GetWarningSettings()
        {
            return m_warnings;
        }

        // The folder where capture files live; created if missing.
        public string GetDataDirectory()
        {
            string dir = Environment.GetEnvironmentVariable("FA_DATA_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Utility.GetIGPADocsPath(false), "Captures");
            }
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The program's own folder (where this library lies beside it), with a trailing separator.
        public string GetInstallationDirectory()
        {
            return Path.GetDirectoryName(typeof(CommonSettings).Assembly.Location) + Path.DirectorySeparatorChar;
        }
    }
}
