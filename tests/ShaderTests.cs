/*
 * Drives the Shaders and Shader Constants tabs on the UI thread through m_app.UI and reads their
 * private fields to check what the loaded sample's ergs bind and what the tabs show. Bound reads
 * an erg's shader from the capture's state blocks, not from the tab, so binding checks see what
 * the capture now holds. Each test first selects ergs through StateTests.Select, then acts through
 * the presenter or the controls, and polls in 100 ms steps for results that arrive later, such as
 * metrics, dialogs and repaints. At the end each test undoes its edits or reopens the D3D11
 * sample, so later tests in the shared App collection start from the capture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Database.Elements;
using Database.Liaisons;
using DBCommon;
using Framealyzer;
using Framealyzer.Internals;
using Framealyzer.MainWindow;
using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.Tabs;
using Framealyzer.MainWindow.Tabs.ShaderConstantsControls;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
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

        /// <summary>
        /// Walks the control tree depth first, each control before its children, so OfType finds
        /// controls nested at any depth; the starting control itself is not included.
        /// </summary>
        private static IEnumerable<Control> All(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>The shader bound at a stage of an erg now.</summary>
        private static ID Bound(ID erg, ShaderStage stage)
        {
            // GetErgsWithState and GetStateBlocks are read as parallel lists: the erg's index in
            // the first picks its block in the second, and an erg missing from the first gives -1.
            int i = Main.Cutie.GetErgsWithState().FindIndex(e => e.Id == erg);
            StateBlock block = Main.Cutie.GetStateBlocks()[i];
            // The stage is turned into the key used by the liaison's shader table before the
            // lookup.
            return block.MyLiaison.GetShaders()[LiaisonsBase.MisterOfficer.GetShaderStage(stage)];
        }

        /// <summary>The GPU time the Shaders tab shows for a shader (waits for its metrics).</summary>
        private double ShownTime(ShadersPresenter presenter, ID shader, double not)
        {
            // Starts at the value that counts as not yet shown and polls up to 50 times, 100 ms
            // apart, so it ends once the time differs from not or after about five seconds, and
            // then returns not itself.
            double time = not;
            for (int i = 0; i < 50 && time == not; i++)
            {
                Thread.Sleep(100);
                // The tree is fetched inside the loop rather than once, so a tree replaced between
                // passes is seen; FirstOrDefault gives 0 when no stage lists the shader, so with
                // not set to 0 an unlisted shader keeps the loop waiting.
                var tree = OpenTests.Field<IEnumerable<Stage>>(presenter, "m_currentTree");
                time = m_app.UI(() => tree.SelectMany(stage => stage).Where(s => s.ModifiedShaderID == shader).Select(s => s.GPUTime).FirstOrDefault());
            }
            return time;
        }

        [Fact]
        public void AnAppliedEditIsBoundToTheErgsOfTheShaderAndRevertRestoresIt()
        {
            Shaders2 tab = (Shaders2)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.Shaders);
            ShadersPresenter presenter = OpenTests.Field<ShadersPresenter>(tab, "m_presenter");
            List<ID> ergs = StateTests.ErgIds(2, 3);
            ID textured = Bound(ergs[0], ShaderStage.Pixel);
            StateTests.Select(m_app, ergs);
            // Passing 0 as not waits for a nonzero time; before is the capture shader's time with
            // both ergs selected, compared against twice below.
            double before = ShownTime(presenter, textured, 0);

            // Choose the pixel shader, type into the code view, apply.
            m_app.UI(() => presenter.SelectShader(textured));
            m_app.UI(() =>
            {
                RichTextBox box = All(tab).OfType<RichTextBox>().Single();
                // Replace changes every "return " in the text, adding a texture sample and scaling
                // the returned value by it, so the compiled shader differs from the capture's and
                // its new line can be found in the edited shader's HLSL.
                box.Text = box.Text.Replace("return ", "float4 c = Albedo.Sample(Linear, uv);\n    return c * ");
                presenter.Apply();
            });
            // The edit's notification comes after the apply: the toolbar's Revert lights and the
            // tab's own Revert stays on.
            for (int i = 0; i < 50 && !m_app.UI(() => StateTests.RevertEnabled()); i++)
                Thread.Sleep(100);
            // The extra pause lets the edit's notification finish after the toolbar's Revert
            // lights, before the tab's own Revert button is read.
            Thread.Sleep(300);
            Assert.True(m_app.UI(() => OpenTests.Field<Button>(tab, "revertButton").Enabled));
            // An applied edit binds a new shader ID; erg 3 must get the same new ID as erg 2.
            ID edited = Bound(ergs[0], ShaderStage.Pixel);
            Assert.NotEqual(textured, edited);
            Assert.Equal(edited, Bound(ergs[1], ShaderStage.Pixel));
            string[] hlsl, il;
            // Reading the edited shader's stored text back checks that the typed code is what was
            // compiled and bound.
            new ShaderLoader(edited).GetShaderILAndHLSLText(out hlsl, out il);
            Assert.Contains(hlsl, l => l.Contains("float4 c = Albedo.Sample"));
            Assert.False(Main.Cutie.EverythingIsTheOriginalVersion);
            // The tab times the selection anew when it changes.
            StateTests.Select(m_app, StateTests.ErgIds(2));
            StateTests.Select(m_app, ergs);
            Assert.NotEqual(before, ShownTime(presenter, edited, before));

            m_app.UI(() => presenter.SelectShader(edited));
            // Reverting the edited shader must bind the capture's shader ID again, not a new copy
            // of it.
            m_app.UI(() => presenter.RevertShader());
            Assert.Equal(textured, Bound(ergs[0], ShaderStage.Pixel));
            // The capture's shader bound again: nothing differs from the capture, the toolbar's Revert goes out.
            Assert.True(Main.Cutie.EverythingIsTheOriginalVersion);
            for (int i = 0; i < 50 && m_app.UI(() => StateTests.RevertEnabled()); i++)
                Thread.Sleep(100);
            Assert.False(m_app.UI(() => StateTests.RevertEnabled()));
            // With the capture's shader bound again, the shown time must equal the first
            // measurement.
            Assert.Equal(before, ShownTime(presenter, textured, 0));
            // Reverts anything still modified so the next test starts from the capture.
            m_app.UI(() => Main.Cutie.RevertAllModifications());
        }

        [Fact]
        public void ABadEditShowsTheCompilerErrorAndProfilingTimesTheLines()
        {
            Shaders2 tab = (Shaders2)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.Shaders);
            ShadersPresenter presenter = OpenTests.Field<ShadersPresenter>(tab, "m_presenter");
            List<ID> ergs = StateTests.ErgIds(2, 3);
            ID textured = Bound(ergs[0], ShaderStage.Pixel);
            StateTests.Select(m_app, ergs);

            // An unclosed bracket: the Errors dialog shows the compiler's message; nothing is bound.
            m_app.UI(() => presenter.SelectShader(textured));
            // The appended brace leaves a block unclosed, which is what makes the compiler fail.
            m_app.UI(() => All(tab).OfType<RichTextBox>().Single().Text += "{");
            // Apply is posted with BeginInvoke instead of run through m_app.UI, since the error
            // dialog it opens blocks until it is closed; WaitFor then finds that dialog by its
            // title.
            Program.MainForm.BeginInvoke(new System.Action(presenter.Apply));
            Form errors = m_app.WaitFor("Framealyzer Error");
            Assert.Contains("error X3000", m_app.UI(() => All(errors).OfType<TextBox>().Single().Text));
            // Setting DialogResult closes the dialog and lets the posted Apply finish.
            m_app.UI(() => errors.DialogResult = DialogResult.OK);
            Assert.Equal(textured, Bound(ergs[0], ShaderStage.Pixel));
            // Drops the broken text from the code view so the profiling below works on the
            // capture's code.
            m_app.UI(() => presenter.UndoEdits());

            // Profiling: per-line times in the code view, and the total.
            m_app.UI(() => Main.Instance.InterfaceLayout.SelectTab(MainLayout.Tab.Shaders));
            m_app.UI(() => presenter.SelectShader(textured));
            // The sample's IL has no #line debug information: the tab warns and times the IL.
            Program.MainForm.BeginInvoke(new System.Func<bool>(presenter.Profile));
            m_app.Answer("Warning", DialogResult.OK);
            Label total = OpenTests.Field<Label>(tab, "totalTimelabel");
            // Profiling can take long, so the total label is polled for up to 30 seconds.
            for (int i = 0; i < 300 && !m_app.UI(() => total.Text).StartsWith("Total shader time"); i++)
                Thread.Sleep(100);
            Assert.StartsWith("Total shader time", m_app.UI(() => total.Text));
            // The left code pane's model holds the IL lines together with the timings the profiler
            // wrote into them.
            ShaderCodeBody shown = OpenTests.Field<ShaderCodeBody>(OpenTests.Field<object>(tab, "m_codeLeft"), "m_ShaderCode");
            Assert.Contains(shown.ILLines, l => l.Timing > 0);
            // The code view's margin shows each timed line's cost beside it.
            var margin = new Dictionary<int, string>();
            var editor = m_app.UI(() => All(tab).OfType<ActiproSoftware.SyntaxEditor.SyntaxEditor>().Single());
            // The handler records the text painted in the user margin for each document line; the
            // margin panel is refreshed on each pass to force a paint, for up to five seconds
            // until any text appears.
            m_app.UI(() => editor.UserMarginPaint += (s, e) => margin[e.DocumentLineIndex] = e.Text);
            for (int i = 0; i < 50 && margin.Count == 0; i++)
            {
                Thread.Sleep(100);
                m_app.UI(() => editor.Controls.OfType<Panel>().Single().Refresh());
            }
            var timed = shown.ILLines.Select((l, i) => new { l.Timing, i }).Where(l => l.Timing > 0).ToList();
            // Each timed IL line's margin text must be its timing right-aligned in seven
            // characters with two decimals, e.g. 0.5 shows as "   0.50"; a timed line without
            // margin text gives null and fails the match.
            Assert.Equal(timed.Select(l => string.Format("{0,7:0.00}", l.Timing)), timed.Select(l => margin.ContainsKey(l.i) ? margin[l.i] : null));
            // Restores the HLSL source format so later tests read HLSL in the code view.
            m_app.UI(() => tab.SourceFormat = ShaderCodeFormat.ShaderCodeFormat_HLSL);
        }

        [Fact]
        public void ReplaceFileLoadsTheFileChosenInItsDialog()
        {
            Shaders2 tab = (Shaders2)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.Shaders);
            ShadersPresenter presenter = OpenTests.Field<ShadersPresenter>(tab, "m_presenter");
            List<ID> ergs = StateTests.ErgIds(2);
            StateTests.Select(m_app, ergs);
            // Brings the Shaders tab to the front so its file button can be clicked.
            m_app.UI(() => new TestTabInterface(Main.Instance.InterfaceLayout).SelectTab(MainLayout.Tab.Shaders));
            m_app.UI(() => presenter.SelectShader(Bound(ergs[0], ShaderStage.Pixel)));
            string file = Path.Combine(App.DataDirectory, "replacement.hlsl");
            // The file carries a marker comment that the code view is polled for once the file is
            // loaded.
            File.WriteAllText(file, "float4 main() : SV_Target { return 1; } // from the file\n");

            // The dialog lists the HLSL files and all files; the chosen file fills the code view.
            m_app.Later(() => OpenTests.Field<Button>(tab, "fileButton").PerformClick());
            Form dialog = m_app.WaitFor("Open");
            m_app.UI(() =>
            {
                // The full path goes into the dialog's editable combo box; the "&" is stripped
                // because a mnemonic may mark the button's text.
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
            });
            for (int i = 0; i < 50 && !m_app.UI(() => All(tab).OfType<RichTextBox>().Single().Text).Contains("from the file"); i++)
                Thread.Sleep(100);
            Assert.Contains("from the file", m_app.UI(() => All(tab).OfType<RichTextBox>().Single().Text));
            // Restores the shader's text so the loaded file does not carry into later tests.
            m_app.UI(() => presenter.UndoEdits());
        }

        [Fact]
        public void ShaderConstantsShowTheRegistersAndBuffersOfTheFiles()
        {
            try
            {
                // The D3D9 sample is opened only for the register check; finally reopens the D3D11
                // sample even if an assertion fails, since the rest of this test and the other
                // tests expect it.
                m_app.Open(App.Sample("sample.d3d9.gpa_frame"));
                StateTests.Select(m_app, StateTests.ErgIds(1, 2));
                ShaderConstantsView tab = (ShaderConstantsView)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.ShaderConstants);
                Main.Instance.InterfaceLayout.SelectTab(MainLayout.Tab.ShaderConstants);
                StageView vs = m_app.UI(() => All(tab).OfType<StageView>().Single(v => v.Name == "VS"));
                BufferView registers = m_app.UI(() => All(vs).OfType<BufferView>().Single());
                ListView list = m_app.UI(() => All(vs).OfType<ListView>().Single());
                // Deselecting and then selecting the first item raises a selection change even if
                // it was already selected, so the register view loads.
                m_app.UI(() => list.Items[0].Selected = false);
                m_app.UI(() => list.Items[0].Selected = true);
                // Register c4 of buffer "Constants" (f:...,1,0.5,0.25,1).
                string[] c4 = null;
                for (int i = 0; i < 50 && c4 == null; i++)
                {
                    Thread.Sleep(100);
                    // Values are read only once the grid has four value columns and five rows, so
                    // a half-filled view is not taken; columns 1 to 4 of row 4 give register c4.
                    c4 = m_app.UI(() => registers.NumColumns == 4 && All(registers).OfType<DataGridView>().Single().RowCount == 5
                        ? Enumerable.Range(1, 4).Select(c => registers.GetCellData(c, 4)).ToArray() : null);
                }
                Assert.Equal(new[] { "1", "0.5", "0.25", "1" }, c4);
            }
            finally
            {
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }

            // D3D11: the hex view, in its place in the tab, shows the bytes of the buffer chosen (PerFrameCB).
            StateTests.Select(m_app, StateTests.ErgIds(2, 3));
            Main.Instance.InterfaceLayout.SelectTab(MainLayout.Tab.ShaderConstants);
            ShaderConstantsView tab11 = (ShaderConstantsView)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.ShaderConstants);
            StageView vs11 = m_app.UI(() => All(tab11).OfType<StageView>().Single(v => v.Name == "VS"));
            HexViewer hex = m_app.UI(() => All(vs11).OfType<HexViewer>().Single());
            ListView buffers = m_app.UI(() => All(vs11).OfType<ListView>().Single());
            // The buffer list fills in later, so it is polled until it has any items before
            // PerFrameCB is chosen.
            for (int i = 0; i < 50 && m_app.UI(() => buffers.Items.Count) == 0; i++)
                Thread.Sleep(100);
            m_app.UI(() => buffers.Items.Cast<ListViewItem>().Single(item => item.Text == "PerFrameCB").Selected = true);
            // The expected bytes come from the sample's PerFrameCB line: each value of its data=f:
            // list is parsed as an invariant-culture float, split into bytes by BitConverter and
            // written as two hex digits with no separators, e.g. 0.5 becomes 0000003F on a
            // little-endian machine.
            string line = File.ReadLines(App.Sample("sample.d3d11.gpa_frame")).Single(l => l.StartsWith("BUFFER ") && l.Contains(" name=PerFrameCB "));
            string bytes = string.Concat(Regex.Match(line, @" data=f:(\S+)").Groups[1].Value.Split(',')
                .SelectMany(f => BitConverter.GetBytes(float.Parse(f, CultureInfo.InvariantCulture))).Select(b => b.ToString("X2")));
            DataGridView grid = m_app.UI(() => All(hex).OfType<DataGridView>().Single());
            string shown = null;
            for (int i = 0; i < 50 && shown != bytes; i++)
            {
                Thread.Sleep(100);
                // Column 1 of each hex row holds that row's bytes as spaced hex; joining the rows
                // and dropping the spaces makes them comparable with the expected string.
                shown = m_app.UI(() => string.Concat(grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value)).Replace(" ", ""));
            }
            Assert.Equal(bytes, shown);
            // As 16-bit floats the first row's 1.0f (bytes 00 00 80 3F) reads as the halves 0x0000 and 0x3F80, which is 1.875.
            m_app.UI(() => All(hex).OfType<ComboBox>().Single().SelectedItem = "16-bit float");
            object[] halves = null;
            for (int i = 0; i < 50 && (halves == null || halves[0] == null); i++)
            {
                Thread.Sleep(100);
                // Cells from index 2 on hold the row's values in the chosen format; the first
                // eight are taken once row 0 exists and its first value is filled.
                halves = m_app.UI(() => grid.Rows.Count == 0 ? null : grid.Rows[0].Cells.Cast<DataGridViewCell>().Skip(2).Take(8).Select(c => c.Value).ToArray());
            }
            Assert.Equal(new object[] { 0f, 1.875f, 0f, 0f, 0f, 0f, 0f, 0f }, halves);
            // The hex view must be visible, and its screen position must equal where its parent
            // places its Location.
            Assert.True(m_app.UI(() => hex.Visible && hex.PointToScreen(Point.Empty) == hex.Parent.PointToScreen(hex.Location)));
        }
    }
}
