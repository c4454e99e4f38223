/*
 * Builds and maintains a three-level tree grid of stages, shaders and ergs inside a host panel,
 * acting as an IShaderSelector. InitializeSelector must run first, because it creates the grid
 * that every other method uses. SetSelectionTree rebuilds all nodes from the presenter's stages
 * and stores each model object in its node's Tag. RefreshMetrics later walks those same three
 * levels and rewrites the metric columns from any Tag that implements IShaderMetrics, switching to
 * the panel's thread if needed. Selecting a node calls Select on its Tag when the Tag is
 * ISelectable.
 */
using System;
using System.Windows.Forms;
using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;
using RicherComponents.ControlsV4.RichTreeListNS;
using Framealyzer.MainWindow.Controls;

namespace Framealyzer.MainWindow.Tabs.ShadersControls
{
    public class ShaderSelectionTree: IShaderSelector
    {
        /// <summary>
        /// Host control that the grid is parented to and docked in; RefreshMetrics also uses it to
        /// check which thread it is on.
        /// </summary>
        private readonly Control _panel;
        /// <summary>
        /// Null until InitializeSelector runs, and every other method dereferences it.
        /// </summary>
        private RichTreeListEx _shaderGrid;

 
        public ShaderSelectionTree(Control panel)
        {
            _panel = panel;
        }

        #region Implementation of IShaderSelector

        public void InitializeSelector()
        {
            _shaderGrid = Factory.SudoMakeMeATreeList();
            _shaderGrid.Parent = _panel;
            _shaderGrid.Dock = DockStyle.Fill;
            _shaderGrid.AllowColumnReorder = true;
            _shaderGrid.AlternatingColors = true;
            _shaderGrid.AlternateBackground = System.Drawing.SystemColors.ButtonFace;
            _shaderGrid.MultiSelect = true;
            _shaderGrid.HotTrackingColor = System.Drawing.SystemColors.HotTrack;
            _shaderGrid.SelectedTextColor = System.Drawing.SystemColors.HighlightText;
            _shaderGrid.SelectionColor = System.Drawing.SystemColors.Highlight;
            _shaderGrid.UnfocusedSelectionColor = System.Drawing.SystemColors.Control;
            _shaderGrid.NodeHeight = 15;
            _shaderGrid.MultiSelect = false;
            _shaderGrid.SelectedIndexChanged += SelectionChanged;
            // Column order matters: UpdateSubItems fills sub-items by position as name, GPU time,
            // percent and erg count.
            _shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnShader);
            _shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnGPUTime, 50);
            _shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnPercentErgTime, 50);
            _shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnNumberOfErgs, 50);
        }

        public void SetSelectionTree(System.Collections.Generic.IEnumerable<Presenter.Stage> tree)
        {
            // Redraw and node-list notifications are suspended while the whole tree is cleared and
            // rebuilt; both are resumed in reverse order at the end.
            _shaderGrid.BeginUpdate();
            _shaderGrid.BeginNodeListChange();
            _shaderGrid.Nodes.Clear();
            //Fill the new content
            foreach (Stage stage in tree)
            {
                // Each Tag holds its model object, which SelectionChanged and UpdateSubItems read
                // back later.
                RTLTreeNode stageNode = new RTLTreeNode(stage.Name) { Tag = stage };
                foreach (Shader shader in stage)
                {
                    // Shader nodes are labelled with their numeric ID, so a value of 42 shows as
                    // "42".
                    uint shaderHandle = shader.OriginalShaderID.value; 
                    RTLTreeNode shaderNode = new RTLTreeNode(shaderHandle.ToString()) { Tag = shader };
                    foreach (Presenter.Erg erg in shader)
                    {
                        RTLTreeNode ergNode = new RTLTreeNode(erg.Name) { Tag = erg };
                        shaderNode.Nodes.Add(ergNode);
                    }
                    // Shader nodes start collapsed, so the erg level stays hidden until the user
                    // expands it.
                    shaderNode.Collapse();
                    stageNode.Nodes.Add(shaderNode);
                }
                _shaderGrid.Nodes.Add(stageNode);
            }
            _shaderGrid.EndNodeListChange();
            _shaderGrid.EndUpdate();
        }

        public void RefreshMetrics()
        {
            // When called off the UI thread, the method re-posts itself asynchronously to the
            // panel's thread and returns at once, so the refresh happens later.
            if (_panel.InvokeRequired)
            {
                _panel.BeginInvoke(new Action(RefreshMetrics));
                return;
            }

            _shaderGrid.BeginUpdate();

            // Only three levels are visited, matching the depth that SetSelectionTree builds.
            foreach (RTLTreeNode stageNode in _shaderGrid.Nodes)
            {
                UpdateSubItems(stageNode);
                foreach (RTLTreeNode shaderNode in stageNode.Nodes)
                {
                    UpdateSubItems(shaderNode);
                    foreach (RTLTreeNode ergNode in shaderNode.Nodes)
                    {
                        UpdateSubItems(ergNode);
                    }
                }
            }
            _shaderGrid.EndUpdate();
        }

        public void RefreshShaderNames()
        {
        }

        public bool AllowSelectionChanges { get; set; }

        #endregion

        #region Event handlers
        private static void SelectionChanged(object source, GTSelectionChangedEventArgs e)
        {
            // Nothing happens unless NewValue is true.
            if (e.NewValue)
            {
                //Drawcall
                ISelectable drawcall = e.TreeNode.Tag as ISelectable;
                // Nodes whose Tag is not ISelectable are ignored.
                if (drawcall != null)
                    drawcall.Select();
            }
        }

        private static void UpdateSubItems(RTLTreeNode node)
        {
            IShaderMetrics metrics = node.Tag as IShaderMetrics;
            // The label is saved before clearing, so the node keeps its name while its metric
            // columns are rebuilt.
            string name = node.SubItems[0].Text;
            node.SubItems.Clear();
            node.SubItems.Add(name);
            if (metrics != null)
            {
                // The 0.0 format rounds to one decimal place, so 12.345 becomes "12.3".
                node.SubItems.Add(String.Format("{0:0.0}", metrics.GPUTime));
                node.SubItems.Add(String.Format("{0:0.0}", metrics.GPUPercent));
                // When the erg count is zero, that column is left out and the node shows only time
                // and percent.
                if (metrics.NumErgs > 0)
                    node.SubItems.Add(metrics.NumErgs.ToString());
            }
        }

        #endregion
    }
}
