using System.IO;
using System.Linq;
using System.Windows.Forms;
using Database;
using Framealyzer;
using Framealyzer.MainWindow;
using Framealyzer.MainWindow.Controls.OpenFileGLDialog;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Opening a GL capture through Main's GL path, on the device named by /device.
    /// </summary>
    [Collection("App")]
    public class GLTests
    {
        private readonly App m_app;

        public GLTests(App app)
        {
            m_app = app;
        }

        [Fact]
        public void GLSampleOpensOnTheNamedDeviceAndTheViewsSeeGL()
        {
            string sample = App.Sample("sample.gl.gpa_frame");
            string device;
            using (OpenFileModel model = new OpenFileModel())
            {
                device = model.GetDeviceNames().First();
            }
            try
            {
                Program.LaunchArgs.device = device;
                Main.CurrentError = null;
                m_app.Open(sample);

                Assert.Null(Main.CurrentError);
                Assert.Equal(GRAPHICS_API.OPENGL, Main.Cutie.GraphicsApi);
                Assert.Equal(device, Main.Cutie.ServerAddress);
                Assert.Equal(2, Main.Cutie.GetErgs().Count);
                // The not-a-draw tab is for D3D9 captures only.
                Control notADraw = Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.NotADraw);
                Assert.Null(notADraw.Parent.Parent);
                // File→Open a GL capture lists it (GL captures of the data directory only).
                using (OpenFileModel model = new OpenFileModel())
                {
                    Assert.Equal(new[] { Path.GetFileName(sample) }, model.GetGLFiles().Select(f => f.Name));
                }
            }
            finally
            {
                Program.LaunchArgs.device = null;
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }
        }
    }
}
