using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Database.Playback.Metrics;
using DBCommon;
using Framealyzer;
using Framealyzer.MainWindow.Controls;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The bar graphs and the metrics behind them, reached as the toolbar and the menu reach them:
    /// bars sized by the chosen metric, bar clicks selecting ergs, the render-target view, and the
    /// metric configuration dialog.
    /// </summary>
    [Collection("App")]
    public class MetricsTests
    {
        private readonly App m_app;

        public MetricsTests(App app)
        {
            m_app = app;
        }

        internal static object Get(object owner, string name)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return f.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        private static ToolStripComboBox Combo(string name)
        {
            return (ToolStripComboBox)Get(Get(Main.Instance.InterfaceLayout, "m_toolBar"), name);
        }

        private static object Controller(int index)
        {
            return ((System.Collections.IList)Get(Main.Instance.InterfaceLayout, "m_danceControllers"))[index];
        }

        /// <summary>A click (first == last) or a drag over bars first..last, as the graph reports it.</summary>
        private void SelectBars(object controller, int first, int last)
        {
            object graph = Get(controller, "m_barGraph");
            m_app.UI(() => graph.GetType().GetMethod("UserSelect", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(graph, new object[] { first, last, false }));
            Main.ErgManager.WaitUntilNotificationsProcessed();
        }

        private void ChooseY(string metric)
        {
            m_app.UI(() => Combo("toolStripComboBoxY").SelectedItem = "Y: " + metric);
        }

        private static List<ID> ErgIds(params int[] indices)
        {
            List<ID> ids = Main.Cutie.GetErgs().Select(e => e.Id).ToList();
            return indices.Select(i => ids[i]).ToList();
        }

        /// <summary>The graph's tooltip for a bar, once the bar shows the newly chosen Y metric.</summary>
        private string TipAfterChoosingY(object ergGraph, string metric, int bar)
        {
            object graph = Get(ergGraph, "m_barGraph");
            Func<float> value = () => m_app.UI(() => ((List<List<gpaBarGraph.GraphDataPoint>>)Get(graph, "m_seriesY"))[0][bar].dataValue);
            float before = value();
            ChooseY(metric);
            for (int i = 0; i < 100 && value() == before; i++)
                Thread.Sleep(100);
            float total = value();
            var tip = (Func<int, float, int, float[], int[], float, string>)Get(graph, "m_barString");
            return m_app.UI(() => tip(bar, total, 0, new[] { total }, new[] { 0 }, 1));
        }

        /// <summary>Primitives of each erg as the capture's DRAW records imply (0 for clears and copies).</summary>
        internal static List<float> PrimitivesFromCapture()
        {
            var result = new List<float>();
            foreach (string line in File.ReadAllLines(App.Sample("sample.d3d11.gpa_frame")))
            {
                if (line.StartsWith("CLEAR ") || line.StartsWith("COPY "))
                    result.Add(0);
                if (!line.StartsWith("DRAW "))
                    continue;
                Func<string, int> field = key =>
                {
                    string w = line.Split(' ').FirstOrDefault(x => x.StartsWith(key + "="));
                    return w == null ? 0 : int.Parse(w.Substring(key.Length + 1));
                };
                int n = field("indices") > 0 ? field("indices") : field("vertices");
                int per = line.Contains("topology=TRIANGLESTRIP") ? n - 2 : n / 3;
                result.Add(per * Math.Max(1, field("instances")));
            }
            return result;
        }

        [Fact]
        public void ErgGraphBarsFollowTheYMetricAndClicksSelectErgs()
        {
            object ergGraph = Controller(0);
            ChooseY("Primitives");
            List<float> heights = null;
            for (int i = 0; i < 100 && (heights == null || heights.Sum() == 0); i++)
            {
                Thread.Sleep(100);
                heights = m_app.UI(() => ((List<List<gpaBarGraph.GraphDataPoint>>)Get(Get(ergGraph, "m_barGraph"), "m_seriesY"))[0].Select(p => p.dataValue).ToList());
            }
            Assert.Equal(PrimitivesFromCapture(), heights);
            // The bar tooltip reads a ratio as a share (erg 5 draws a third of its target) and a counter in its own unit.
            Assert.Contains("Target Coverage: 33.33", TipAfterChoosingY(ergGraph, "Target Coverage", 5));
            Assert.EndsWith(" instructions", TipAfterChoosingY(ergGraph, "VS Instructions", 5).TrimEnd());
            // The first erg, a clear, has the graph's Clear bar type.
            object graph = Get(ergGraph, "m_barGraph");
            int type = m_app.UI(() => ((List<List<gpaBarGraph.GraphDataPoint>>)Get(graph, "m_seriesY"))[0][0].type);
            Assert.Equal("Clear", m_app.UI(() => ((List<gpaBarGraph.BarTypeProperties>)Get(graph, "m_types"))[type].name));

            // A drag over bars 2..3 selects those ergs; a selection made elsewhere shows in the graph.
            SelectBars(ergGraph, 2, 3);
            Assert.Equal(ErgIds(2, 3), Main.ErgManager.GetActive());
            m_app.UI(() => Main.ErgManager.SetActive(ErgIds(5)));
            Main.ErgManager.WaitUntilNotificationsProcessed();
            Assert.Equal(new[] { 5 }, m_app.UI(() => ((HashSet<int>)Get(Get(ergGraph, "m_barGraph"), "m_selected")).ToArray()));
            ChooseY("GPU Duration");
        }

        [Fact]
        public void RenderTargetGraphSelectsTheErgsOfTheTarget()
        {
            ToolStripComboBox view = Combo("toolStripComboBoxView");
            string before = m_app.UI(() => view.SelectedItem.ToString());
            m_app.UI(() => view.SelectedIndex = 1);
            try
            {
                // The second target of the sample (BackBuffer) is drawn by the last three ergs.
                SelectBars(Controller(1), 1, 1);
                int count = Main.Cutie.GetErgs().Count;
                Assert.Equal(ErgIds(count - 3, count - 2, count - 1), Main.ErgManager.GetActive());
            }
            finally
            {
                m_app.UI(() => view.SelectedItem = before);
            }
        }

        [Fact]
        public void MetricConfigurationChangesTheMetricsShown()
        {
            OpenTests.Click(m_app, "menuItemMetricConfiguration");
            Form dialog = null;
            for (int i = 0; i < 100 && dialog == null; i++)
            {
                Thread.Sleep(100);
                dialog = m_app.UI(() => Application.OpenForms.OfType<MetricSettings>().FirstOrDefault(f => f.Visible));
            }
            Assert.NotNull(dialog);
            m_app.UI(() =>
            {
                ListView list = dialog.Controls.OfType<ListView>().Single();
                list.Items.Cast<ListViewItem>().Single(item => item.Text == "Primitives").Checked = false;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "&OK").PerformClick();
            });
            for (int i = 0; i < 50 && m_app.UI(() => dialog.Visible); i++)
                Thread.Sleep(100);

            Assert.DoesNotContain(Main.Cutie.MetricInfoUser, m => m.Name == "Primitives");
            Assert.DoesNotContain("Y: Primitives", m_app.UI(() => Combo("toolStripComboBoxY").Items.Cast<object>().Select(o => o.ToString()).ToList()));

            m_app.UI(() => Main.Cutie.MetricInfoUser = Main.Cutie.MetricInfoAll);
            Assert.Contains("Y: Primitives", m_app.UI(() => Combo("toolStripComboBoxY").Items.Cast<object>().Select(o => o.ToString()).ToList()));

            // Edit→Reset Metric Selections puts the graph back on the GPU duration.
            ChooseY("Primitives");
            OpenTests.Click(m_app, "menuItemResetMetricSelections");
            m_app.UI(() => { });
            Assert.Equal("Y: GPU Duration", m_app.UI(() => Combo("toolStripComboBoxY").SelectedItem.ToString()));
        }
    }
}
