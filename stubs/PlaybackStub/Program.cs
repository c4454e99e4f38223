// Stand-in for the playback player stub (playback_stub.exe) that the erg grid's export copies and
// appends the checked ergs' CSV, the capture and a footer to. The real player replays the frame on a
// GPU; this one reads the footer at the end of its own file, takes out the CSV and the capture, and
// prints each erg the CSV names with its call from the capture, checked against it (no renderer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace PlaybackStub
{
    static class Program
    {
        const uint Magic = 0x12344321;
        const int FooterSize = 28;

        static int Main()
        {
            byte[] self = File.ReadAllBytes(Assembly.GetEntryAssembly().Location);
            // The footer: magic, version, CSV offset and size, frame offset (32-bit each), frame size (64-bit).
            int footer = self.Length - FooterSize;
            if (footer < 0 || BitConverter.ToUInt32(self, footer) != Magic)
            {
                Console.WriteLine("No capture appended: export the ergs from the erg grid to build a player.");
                return 2;
            }
            uint csvOffset = BitConverter.ToUInt32(self, footer + 8);
            uint csvSize = BitConverter.ToUInt32(self, footer + 12);
            uint frameOffset = BitConverter.ToUInt32(self, footer + 16);
            ulong frameSize = BitConverter.ToUInt64(self, footer + 20);
            string[] csv = Encoding.UTF8.GetString(self, (int)csvOffset, (int)csvSize).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] frame = Encoding.UTF8.GetString(self, (int)frameOffset, (int)frameSize).Split('\n');

            // The capture's calls by id: file objects keep their ids, calls are numbered from the
            // next multiple of 1000 above the highest one; DRAW, CLEAR and COPY are ergs.
            uint maxId = 0;
            var calls = new List<Dictionary<string, string>>();
            bool inShader = false;
            foreach (string raw in frame)
            {
                string line = raw.Trim();
                if (inShader || line.Length == 0 || line[0] == '#')
                {
                    inShader &= line != "ENDSHADER";
                    continue;
                }
                Dictionary<string, string> record = Fields(line);
                string keyword = record[""];
                inShader = keyword == "SHADER";
                if (keyword == "CALL" || keyword == "MARKER" || keyword == "DRAW" || keyword == "CLEAR" || keyword == "COPY")
                {
                    calls.Add(record);
                }
                else if (record.ContainsKey("id"))
                {
                    maxId = Math.Max(maxId, uint.Parse(record["id"]));
                }
            }
            uint firstCall = (maxId / 1000 + 1) * 1000;
            var ergs = new Dictionary<uint, KeyValuePair<int, Dictionary<string, string>>>();
            int ergIndex = 0;
            for (int i = 0; i < calls.Count; i++)
            {
                string keyword = calls[i][""];
                if (keyword == "DRAW" || keyword == "CLEAR" || keyword == "COPY")
                {
                    ergs[firstCall + (uint)i] = new KeyValuePair<int, Dictionary<string, string>>(ergIndex++, calls[i]);
                }
            }
            Console.WriteLine("Capture: {0} calls, {1} ergs; the CSV names {2} erg(s):", calls.Count, ergs.Count, csv.Length - 1);

            // Each CSV row: the erg's id, its index, its type, its primitives, then its metric values.
            int mismatches = 0;
            for (int row = 1; row < csv.Length; row++)
            {
                string[] cells = csv[row].Split(',');
                KeyValuePair<int, Dictionary<string, string>> erg;
                bool found = ergs.TryGetValue(uint.Parse(cells[0]), out erg);
                bool matches = found && cells[1] == erg.Key.ToString() && cells[2].StartsWith(erg.Value["name"] + "(");
                if (!matches)
                {
                    mismatches++;
                }
                string call = found ? erg.Value["name"] + "(" + (erg.Value.ContainsKey("params") ? erg.Value["params"] : "") + ")" : "no such erg in the capture";
                Console.WriteLine("Erg {0} (id {1}): {2} {3}", cells[1], cells[0], call, matches ? "ok" : "MISMATCH with " + cells[2]);
            }
            return mismatches == 0 ? 0 : 1;
        }

        // A record's key=value fields (values may be quoted, with \" and \\ escapes); "" holds the keyword.
        static Dictionary<string, string> Fields(string line)
        {
            var fields = new Dictionary<string, string>();
            int i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && line[i] == ' ')
                {
                    i++;
                }
                int start = i;
                while (i < line.Length && line[i] != ' ' && line[i] != '=')
                {
                    i++;
                }
                string key = line.Substring(start, i - start);
                var value = new StringBuilder();
                if (i < line.Length && line[i] == '=')
                {
                    bool quoted = ++i < line.Length && line[i] == '"';
                    i += quoted ? 1 : 0;
                    for (; i < line.Length && (quoted ? line[i] != '"' : line[i] != ' '); i++)
                    {
                        i += quoted && line[i] == '\\' ? 1 : 0;
                        value.Append(line[i]);
                    }
                    i++;
                }
                if (fields.Count == 0)
                {
                    fields[""] = key;
                }
                else if (value.Length > 0 || key.Length > 0)
                {
                    fields[key] = value.ToString();
                }
            }
            return fields;
        }
    }
}
