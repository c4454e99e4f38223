using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Database.Elements;
using Database.Liaisons;
using DBCommon;
using Framealyzer;
using Framealyzer.MainWindow;
using Framealyzer.MainWindow.Tabs;
using Framealyzer.MainWindow.Tabs.ShaderConstantsControls;
using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Shaders tab (edit, apply, revert through its presenter) and the Shader Constants tab.
    /// </summary>
    [Collection("App")]
    public class ShaderTests
    {
        private readonly App m_app;

        public ShaderTests(App app)
        {
            m_app = app;
        }

        private static IEnumerable<Control> All(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>The shader bound at a stage of an erg now.</summary>
        private static ID Bound(ID erg, ShaderStage stage)
        {
            int i = Main.Cutie.GetErgsWithState().FindIndex(e => e.Id == erg);
            StateBlock block = Main.Cutie.GetStateBlocks()[i];
            return block.MyLiaison.GetShaders()[LiaisonsBase.MisterOfficer.GetShaderStage(stage)];
        }

        [Fact]
        public void AnAppliedEditIsBoundToTheErgsOfTheShaderAndRevertRestoresIt()
        {
            Shaders2 tab = (Shaders2)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.Shaders);
            ShadersPresenter presenter = OpenTests.Field<ShadersPresenter>(tab, "m_presenter");
            List<ID> ergs = StateTests.ErgIds(2, 3);
            ID textured = Bound(ergs[0], ShaderStage.Pixel);
            StateTests.Select(m_app, ergs);

            // Choose the pixel shader, type into the code view, apply.
            m_app.UI(() => presenter.SelectShader(textured));
            m_app.UI(() =>
            {
                RichTextBox box = All(tab).OfType<RichTextBox>().Single();
                box.Text = box.Text.Replace("return ", "float4 c = Albedo.Sample(Linear, uv);\n    return c * ");
                presenter.Apply();
            });
            ID edited = Bound(ergs[0], ShaderStage.Pixel);
            Assert.NotEqual(textured, edited);
            Assert.Equal(edited, Bound(ergs[1], ShaderStage.Pixel));
            string[] hlsl, il;
            new ShaderLoader(edited).GetShaderILAndHLSLText(out hlsl, out il);
            Assert.Contains(hlsl, l => l.Contains("float4 c = Albedo.Sample"));
            Assert.False(Main.Cutie.EverythingIsTheOriginalVersion);

            m_app.UI(() => presenter.RevertShader());
            Assert.Equal(textured, Bound(ergs[0], ShaderStage.Pixel));
            Assert.True(Main.Cutie.EverythingIsTheOriginalVersion);
        }

        [Fact]
        public void ShaderConstantsShowTheRegistersOfTheFile()
        {
            try
            {
                m_app.Open(App.Sample("sample.d3d9.gpa_frame"));
                StateTests.Select(m_app, StateTests.ErgIds(1, 2));
                ShaderConstantsView tab = (ShaderConstantsView)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.ShaderConstants);
                Main.Instance.InterfaceLayout.SelectTab(MainLayout.Tab.ShaderConstants);
                StageView vs = m_app.UI(() => All(tab).OfType<StageView>().First(v => v.Name == "VS"));
                BufferView registers = m_app.UI(() => All(vs).OfType<BufferView>().Single());
                ListView list = m_app.UI(() => All(vs).OfType<ListView>().Single());
                m_app.UI(() => list.Items[0].Selected = false);
                m_app.UI(() => list.Items[0].Selected = true);
                // Register c4 of buffer "Constants" (f:...,1,0.5,0.25,1).
                string[] c4 = null;
                for (int i = 0; i < 50 && c4 == null; i++)
                {
                    Thread.Sleep(100);
                    c4 = m_app.UI(() => registers.NumColumns == 4 && All(registers).OfType<DataGridView>().Single().RowCount == 5
                        ? Enumerable.Range(1, 4).Select(c => registers.GetCellData(c, 4)).ToArray() : null);
                }
                System.Console.WriteLine("DBG rows " + m_app.UI(() => All(registers).OfType<DataGridView>().Single().RowCount) + " cols " + m_app.UI(() => registers.NumColumns) + " sel " + m_app.UI(() => vs is IStageView ? ((IStageView)vs).CurrentConstantID : ""));
                var model = new StageModel(ShaderStage.Vertex);
                foreach (var t in model.ConstantsList) System.Console.WriteLine("DBG erg " + t.Item1 + " " + string.Join(",", t.Item2.Select(b => b.name + ":" + b.id + ":" + b.type)));
                var data = model.GetConstantData(new List<ID> { (ID)21u }, StateTests.ErgIds(1), Database.ConstantBufferType.ConstantF, CancellationToken.None).ToList();
                System.Console.WriteLine("DBG data " + data.Count + " " + data[0].Length);
                try { ((IBufferFormatter)System.Activator.CreateInstance(typeof(StageView).Assembly.GetType("Framealyzer.MainWindow.Tabs.ShaderConstantsControls.DX9BufferFormatter"), registers)).SetData(data, Database.ConstantBufferType.ConstantF, CancellationToken.None); } catch (System.Exception e) { System.Console.WriteLine("DBG " + e); }
                Assert.Equal(new[] { "1", "0.5", "0.25", "1" }, c4);
            }
            finally
            {
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }
        }
    }
}
