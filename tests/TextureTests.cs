using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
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
            m_rt = new RenderTargetTests(app);
        }

        [Fact]
        public void TextureOfTheSelectedErgShowsItsSizePixelsAndSmallerMip()
        {
            // The first draw of the sample and the texture it binds.
            var lines = RenderTargetTests.ErgLines("sample.d3d11.gpa_frame");
            int draw = lines.FindIndex(l => l.StartsWith("DRAW "));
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
                Assert.Equal(RenderTargetTests.Field(texture, "pixels").Substring(0, 6), RenderTargetTests.Hex(saved.GetPixel(0, 0)));

                // Mip 1 is half the size.
                m_app.UI(() => tab.ChangeViewMipLevelForTexture(0, 1));
                Assert.Equal(new Size(w / 2, h / 2), m_app.UI(() => RenderTargetTests.Find<ImageViewer.mainImagePanel>(viewer).GetCurrentImage.Size));

                // "Select ERGs that use me" selects every erg that binds it.
                var list = (System.Windows.Forms.ListView)MetricsTests.Get(tab, "listViewTextures");
                m_app.UI(() => list.ContextMenuStrip.Items[0].PerformClick());
                Main.ErgManager.WaitUntilNotificationsProcessed();
                int[] users = Enumerable.Range(0, lines.Count)
                    .Where(i => (RenderTargetTests.Field(lines[i], "tex") ?? "").Split(',').Contains(texId)).ToArray();
                Assert.Equal(RenderTargetTests.ErgIds(users), Main.ErgManager.GetActive());
            }
            finally
            {
                m_rt.Select();
            }
        }
    }
}
