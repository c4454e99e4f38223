/*
 * Checks the erg grid and the API Log, Details and Frame Overview tabs of the running program
 * against the sample capture, which CallsPerErg reads again line by line. Selection goes through
 * Main.ErgManager: Select sets the active ergs on the UI thread, waits for the manager's
 * notifications, then runs an empty Invoke so the tabs have handled the change before they are
 * read. Private controls are reached with MetricsTests.Get and reflection, and every read of a
 * control happens inside m_app.UI. Erg positions such as ErgIds(2, 4) index Main.Cutie.GetErgs(),
 * and the tests take them to match the erg order that CallsPerErg builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DBCommon;
using Framealyzer;
using Framealyzer.MainWindow;
using Framealyzer.MainWindow.Tabs;
using Framealyzer.MainWindow.TopLevel;
using RicherComponents.ControlsV4.RichTreeListNS;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The erg grid and the tabs that follow the selection (API Log, Details, Frame Overview),
    /// checked against what the sample capture says.
    /// </summary>
    [Collection("App")]
    public class ErgGridTests
    {
        private readonly App m_app;

        public ErgGridTests(App app)
        {
            m_app = app;
        }

        /// <summary>
        /// GetErgs is called once, so every index uses the same list; an index past its end throws.
        /// </summary>
        private static List<ID> ErgIds(params int[] indices)
        {
            List<ID> ids = Main.Cutie.GetErgs().Select(e => e.Id).ToList();
            return indices.Select(i => ids[i]).ToList();
        }

        private void Select(List<ID> ergs)
        {
            m_app.UI(() => Main.ErgManager.SetActive(ergs));
            Main.ErgManager.WaitUntilNotificationsProcessed();
            // The empty Invoke returns after the UI thread has handled what the notifications
            // queued before it.
            m_app.UI(() => { });
        }

        /// <summary>The call names of each erg of the capture: the records up to and including its draw, clear or copy.</summary>
        private static List<List<string>> CallsPerErg(out List<string> failed)
        {
            var ergs = new List<List<string>>();
            var current = new List<string>();
            failed = new List<string>();
            foreach (string line in File.ReadAllLines(App.Sample("sample.d3d11.gpa_frame")))
            {
                // The record kind is the first word; lines of any other kind are skipped.
                string kind = line.Split(' ')[0];
                if (!new[] { "CALL", "MARKER", "DRAW", "CLEAR", "COPY" }.Contains(kind))
                    continue;
                string name = line.Split(' ').First(w => w.StartsWith("name=")).Substring(5);
                current.Add(name);
                // A call whose result begins with E_ counts as failed; a name that fails twice is
                // listed twice.
                if (line.Contains(" result=E_"))
                    failed.Add(name);
                // A DRAW, CLEAR or COPY record closes the current erg, while CALL and MARKER
                // records join the next one. For CALL a, CALL b, DRAW c, MARKER d the result is
                // [[a, b, c]]: d follows the last closing record, belongs to no erg and is
                // dropped.
                if (kind != "CALL" && kind != "MARKER")
                {
                    ergs.Add(current);
                    current = new List<string>();
                }
            }
            return ergs;
        }

        private static RTLTreeNode MetricRow(ErgDetails tab, string metric)
        {
            RichTreeList list = (RichTreeList)MetricsTests.Get(tab, "detailsList");
            // Each metric row carries its metric's ID.
            ID id = Main.Cutie.MetricInfoUser.Single(m => m.Name == metric).Id;
            // Single throws when no row, or more than one, carries the ID, so a missing metric row
            // fails the test.
            return list.AllNodes.Single(n => n.Tag is ID && (ID)n.Tag == id);
        }

        private static double MetricValue(ErgDetails tab, string metric)
        {
            // Column 1 holds the value; it is parsed with the current culture and
            // NumberStyles.Any, so group separators and signs are accepted.
            return double.Parse(MetricRow(tab, metric).SubItems[1].Text, NumberStyles.Any, CultureInfo.CurrentCulture);
        }

        [Fact]
        public void CheckingGridRowsSelectsErgsAndSelectAllTakesEveryErg()
        {
            object grid = MetricsTests.Get(Main.Instance.InterfaceLayout, "m_ergGrid");
            MethodInfo find = grid.GetType().GetMethod("FindItem", BindingFlags.NonPublic | BindingFlags.Instance);
            // The enum's type is taken from FindItem's own second parameter, so the test needs no
            // reference to it.
            object ergsOnly = Enum.ToObject(find.GetParameters()[1].ParameterType, 1);
            // Starts from an empty selection, so only the two checked rows can be active.
            Select(new List<ID>());
            m_app.UI(() =>
            {
                ((ErgGrid)grid).SelectTreeViewMode("Draw");
                ((RTLTreeNode)find.Invoke(grid, new[] { ErgIds(4)[0], ergsOnly })).Checked = true;
                ((RTLTreeNode)find.Invoke(grid, new[] { ErgIds(2)[0], ergsOnly })).Checked = true;
            });
            Main.ErgManager.WaitUntilNotificationsProcessed();
            // The rows are checked as 4 then 2, but the active list must come back as [2, 4], in
            // erg order.
            Assert.Equal(ErgIds(2, 4), Main.ErgManager.GetActive());

            // Edit→Select All Ergs checks every erg row.
            OpenTests.Click(m_app, "menuItemSelectAllErgs");
            m_app.UI(() => { });
            Main.ErgManager.WaitUntilNotificationsProcessed();
            List<ID> all = Main.Cutie.GetErgs().Select(e => e.Id).ToList();
            Assert.Equal(all, Main.ErgManager.GetActive());
            m_app.UI(() => { });
            // Each FindItem runs in its own UI call, after the empty Invoke has let the grid catch
            // up with the selection.
            Assert.All(all, id => Assert.True(m_app.UI(() => ((RTLTreeNode)find.Invoke(grid, new object[] { id, ergsOnly })).Checked)));

            // A click on the Old Value header orders the erg rows by that value.
            RichTreeList view = (RichTreeList)MetricsTests.Get(grid, "m_viewErgs");
            List<double> values = m_app.UI(() =>
            {
                int column = view.Columns.Cast<RTLColumn>().ToList().FindIndex(c => c.Text == "Old Value");
                // The private sort method is called directly with the column index, in place of a
                // header click.
                typeof(RichTreeList).GetMethod("SortByColumn", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { column });
                // Only nodes tagged with an Erg are erg rows; any other rows are left out of the
                // comparison.
                return view.Nodes.Cast<RTLTreeNode>().Where(n => n.Tag is Database.Elements.Erg).Select(n => double.Parse(n.SubItems[column].Text)).ToList();
            });
            Assert.Equal(all.Count, values.Count);
            // The values must already be ascending, since ordering them must not change them;
            // equal values may sit in any order.
            Assert.Equal(values.OrderBy(v => v), values);
        }

        [Fact]
        public void ExportToAPlayerCarriesTheCheckedErgsAndTheCapture()
        {
            object grid = MetricsTests.Get(Main.Instance.InterfaceLayout, "m_ergGrid");
            string player = Path.Combine(App.DataDirectory, "player.exe");
            Select(ErgIds(2, 5));
            // The grid's save button, then the save dialog as a user answers it: the player type and a path.
            m_app.Later(() => ((ToolStripButton)MetricsTests.Get(grid, "toolStripButtonSave")).PerformClick());
            Form dialog = m_app.WaitFor("Save As");
            m_app.UI(() =>
            {
                List<Control> controls = Descendants(dialog).ToList();
                // The type combo is the one with two entries whose second names *.exe; index 1
                // picks the player.
                controls.OfType<ComboBox>().Single(c => c.Items.Count == 2 && c.Items[1].ToString().Contains("*.exe")).SelectedIndex = 1;
                // The file name combo is found by the text it shows, sample.d3d11; the full path
                // typed into it chooses the output file.
                controls.OfType<ComboBox>().Single(c => c.Text == "sample.d3d11").Text = player;
                controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            });
            // The export writes a CSV beside the player, builds the player and deletes the CSV.
            for (int i = 0; i < 100 && (!File.Exists(player) || File.Exists(player + ".csv")); i++)
                Thread.Sleep(100);

            // The footer's last field is the frame's size: the capture sits just before the footer.
            byte[] built = File.ReadAllBytes(player);
            byte[] capture = File.ReadAllBytes(Main.Cutie.CaptureFileName);
            Assert.Equal((ulong)capture.Length, BitConverter.ToUInt64(built, built.Length - 8));
            // The capture's bytes end 28 bytes before the end of the file, so the footer fills the
            // last 28 bytes and the size field its last 8.
            Assert.Equal(capture, built.Skip(built.Length - 28 - capture.Length).Take(capture.Length));
            // The player, run as a user runs it, names the checked ergs with their calls from the capture.
            Process run = Process.Start(new ProcessStartInfo("mono", "\"" + player + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadToEnd runs before WaitForExit, so a full output pipe can't stall the player
            // while the test waits for it to exit.
            List<string> lines = run.StandardOutput.ReadToEnd().Split('\n').Where(l => l.StartsWith("Erg ")).ToList();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            List<List<string>> calls = CallsPerErg(out _);
            // From each "Erg " line the check takes its first five characters and the fifth
            // space-separated word up to its "("; for ergs 2 and 5 that word must be the erg's
            // last call, its draw, clear or copy.
            Assert.Equal(new[] { "Erg 2", calls[2].Last(), "Erg 5", calls[5].Last() }, lines.SelectMany(l => new[] { l.Substring(0, 5), l.Split(' ')[4].Split('(')[0] }));
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            // Depth-first: each control is followed by all of its descendants.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        [Fact]
        public void ApiLogListsTheCallsOfTheSelectedErgsWithTheFailedCallMarked()
        {
            List<string> failed;
            List<List<string>> calls = CallsPerErg(out failed);
            ApiLog log = (ApiLog)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.API_Log);
            RichTreeList list = (RichTreeList)MetricsTests.Get(log, "m_treeList");
            List<List<RTLTreeNode>> rows = null;
            // The log fills in after the selection, so the selection is repeated every 100 ms, for
            // up to 100 tries, until exactly two erg rows show.
            for (int i = 0; i < 100 && (rows == null || rows.Count != 2); i++)
            {
                Select(ErgIds(0, 3));
                Thread.Sleep(100);
                // One list per erg row, holding that erg's call rows.
                rows = m_app.UI(() => list.Nodes.Cast<RTLTreeNode>().Select(n => n.Nodes.Cast<RTLTreeNode>().ToList()).ToList());
            }
            // A call row's text is the name followed by "(", so only the part before the first "("
            // is compared.
            Assert.Equal(new[] { calls[0], calls[3] }, rows.Select(r => r.Select(n => n.Text.Split('(')[0]).ToList()));
            // This comparison takes its red rows from erg 0 alone, so every failed call of the
            // sample must lie in erg 0.
            Assert.Equal(failed, rows[0].Where(n => n.ForeColor == Color.Red).Select(n => n.Text.Split('(')[0]));
            // The erg's own row is red and counts its failed calls.
            Assert.EndsWith("(" + failed.Count + " errors)", m_app.UI(() => list.Nodes[0].Text));
        }

        [Fact]
        public void DetailsShowTheSelectionAndFrameOverviewTheFrame()
        {
            ErgDetails details = (ErgDetails)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.Details);
            ErgDetails frame = (ErgDetails)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.FrameOverview);
            List<float> primitives = MetricsTests.PrimitivesFromCapture();
            Select(ErgIds(3, 4));
            double selected = 0;
            // Polls the Details tab until it shows the sum of ergs 3 and 4: with 100 and 50
            // primitives it must read 150.
            for (int i = 0; i < 100 && selected != primitives[3] + primitives[4]; i++)
            {
                Thread.Sleep(100);
                selected = m_app.UI(() => MetricValue(details, "Primitives"));
            }
            Assert.Equal(primitives[3] + primitives[4], selected);
            // Frame Overview does not follow the selection: it shows the sum over every erg.
            Assert.Equal(primitives.Sum(), m_app.UI(() => MetricValue(frame, "Primitives")));

            // A row is named by its metric and units; the status line counts the selected ergs.
            Assert.Equal("Primitives (primitives)", m_app.UI(() => MetricRow(details, "Primitives").Text));
            string status = m_app.UI(() => ((ToolStripStatusLabel)MetricsTests.Get(details, "m_statusLabel")).Text);
            // The status line counts the two selected ergs out of every erg in the capture.
            Assert.StartsWith("The 2 of " + primitives.Count + " ERGs does not modify GPU state", status);
        }
    }
}
