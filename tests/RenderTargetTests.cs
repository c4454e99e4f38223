using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DBCommon;
using Framealyzer;
using Framealyzer.Internals;
using Framealyzer.MainWindow;
using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.Tabs;
using Framealyzer.MainWindow.TopLevel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The render-target strip and viewer, the Pixel History tab and the Not-a-draw tab, driven as
    /// their test interfaces and the erg manager drive them.
    /// </summary>
    [Collection("App")]
    public class RenderTargetTests
    {
        private readonly App m_app;

        public RenderTargetTests(App app)
        {
            m_app = app;
        }

        /// <summary>The erg records of a sample (DRAW, CLEAR, COPY lines) in frame order.</summary>
        internal static List<string> ErgLines(string sample)
        {
            return File.ReadAllLines(App.Sample(sample))
                .Where(l => l.StartsWith("DRAW ") || l.StartsWith("CLEAR ") || l.StartsWith("COPY ")).ToList();
        }

        internal static string Field(string line, string key)
        {
            string word = line.Split(' ').FirstOrDefault(w => w.StartsWith(key + "="));
            return word == null ? null : word.Substring(key.Length + 1);
        }

        internal static List<ID> ErgIds(params int[] indices)
        {
            List<ID> ids = Main.Cutie.GetErgs().Select(e => e.Id).ToList();
            return indices.Select(i => ids[i]).ToList();
        }

        internal void Select(params int[] ergIndices)
        {
            Main.ErgManager.SetActive(ErgIds(ergIndices));
            Main.ErgManager.WaitUntilNotificationsProcessed();
            m_app.UI(() => { });
        }

        /// <summary>The one control of the given type inside a tab (or any control).</summary>
        internal static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child as T ?? Find<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Saves what the viewer shows as its Save menu does once a file name is chosen.</summary>
        internal Bitmap SaveAsPng(ImageViewer viewer, string name)
        {
            ImageViewer.mainImagePanel panel = Find<ImageViewer.mainImagePanel>(viewer);
            string path = Path.Combine(App.DataDirectory, name);
            m_app.UI(() => panel.InvokeTextureSave(new TextureSaveCommandEventArguments(".png", path, panel.GetCurrentImage)));
            using (var file = new Bitmap(path))
                return new Bitmap(file);
        }

        [Fact]
        public void PixelHistoryOfAPixelListsTheErgsWhoseRectHoldsIt()
        {
            MainLayout layout = Main.Instance.InterfaceLayout;
            ISideshowTest sideshow = layout.SideshowTestInterface;
            IMainStageTest stage = layout.MainStageTestInterface;
            var tabs = new TestTabInterface(layout);

            // The strip has one entry per run of ergs on a target: the scene target, then the back buffer.
            Assert.Equal(new[] { 6, 3 }, sideshow.GetRenderTargetState().Select(s => s.RegionRepresented.ErgCount));
            // Ergs selected while no target is shown yet are highlighted once one is: erg 2 alone
            // writes (10, 20), in the palette's magenta.
            sideshow.SelectRenderTarget(1);
            m_app.UI(() => typeof(MainStage).GetField("m_currentRT", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(stage, null));
            Select(2);
            sideshow.SelectRenderTarget(0);
            stage.GetBufferPlaybackRequestHashForBuffer(0);
            stage.SelectBuffer(0);
            Assert.Equal(Color.Magenta.ToArgb(), m_app.UI(() => Find<ImageViewer.mainImagePanel>((Control)stage).GetCurrentImage.GetPixel(10, 20)).ToArgb());
            Select();
            sideshow.SelectRenderTarget(0);
            // The scene target shows colour, depth, stencil and overdraw.
            for (int i = 0; i < 100 && stage.BufferCount != 4; i++)
                Thread.Sleep(100);
            Assert.Equal(4, stage.BufferCount);
            stage.GetBufferPlaybackRequestHashForBuffer(0);

            const int x = 10, y = 10;
            stage.GetPixelHistory(x, y);
            List<int> ergs = tabs.ErgsAffectingPixel;

            // The ergs that write the first erg's colour target with a rectangle (none: all of it) holding the pixel.
            List<string> lines = ErgLines("sample.d3d11.gpa_frame");
            string target = Field(lines[0], "rt");
            var expected = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                string rect = Field(lines[i], "rect");
                int[] r = rect == null ? null : rect.Split(',').Select(int.Parse).ToArray();
                bool writes = Field(lines[i], "rt") == target || Field(lines[i], "dst") == target;
                if (writes && (r == null || (x >= r[0] && y >= r[1] && x < r[0] + r[2] && y < r[1] + r[3])))
                    expected.Add(i);
            }
            Assert.Equal(new[] { 0, 2, 5 }, expected);
            Assert.Equal(expected, ergs);
            // The summary names the pixel, its touches and the ergs asked of (the scene target's run, 0 to 5).
            TextBox summary = (TextBox)MetricsTests.Get(layout.GetTab(MainLayout.Tab.PixelHistory), "textRenderTarget");
            Assert.Equal("Pixel (10, 10): Touched 3 times in the range of ERGs 0 to 5.", m_app.UI(() => summary.Text));
            // Each entry's lines lie inside its own tile, so none is cut off or covered by the next.
            ListView list = (ListView)MetricsTests.Get(layout.GetTab(MainLayout.Tab.PixelHistory), "listViewErgs");
            foreach (Rectangle[] tile in m_app.UI(() => list.Items.Cast<ListViewItem>().Select(item => new[] { item.GetBounds(ItemBoundsPortion.Entire), item.GetBounds(ItemBoundsPortion.Label) }).ToList()))
                Assert.True(tile[1].Top >= tile[0].Top && tile[1].Bottom <= tile[0].Bottom, tile[0] + " holds " + tile[1]);

            // The overdraw buffer counts their draws there, in the red channel that its hover label reads.
            int draws = expected.Count(i => lines[i].StartsWith("DRAW "));
            stage.GetBufferPlaybackRequestHashForBuffer(3);
            stage.SelectBuffer(3);
            Assert.Equal(draws, m_app.UI(() => Find<ImageViewer.mainImagePanel>((Control)stage).GetCurrentImage.GetPixel(x, y).R));
            stage.SelectBuffer(0);

            // Select makes them the selection.
            Assert.True(tabs.AttemptPixelHistorySelectErgs());
            Main.ErgManager.WaitUntilNotificationsProcessed();
            Assert.Equal(ErgIds(expected.ToArray()), Main.ErgManager.GetActive());
            Select();
        }

        [Fact]
        public void NotADrawShowsTheCopysSourceAndDestinationAndSavesThem()
        {
            List<string> lines = ErgLines("sample.d3d9.gpa_frame");
            int copy = lines.FindIndex(l => l.StartsWith("COPY "));
            try
            {
                m_app.Open(App.Sample("sample.d3d9.gpa_frame"));
                var tabs = new TestTabInterface(Main.Instance.InterfaceLayout);
                NotADraw tab = (NotADraw)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.NotADraw);
                ImageViewer viewer = Find<ImageViewer>(tab);
                tabs.SelectTab(MainLayout.Tab.NotADraw);
                Select(copy);

                // The source holds the first draw's colour at a pixel of its rectangle; the
                // destination before the copy holds its clear colour.
                string draw = lines.First(l => l.StartsWith("DRAW "));
                int[] r = Field(draw, "rect").Split(',').Select(int.Parse).ToArray();
                string destination = File.ReadAllLines(App.Sample("sample.d3d9.gpa_frame"))
                    .First(l => l.StartsWith("RENDERTARGET id=" + Field(lines[copy], "dst") + " "));
                for (int i = 0; i < 100 && m_app.UI(() => Find<ImageViewer.mainImagePanel>(viewer).GetCurrentImage) == null; i++)
                {
                    Thread.Sleep(100);
                    m_app.UI(() => tabs.SwitchSurface(NotADraw.CurrentSurface.Source));
                }
                Bitmap source = SaveAsPng(viewer, "source.png");
                Assert.Equal(int.Parse(Field(destination, "w")), source.Width);
                Assert.Equal(Field(draw, "color").Substring(0, 6), Hex(source.GetPixel(r[0], r[1])));

                m_app.UI(() => tabs.SwitchSurface(NotADraw.CurrentSurface.DestBefore));
                Bitmap before = SaveAsPng(viewer, "before.png");
                Assert.Equal(Field(destination, "clear").Substring(0, 6), Hex(before.GetPixel(r[0], r[1])));
            }
            finally
            {
                Select();
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }
        }

        [Fact]
        public void WorkingViewDeliversTheThumbnailsOfEachSelection()
        {
            try
            {
                // As /enableworkingview does: the layout made at the next open holds the Work Items tab.
                Program.LaunchArgs.enable_working_view = true;
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
                WorkingView view = Find<WorkingView>(Main.Instance.InterfaceLayout);
                ListView thumbnails = Find<WorkingView.SquareSelectionListView>(view);

                // One thumbnail per render-target region that the selection reaches (the scene
                // target's, ergs 0 to 5, at its last erg), then the frame buffer's: for erg 2, for
                // erg 3, and for all ergs.
                foreach (int[] selection in new[] { new[] { 2 }, new[] { 3 }, Enumerable.Range(0, 9).ToArray() })
                {
                    ListViewItem[] before = m_app.UI(() => thumbnails.Items.Cast<ListViewItem>().ToArray());
                    Select(selection);
                    // Each thumbnail is replaced when the selection's set is made, and again when its image comes.
                    ListViewItem[] items = before;
                    for (int i = 0; i < 100 && (items.Length == 0 || items.Intersect(before).Any() || items.Any(it => it.SubItems[1].Text == "(loading)")); i++)
                    {
                        Thread.Sleep(100);
                        items = m_app.UI(() => thumbnails.Items.Cast<ListViewItem>().ToArray());
                    }
                    Assert.Equal(2, items.Length);
                    Assert.All(items, it => Assert.NotEqual("(loading)", it.SubItems[1].Text));
                }
            }
            finally
            {
                Program.LaunchArgs.enable_working_view = false;
                Select();
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }
        }

        internal static string Hex(Color c)
        {
            return string.Format("{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }
    }
}
