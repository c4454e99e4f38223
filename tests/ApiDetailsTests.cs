/*
 * Drives the API Details window of the program that the shared App fixture runs, and checks it
 * against the sample capture read straight from disk. Private fields and handlers of the window
 * and of Main are reached through reflection (Field, Call), and each read or click runs on the UI
 * thread through m_app.UI. Open must come first: it makes the window through Main and waits until
 * its list is built. Filter then sets the text, fires the filter timer's handler and waits for the
 * list thread, and Rows copies the resulting rows. Both tests clear the filter at their end,
 * leaving the window unfiltered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DBCommon;
using Framealyzer;
using Framealyzer.MainWindow.TopLevel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// View→API Details: the window lists the calls of the sample capture, filters them, sets the
    /// main selection and exports them; it comes back where it was closed.
    /// </summary>
    [Collection("App")]
    public class ApiDetailsTests
    {
        /// <summary>
        /// The fixture of the "App" collection; xUnit runs the tests of one collection one after
        /// another, so they share one program and one open capture.
        /// </summary>
        private readonly App m_app;

        public ApiDetailsTests(App app)
        {
            m_app = app;
        }

        /// <summary>
        /// A wrong name makes GetField return null and the GetValue call throw, so a renamed field
        /// fails the test at once.
        /// </summary>
        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Used for event handlers, given (sender, EventArgs) as a click or timer would give them;
        /// an exception inside comes back wrapped in TargetInvocationException.
        /// </summary>
        private static void Call(object owner, string name, params object[] args)
        {
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        /// <summary>Opens the window as the View menu does and waits until its list is built.</summary>
        private ApiDetails Open()
        {
            m_app.UI(() => Main.Instance.OnApiDetails());
            ApiDetails window = m_app.UI(() => (ApiDetails)Field(Main.Instance, "m_apiDetailsForm"));
            // Polls the private flag from the test thread for up to 300 × 100 ms = 30 s; the
            // Assert then tells a timeout from success.
            for (int i = 0; i < 300 && !(bool)Field(window, "m_bInitialized"); i++)
                Thread.Sleep(100);
            Assert.True((bool)Field(window, "m_bInitialized"), "the API list was not built");
            WaitForList(window);
            return window;
        }

        /// <summary>Waits until the list's update thread has ended and its result reached the window.</summary>
        private void WaitForList(ApiDetails window)
        {
            // Waits while the private counter is non-zero, for up to 300 × 50 ms = 15 s.
            for (int i = 0; i < 300 && (int)Field(window, "m_updateListQueue") != 0; i++)
                Thread.Sleep(50);
            // An empty Invoke returns only after the UI thread has handled the work queued before
            // it, so a result posted to the window is applied before the rows are read.
            m_app.UI(() => { });
        }

        private List<ItemInfo> Rows(ApiDetails window)
        {
            // ToList copies the rows on the UI thread, so later updates of m_virtualList can't
            // change what the test compares.
            return m_app.UI(() => ((List<ItemInfo>)Field(window, "m_virtualList")).ToList());
        }

        private void Filter(ApiDetails window, string text)
        {
            m_app.UI(() =>
            {
                ((TextBox)Field(window, "m_filterTextBox")).Text = text;
                // Calling the Tick handler directly applies the filter without waiting for the
                // timer to fire.
                Call(window, "FilterTimer_Tick", window, EventArgs.Empty);
            });
            WaitForList(window);
        }

        /// <summary>The calls of the capture file: (name, text of its parameters).</summary>
        private static List<Tuple<string, string>> CaptureCalls()
        {
            var calls = new List<Tuple<string, string>>();
            // Only lines that start with one of these five record kinds are calls and become rows.
            foreach (string line in File.ReadAllLines(App.Sample("sample.d3d11.gpa_frame")))
            {
                if (!Regex.IsMatch(line, "^(CALL|MARKER|DRAW|CLEAR|COPY) "))
                    continue;
                string name = Regex.Match(line, @" name=(\S+)").Groups[1].Value;
                // The quoted value may hold backslash escapes, so an escaped quote doesn't end it;
                // the escapes stay in the text, e.g. params="a=\"x\"" gives a=\"x\".
                string parameters = Regex.Match(line, @" params=""((?:[^""\\]|\\.)*)""").Groups[1].Value;
                calls.Add(Tuple.Create(name, parameters));
            }
            return calls;
        }

        [Fact]
        public void FilterKeepsTheCallsWhoseNameOrParametersHoldTheText()
        {
            ApiDetails window = Open();
            List<Tuple<string, string>> calls = CaptureCalls();
            // Unfiltered, every call of the capture is listed in file order; group header rows are
            // not ApiInfo and drop out here.
            Assert.Equal(calls.Select(c => c.Item1), Rows(window).OfType<ApiInfo>().Select(a => a.Name));

            // "iaset" is in function names only, "clear_depth" in a parameter value only.
            Filter(window, "iaset Clear_Depth");
            List<ItemInfo> rows = Rows(window);
            // Case is ignored by comparing upper-cased text, and a call is kept when either word
            // matches, so the two words widen the result rather than narrow it.
            var expected = calls.Where(c => c.Item1.ToUpper().Contains("IASET") || c.Item2.ToUpper().Contains("CLEAR_DEPTH")).ToList();
            // The count of 7 ties the test to the sample capture.
            Assert.Equal(7, expected.Count);
            Assert.Equal(expected.Select(c => c.Item1), rows.OfType<ApiInfo>().Select(a => a.Name));
            // Upper-cased, this name reads CLEARDEPTHSTENCILVIEW, which lacks the underscore, so
            // the row can only be there through its parameters.
            Assert.Contains(rows.OfType<ApiInfo>(), a => a.Name == "ClearDepthStencilView");
            // Each group header left is followed by its calls.
            Assert.All(rows.Select((r, i) => Tuple.Create(r, i)).Where(t => t.Item1 is GroupInfo),
                t => Assert.True(t.Item2 + 1 < rows.Count && rows[t.Item2 + 1] is ApiInfo));

            // The rows of the filtered erg that draws with the strip become the main selection.
            ApiInfo strip = rows.OfType<ApiInfo>().First(a => a.Params.Get("Topology") == "D3D11_PRIMITIVE_TOPOLOGY_TRIANGLESTRIP");
            m_app.UI(() =>
            {
                ListView list = (ListView)Field(window, "m_apiListView");
                int index = ((List<ItemInfo>)Field(window, "m_virtualList")).IndexOf(strip);
                // Adding to SelectedIndices selects the row in the virtual list view; the Assert
                // checks that the item reports itself selected.
                list.SelectedIndices.Add(index);
                Assert.True(list.Items[index].Selected);
                // The lines that follow check this handler's result: the erg of the selected row
                // becomes the one active erg.
                Call(window, "mainWndSelMenuItem_Click", window, EventArgs.Empty);
            });
            // Waits for the erg manager's pending notifications before GetActive is read.
            Main.ErgManager.WaitUntilNotificationsProcessed();
            Assert.Equal(new List<ID> { strip.ErgId }, m_app.UI(() => Main.ErgManager.GetActive()));
            Assert.Equal("Draw", Main.Cutie.GetErgs().Single(e => e.Id == strip.ErgId).MyLiaison.GetCall(false));

            Filter(window, "");

            // Closed where the user moved it, the window comes back there when the next start makes it anew.
            Point moved = new Point(40, 30);
            m_app.UI(() => window.Location = moved);
            m_app.UI(() => window.Close());
            // Clearing Main's field makes the next Open build a new form instead of returning the
            // closed one, so the location can only come from what was kept when it closed.
            m_app.UI(() => typeof(Main).GetField("m_apiDetailsForm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Main.Instance, null));
            ApiDetails again = Open();
            Assert.Equal(moved, m_app.UI(() => again.Location));
        }

        [Fact]
        public void ExportWritesTheFilteredCallsWithTheirParameters()
        {
            ApiDetails window = Open();
            Filter(window, "PSSetShaderResources");
            List<ApiInfo> filtered = Rows(window).OfType<ApiInfo>().ToList();
            // The sample has four PSSetShaderResources calls.
            Assert.Equal(4, filtered.Count);

            string csv = Path.Combine(App.DataDirectory, "api.csv");
            string xml = Path.Combine(App.DataDirectory, "api.xml");
            Export(window, ApiDetailsExport.Scopes.Filter, ApiDetailsExport.Formats.CSV, csv);
            Export(window, ApiDetailsExport.Scopes.Filter, ApiDetailsExport.Formats.XML, xml);

            string[] lines = File.ReadAllLines(csv);
            Assert.Equal("erg,id,name,params", lines[0]);
            // Each row is erg index, call id, name, then the parameter values in Params.AllKeys
            // order, joined with plain commas.
            Assert.Equal(filtered.Select(a => a.ErgIndex + "," + a.Id + ",PSSetShaderResources," + string.Join(",", a.Params.AllKeys.Select(k => a.Params[k]))),
                lines.Skip(1));
            // The last field is the last parameter's value, which differs between the four calls.
            Assert.Equal(new[] { "10", "11", "12", "10" }, lines.Skip(1).Select(l => l.Split(',').Last()));

            XElement[] apis = XDocument.Load(xml).Descendants("api").ToArray();
            Assert.Equal(filtered.Select(a => a.Id.ToString()), apis.Select(a => (string)a.Attribute("id")));
            // Each api element sits inside an element whose id is its erg index, so the XML groups
            // the calls by erg.
            Assert.Equal(filtered.Select(a => a.ErgIndex.ToString()), apis.Select(a => (string)a.Parent.Attribute("id")));
            Assert.All(apis, a => Assert.Equal(new[] { "StartSlot", "NumViews", "ppShaderResourceViews" },
                a.Element("params").Elements("param").Select(p => (string)p.Element("name"))));

            Filter(window, "");
        }

        /// <summary>Export… as a user would answer the export dialog (scope, format, file).</summary>
        private void Export(ApiDetails window, ApiDetailsExport.Scopes scope, ApiDetailsExport.Formats format, string file)
        {
            // BeginInvoke rather than Invoke, because the handler waits on the export dialog that
            // this thread must answer; an Invoke would block it.
            window.BeginInvoke(new Action(() => Call(window, "exportButton_Click", window, EventArgs.Empty)));
            Form dialog = m_app.WaitFor("Export API Details");
            m_app.UI(() =>
            {
                // Setting Scope, Format and FileName sets the choices a user would make; a
                // DialogResult of OK then closes the modal dialog and lets the handler go on.
                typeof(ApiDetailsExport).GetProperty("Scope").SetValue(dialog, scope);
                typeof(ApiDetailsExport).GetProperty("Format").SetValue(dialog, format);
                typeof(ApiDetailsExport).GetProperty("FileName").SetValue(dialog, file);
                dialog.DialogResult = DialogResult.OK;
            });
            // The files are read only after the dialog is disposed, or after up to 100 × 50 ms = 5
            // s have passed.
            for (int i = 0; i < 100 && m_app.UI(() => !dialog.IsDisposed); i++)
                Thread.Sleep(50);
        }
    }
}
