/*
 * Drives the Texture tab of the running app against a sample capture. The test reads the first
 * draw and the texture it binds straight from the capture text, selects that draw, and polls the
 * UI until the tab has loaded the texture. It then checks the texture info, the PNG save, the mip
 * views, the hex view and erg selection. Next it writes a changed copy of the capture, opens it,
 * applies Clamp to Mip, and compares Texture Bytes Read across two ergs. The finally blocks clear
 * the selection, revert modifications and reopen the sample for later tests in the shared "App"
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Database;
using Database.Liaisons;
using DBCommon;
using Framealyzer;
using Framealyzer.Internals;
using Framealyzer.MainWindow;
using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.Tabs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Texture tab: the textures the selected ergs bind, loaded through the tab's own loader.
    /// </summary>
    [Collection("App")]
    public class TextureTests
    {
        private readonly App m_app;
        private readonly RenderTargetTests m_rt;

        public TextureTests(App app)
        {
            m_app = app;
            // Shares the same App, so its Select and SaveAsPng helpers act on the window this test
            // drives.
            m_rt = new RenderTargetTests(app);
        }

        [Fact]
        public void TextureOfTheSelectedErgShowsItsSizePixelsAndSmallerMip()
        {
            // The first draw of the sample and the texture it binds.
            var lines = RenderTargetTests.ErgLines("sample.d3d11.gpa_frame");
            int draw = lines.FindIndex(l => l.StartsWith("DRAW "));
            // The draw's tex field is a comma-separated id list, and only its first id becomes the
            // texture under test.
            string texId = RenderTargetTests.Field(lines[draw], "tex").Split(',')[0];
            string texture = File.ReadAllLines(App.Sample("sample.d3d11.gpa_frame")).First(l => l.StartsWith("TEXTURE id=" + texId + " "));
            int w = int.Parse(RenderTargetTests.Field(texture, "w")), h = int.Parse(RenderTargetTests.Field(texture, "h"));

            Texture tab = (Texture)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.Texture);
            ImageViewer viewer = RenderTargetTests.Find<ImageViewer>(tab);
            new TestTabInterface(Main.Instance.InterfaceLayout).SelectTab(MainLayout.Tab.Texture);
            try
            {
                m_rt.Select(draw);
                string[] info = null;
                // Loading is asynchronous, so this polls up to 100 times at 100 ms until the first
                // texture reports the expected size and the viewer holds an image. For example,
                // with w=256 and h=128 it waits for "256x128".
                for (int i = 0; i < 100 && (info == null || info[1] != w + "x" + h || m_app.UI(() => RenderTargetTests.Find<ImageViewer.mainImagePanel>(viewer).GetCurrentImage) == null); i++)
                {
                    Thread.Sleep(100);
                    info = m_app.UI(() => tab.GetTextureInfoByIndex(0));
                }
                Assert.Equal(1, m_app.UI(() => tab.TextureCount()));
                Assert.Equal(new[] { "2D", w + "x" + h, RenderTargetTests.Field(texture, "format") }, info.Take(3));

                // Save as PNG writes the texture's own pixels.
                Bitmap saved = m_rt.SaveAsPng(viewer, "texture.png");
                Assert.Equal(new Size(w, h), saved.Size);
                // Compares the leading six characters of the capture's pixels field with
                // RenderTargetTests.Hex of the saved top-left pixel.
                Assert.Equal(RenderTargetTests.Field(texture, "pixels").Substring(0, 6), RenderTargetTests.Hex(saved.GetPixel(0, 0)));

                // Mip 1 is half the size.
                m_app.UI(() => tab.ChangeViewMipLevelForTexture(0, 1));
                // Integer division, so a 256x128 texture expects 128x64 at mip 1.
                Assert.Equal(new Size(w / 2, h / 2), m_app.UI(() => RenderTargetTests.Find<ImageViewer.mainImagePanel>(viewer).GetCurrentImage.Size));

                // The last mip (1x1: less than one 16-byte row) shows its bytes in the hex view.
                m_app.UI(() => tab.ChangeViewMipLevelForTexture(0, int.Parse(RenderTargetTests.Field(texture, "mips")) - 1));
                byte[] raw = m_app.UI(() => ((SurfaceBitmap)MetricsTests.Get(tab, "m_currentImage")).RawData);
                var hex = (System.Windows.Forms.DataGridView)MetricsTests.Get(MetricsTests.Get(tab, "m_hexViewer"), "dataGridHex");
                string shown = "";
                for (int i = 0; i < 50 && shown == ""; i++)
                {
                    Thread.Sleep(100);
                    // Joins column 1 of every hex row and drops spaces, so the result matches the
                    // raw bytes as undelimited hex. An empty string means the grid has not filled
                    // yet and the loop keeps polling.
                    shown = m_app.UI(() => string.Concat(hex.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Select(r => r.Cells[1].Value)).Replace(" ", ""));
                }
                Assert.Equal(BitConverter.ToString(raw).Replace("-", ""), shown);

                // "Select ERGs that use me" selects every erg that binds it.
                var list = (System.Windows.Forms.ListView)MetricsTests.Get(tab, "listViewTextures");
                m_app.UI(() => list.ContextMenuStrip.Items[0].PerformClick());
                // The active erg set is read only after the manager has processed the selection
                // notifications.
                Main.ErgManager.WaitUntilNotificationsProcessed();
                int[] users = Enumerable.Range(0, lines.Count)
                    .Where(i => (RenderTargetTests.Field(lines[i], "tex") ?? "").Split(',').Contains(texId)).ToArray();
                Assert.Equal(RenderTargetTests.ErgIds(users), Main.ErgManager.GetActive());
            }
            finally
            {
                m_rt.Select();
            }

            // Clamp to Mip on the texture, in an erg that binds it with another mipped texture, and
            // in one that binds it alone: the other texture's bytes read stay.
            string[] file = File.ReadAllLines(App.Sample("sample.d3d11.gpa_frame"));
            // Picks the first other 2D texture in the capture as the second binding.
            string other = file.First(l => l.StartsWith("TEXTURE ") && l != texture && RenderTargetTests.Field(l, "type") == "2D");
            string otherId = RenderTargetTests.Field(other, "id");
            // Finds a later draw whose tex field is exactly this texture, so it binds the texture
            // alone.
            int alone = lines.FindIndex(draw + 1, l => RenderTargetTests.Field(l, "tex") == texId);
            string capture = Path.Combine(App.DataDirectory, "two_textures.gpa_frame");
            // The rewrite gives the other texture the same mip count and makes the first draw bind
            // both textures. The surrounding spaces in each pattern keep the replacement to whole
            // fields.
            File.WriteAllLines(capture, file.Select(l => l == other ? l.Replace(" mips=" + RenderTargetTests.Field(l, "mips") + " ", " mips=" + RenderTargetTests.Field(texture, "mips") + " ")
                : l == lines[draw] ? l.Replace(" tex=" + texId + " ", " tex=" + texId + "," + otherId + " ") : l));
            try
            {
                m_app.Open(capture);
                tab = (Texture)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.Texture);
                new TestTabInterface(Main.Instance.InterfaceLayout).SelectTab(MainLayout.Tab.Texture);
                m_rt.Select(draw, alone);
                // Waits for both bound textures to appear in the list.
                for (int i = 0; i < 100 && m_app.UI(() => tab.TextureCount()) < 2; i++)
                    Thread.Sleep(100);
                var list = (System.Windows.Forms.ListView)MetricsTests.Get(tab, "listViewTextures");
                // The list order is not assumed, so the texture's row is found by its Tag id.
                int index = m_app.UI(() => list.Items.Cast<System.Windows.Forms.ListViewItem>().ToList().FindIndex(item => item.Tag.ToString() == texId));
                ID both = RenderTargetTests.ErgIds(draw)[0], single = RenderTargetTests.ErgIds(alone)[0];
                double bothBefore = TextureBytes(both), singleBefore = TextureBytes(single);
                m_app.UI(() => tab.SelectTextureByIndex(index));
                m_app.UI(() => tab.ChangeClampToMipForTexture(index, 1));
                Assert.True(TextureBytes(single) < singleBefore);
                // An equal difference before and after shows the other texture's share in the
                // shared erg is unchanged by the clamp.
                Assert.Equal(bothBefore - singleBefore, TextureBytes(both) - TextureBytes(single));
            }
            finally
            {
                m_app.UI(() => Main.Cutie.RevertAllModifications());
                m_rt.Select();
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }
        }

        /// <summary>An erg's current Texture Bytes Read, as Main.Cutie reports it.</summary>
        private static double TextureBytes(ID erg)
        {
            // Stays NaN unless the callback runs.
            double value = double.NaN;
            ID metric = Main.Cutie.MetricInfoAll.Single(m => m.Name == "Texture Bytes Read").Id;
            using (var done = new ManualResetEvent(false))
            {
                Main.Cutie.GetErgMetrics(new List<ID> { erg }, new List<ID> { metric },
                    set => { value = set.ValueList[0].Values[0].value; done.Set(); }, VERSION.MODIFIED, false);
                // Fails the test if no result arrives within 10 seconds.
                Assert.True(done.WaitOne(10000));
            }
            return value;
        }
    }
}
