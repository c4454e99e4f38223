/*
 * Checks the State tab of the loaded sample: what its property grids show for one or more selected
 * ergs, how an edit reaches every selected erg and how the toolbar's Revert undoes it, and the
 * tree lists of the D3D9 sub-tabs. Its helpers are shared with other test classes: ErgIds turns
 * positions in the capture's erg list into IDs, Select makes those ergs active and waits until the
 * change has been handled, and RevertEnabled reads the toolbar button. Grid rows are found by
 * climbing from the selected item to the root and then searching every row below it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DBCommon;
using Framealyzer;
using Framealyzer.MainWindow;
using RicherComponents.ControlsV4.RichTreeListNS;
using Xunit;
using StateTab = Framealyzer.MainWindow.Tabs.State;

namespace Tests
{
    /// <summary>
    /// The State tab: the state values of the selected ergs as the capture gives them, edits and
    /// the toolbar's Revert; the D3D9 sub-tabs of a D3D9 capture.
    /// </summary>
    [Collection("App")]
    public class StateTests
    {
        private readonly App m_app;

        public StateTests(App app)
        {
            m_app = app;
        }

        internal static List<ID> ErgIds(params int[] indices)
        {
            // Indices are positions in GetErgs order, e.g. ErgIds(2, 3) gives the IDs of the third
            // and fourth ergs; an index past the end throws.
            List<ID> ids = Main.Cutie.GetErgs().Select(e => e.Id).ToList();
            return indices.Select(i => ids[i]).ToList();
        }

        internal static void Select(App app, List<ID> ergs)
        {
            // After the notifications are processed, the empty UI call returns only once the UI
            // thread reaches it, so work queued there before it has run by the time the caller
            // reads the tabs.
            app.UI(() => Main.ErgManager.SetActive(ergs));
            Main.ErgManager.WaitUntilNotificationsProcessed();
            app.UI(() => { });
        }

        private static StateTab Tab
        {
            get { return (StateTab)Main.Instance.InterfaceLayout.GetTab(MainLayout.Tab.State); }
        }

        private static PropertyGrid Grid(string page)
        {
            // The tab keeps one property grid per page, named "propGrid" followed by the page
            // name.
            return OpenTests.Field<List<PropertyGrid>>(Tab, "m_propertyGrids").Single(g => g.Name == "propGrid" + page);
        }

        /// <summary>The row of a property of the grid.</summary>
        private static GridItem Row(PropertyGrid grid, string name)
        {
            // The climb starts from the selected item, the one way a PropertyGrid exposes its item
            // tree; Single fails if the label is missing or appears twice.
            GridItem root = grid.SelectedGridItem;
            while (root.Parent != null)
                root = root.Parent;
            return Rows(root).Single(i => i.Label == name);
        }

        /// <summary>The text the grid shows for a property (blank where the selected ergs differ).</summary>
        private static string Shown(string page, string name)
        {
            GridItem row = Row(Grid(page), name);
            // HasMergedValue and ValueText are read through reflection; when the selected objects'
            // values differ the row has no merged value and a blank string is returned, as for
            // CullMode with ergs 3 and 5.
            Func<string, object> get = p => row.GetType().GetProperty(p, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(row);
            return (bool)get("HasMergedValue") ? (string)get("ValueText") : "";
        }

        private static IEnumerable<GridItem> Rows(GridItem item)
        {
            return item.GridItems.Cast<GridItem>().SelectMany(i => new[] { i }.Concat(Rows(i)));
        }

        internal static bool RevertEnabled()
        {
            object toolBar = OpenTests.Field<object>(Main.Instance.InterfaceLayout, "m_toolBar");
            return OpenTests.Field<ToolStripButton>(toolBar, "toolStripButtonRevert").Enabled;
        }

        [Fact]
        public void StateShowsTheCaptureValuesAndAnEditIsUndoneByRevert()
        {
            // Ergs 2 and 3 draw with state Opaque, erg 5 with Blended (sample.d3d11.gpa_frame).
            Select(m_app, ErgIds(2, 3));
            Assert.Equal("BACK", m_app.UI(() => Tab.GetPropertyValueDisplay("General", "CullMode")));
            // Ergs 3 and 5 share FillMode but not CullMode, so only CullMode is blank.
            Select(m_app, ErgIds(3, 5));
            Assert.Equal("SOLID", m_app.UI(() => Shown("General", "FillMode")));
            Assert.Equal("", m_app.UI(() => Shown("General", "CullMode")));

            // An edit as the grid makes it: the value is written to every selected erg, then the
            // grid reports the change.
            m_app.UI(() =>
            {
                PropertyGrid grid = Grid("General");
                GridItem row = Row(grid, "DepthFunc");
                // Each selected component gets the new value through its property descriptor; the
                // protected OnPropertyValueChanged is then invoked with LESS as the old value, so
                // the tab's change handling runs.
                foreach (object component in grid.SelectedObjects)
                    TypeDescriptor.GetProperties(component)["DepthFunc"].SetValue(component, "ALWAYS");
                typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(grid, new object[] { new PropertyValueChangedEventArgs(row, "LESS") });
            });
            // Revert lights only after the change notification is handled, so it is polled for up
            // to five seconds.
            for (int i = 0; i < 50 && !m_app.UI(() => RevertEnabled()); i++)
                Thread.Sleep(100);
            Assert.True(m_app.UI(() => RevertEnabled()));
            Assert.False(Main.Cutie.EverythingIsTheOriginalVersion);
            // Erg 5 was among the selected ergs, so selected alone it shows the written value.
            Select(m_app, ErgIds(5));
            Assert.Equal("ALWAYS", m_app.UI(() => Tab.GetPropertyValueDisplay("General", "DepthFunc")));

            // The empty UI call after the click lets queued work finish; DepthFunc then reads
            // LESS_EQUAL, the capture's value for erg 5, not LESS, the old value passed with the
            // edit.
            m_app.UI(() => OpenTests.Field<ToolStripButton>(OpenTests.Field<object>(Main.Instance.InterfaceLayout, "m_toolBar"), "toolStripButtonRevert").PerformClick());
            m_app.UI(() => { });
            Assert.True(Main.Cutie.EverythingIsTheOriginalVersion);
            Assert.Equal("LESS_EQUAL", m_app.UI(() => Tab.GetPropertyValueDisplay("General", "DepthFunc")));
        }

        /// <summary>The rows of a D3D9 sub-tab's tree list: the cells of each node, children after.</summary>
        private static List<string> TreeRows(object view)
        {
            RichTreeList list = OpenTests.Field<RichTreeList>(view, "m_treeList");
            // Each node's cell texts are joined by spaces and trimmed, so a row reads like "0 0 1
            // 0 -0.5".
            return list.AllNodes.Select(n => string.Join(" ", Enumerable.Range(0, n.SubItems.Count).Select(i => n.SubItems[i].Text)).Trim()).ToList();
        }

        [Fact]
        public void D3D9SubTabsShowTheClipPlanesAndMatricesOfTheFile()
        {
            try
            {
                m_app.Open(App.Sample("sample.d3d9.gpa_frame"));
                // Ergs 1 and 2: the same clip plane 0; matrix 1 differs on its diagonal.
                Select(m_app, ErgIds(1, 2));
                List<string> planes = null, matrices = null;
                // Polls for up to five seconds until both lists have rows; matrices is only read
                // after planes is non-null, and both are set in the same pass.
                for (int i = 0; i < 50 && (planes == null || planes.Count == 0 || matrices.Count == 0); i++)
                {
                    Thread.Sleep(100);
                    planes = m_app.UI(() => TreeRows(OpenTests.Field<object>(Tab, "m_stateClipPlanes")));
                    matrices = m_app.UI(() => TreeRows(OpenTests.Field<object>(Tab, "m_stateMatrices")));
                }
                Assert.Equal(new[] { "0 0 1 0 -0.5" }, planes);
                Assert.Contains("#### 0 0 0", matrices);
                Assert.Contains("0 0 5 1", matrices);
            }
            finally
            {
                // The D3D11 sample is reopened even if an assertion fails, because the other tests
                // expect it.
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }
        }
    }
}
