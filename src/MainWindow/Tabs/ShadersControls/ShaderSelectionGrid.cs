/*
 * Lists shaders in a read-only grid with single-row selection: one row per shader, with a name
 * column and columns for GPU time, percent of erg time and erg count. Row selection becomes Select
 * calls on the shader model. Each row's first cell keeps its shader in Tag, and metric refreshes,
 * name refreshes, the context menu and selection handling all read it back from there.
 * InitializeSelector must run before the other methods because it builds the grid.
 * SetSelectionTree rebuilds the rows and keeps the previously selected shader selected by its
 * modified ID. While AllowSelectionChanges is false, a new selection is undone and a warning is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;
using DataGridView = System.Windows.Forms.DataGridView;
using DataGridViewAutoSizeColumnMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode;
using DataGridViewCellEventArgs = System.Windows.Forms.DataGridViewCellEventArgs;
using DataGridViewCellStyle = System.Windows.Forms.DataGridViewCellStyle;
using DataGridViewColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode;
using DataGridViewRow = System.Windows.Forms.DataGridViewRow;
using DataGridViewSelectionMode = System.Windows.Forms.DataGridViewSelectionMode;
using DataGridViewSortCompareEventArgs = System.Windows.Forms.DataGridViewSortCompareEventArgs;
using DockStyle = System.Windows.Forms.DockStyle;
using EventArgs = System.EventArgs;
using Panel = System.Windows.Forms.Panel;

namespace Framealyzer.MainWindow.Tabs.ShadersControls
{
    class ShaderSelectionGrid : IShaderSelector
    {
        private DataGridView m_shaderGrid;
        /// <summary>
        /// Parent control of the grid; its thread is the one that the refresh methods marshal to.
        /// </summary>
        private readonly System.Windows.Forms.Control _panel;

        public ShaderSelectionGrid(System.Windows.Forms.Control panel)
        {
            _panel = panel;
        }

        public void InitializeSelector()
        {
            m_shaderGrid = new DataGridView()
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                AllowUserToResizeRows = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ReadOnly = true,
                Parent = _panel,
                Dock = DockStyle.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                RowsDefaultCellStyle = { SelectionBackColor = SystemColors.Highlight }
            };
            // Each column's name is its header text, so GridSortCompare recognises the shader
            // column by this localised string.
            m_shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnShader, LocalizationStrings.Shader_ColumnShader);
            m_shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnGPUTime, LocalizationStrings.Shader_ColumnGPUTime);
            m_shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnPercentErgTime, LocalizationStrings.Shader_ColumnPercentErgTime);
            m_shaderGrid.Columns.Add(LocalizationStrings.Shader_ColumnNumberOfErgs, LocalizationStrings.Shader_ColumnNumberOfErgs);

            m_shaderGrid.Columns[0].ToolTipText = LocalizationStrings.Shader_TooltipShader;
            m_shaderGrid.Columns[1].ToolTipText = LocalizationStrings.Shader_TooltipGPUTime;
            m_shaderGrid.Columns[2].ToolTipText = LocalizationStrings.Shader_TooltipPercentErgTime;
            m_shaderGrid.Columns[3].ToolTipText = LocalizationStrings.Shader_TooltipNumberOfErgs;
            
            foreach (System.Windows.Forms.DataGridViewColumn column in m_shaderGrid.Columns)
            {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
            // "n1" shows one decimal with group separators; for example, 1234.56 shows as 1,234.6
            // in an English culture.
            m_shaderGrid.Columns[1].DefaultCellStyle.Format = "n1";
            m_shaderGrid.Columns[2].DefaultCellStyle.Format = "n1";

            m_shaderGrid.RowHeadersWidth = 64;
            m_shaderGrid.SelectionChanged += SelectionChanged;
            m_shaderGrid.CellMouseEnter += DataGridViewCellMouseEnter;
            m_shaderGrid.SortCompare += GridSortCompare;

            _contextMenu = new System.Windows.Forms.ContextMenuStrip();
            var menuitem_SelectErgs = new System.Windows.Forms.ToolStripMenuItem(LocalizationStrings.Shader_SelectErgsThatUseMe);
            menuitem_SelectErgs.Click += ContextMenuSelectErgs;
            _contextMenu.Items.Add(menuitem_SelectErgs);


            // Selection changes are allowed until a caller turns this off.
            AllowSelectionChanges = true;
        }

        public void SetSelectionTree(IEnumerable<Stage> tree)
        {
            // Each stage is enumerated as its shaders and flattened in stage order into one list.
            var shaders = tree.SelectMany(stage => stage).ToList();

            m_shaderGrid.ClearSelection();
            m_shaderGrid.Rows.Clear();

            System.Windows.Forms.DataGridViewRow rowToSelect = null;
            List<DataGridViewRow> rows = new List<DataGridViewRow>(shaders.Count);
            
            foreach (var shader in shaders)
            {
                var row = new DataGridViewRow();
                row.CreateCells(m_shaderGrid);

                row.Cells[0].Value = ComposeShaderCellText(shader);
                row.Cells[0].Tag = shader;
                rows.Add(row);
                // Matching by modified ID rather than by reference keeps the selection when the
                // tree is rebuilt with new shader objects.
                if( _selectedShader != null && shader.ModifiedShaderID == _selectedShader.ModifiedShaderID)
                {
                    rowToSelect = row;
                }
            }

            // The handler is detached while rows are added and the selection is cleared, so the
            // grid's own selection of a new row selects no shader. It is reattached before the
            // explicit selection below, so that selection does raise SelectionChanged.
            m_shaderGrid.SelectionChanged -= SelectionChanged;
            m_shaderGrid.Rows.AddRange(rows.ToArray());
            m_shaderGrid.ClearSelection();
            m_shaderGrid.SelectionChanged += SelectionChanged;

            // Each row gets the context menu that selects the ergs using that row's shader.
            if (shaders.Any())
            {
                foreach (DataGridViewRow row in m_shaderGrid.Rows)
                {
                    row.ContextMenuStrip = _contextMenu;
                }
            }

            // The previously selected shader wins, then the first row; an empty grid selects
            // nothing.
            if (rowToSelect != null)
            {
                rowToSelect.Selected = true;
            }
            else if(m_shaderGrid.Rows.Count > 0)
            {
                m_shaderGrid.Rows[0].Selected = true;
            }
            
            
        }

        public void RefreshMetrics()
        {
            if (_panel.InvokeRequired)
            {
                _panel.BeginInvoke(new Action(RefreshMetrics));
                return;
            }

            foreach (DataGridViewRow row in m_shaderGrid.Rows)
            {
                // Only tags that implement IShaderMetrics get values. The metric cells stay blank
                // after SetSelectionTree until this method runs.
                var stage = row.Cells[0].Tag as Presenter.IShaderMetrics;
                if (stage != null)
                {
                    row.Cells[1].Value = stage.GPUTime;
                    row.Cells[2].Value = stage.GPUPercent;
                    row.Cells[3].Value = stage.NumErgs;
                }
            }
        }

        public void RefreshShaderNames()
        {
            if (_panel.InvokeRequired)
            {
                _panel.BeginInvoke(new Action(RefreshShaderNames));
                return;
            }

            foreach (DataGridViewRow row in m_shaderGrid.Rows)
            {
                var shader = row.Cells[0].Tag as Shader;
                if (shader != null)
                {
                    row.Cells[0].Value = ComposeShaderCellText(shader);
                }
            }
        }

        public bool AllowSelectionChanges { get; set; }

        private void SelectionChanged(object source, EventArgs eventArgs)
        {
            if (!AllowSelectionChanges)
            {
                // While changes are locked, picking another shader reselects the previous shader's
                // row and shows a warning. Reselecting raises this handler again with the previous
                // shader now selected, so the warning is not repeated.
                if (m_shaderGrid.SelectedCells.Count == 0)
                    return;
                var newSelectedShader = m_shaderGrid.SelectedCells[0].Tag;

                if (newSelectedShader != _selectedShader)
                {
                    foreach (DataGridViewRow row in m_shaderGrid.Rows)
                    {
                        if (row.Cells[0].Tag == _selectedShader)
                        {
                            row.Selected = true;
                            break;
                        }
                    }
                    System.Windows.Forms.MessageBox.Show(LocalizationStrings.Shader_UnappliedEdits, LocalizationStrings.Shader_Warning);
                }
            }
            else if (m_shaderGrid.SelectedCells.Count > 0)
            {
                var selectable = m_shaderGrid.SelectedCells[0].Tag as ISelectable;
                if (selectable != null)
                {
                    selectable.Select();
                }

                var selectedShader = selectable as Shader;
                if (selectedShader != null)
                {
                    _selectedShader = selectedShader;
                }
            }
            else
            {
                // With no cells selected, the stored shader is told to unselect but stays stored
                // for the next SetSelectionTree match.
                _selectedShader.Unselect();
            }
        }

        private static string ComposeShaderCellText(Shader shader)
        {
            // The text is the stage, a colon and the original ID, followed by the modified ID in
            // parentheses when it differs; original 12 with modified 15 gives "...:12 (15)".
            var name = shader.Stage + ":" + shader.OriginalShaderID.value;

            if (shader.ModifiedShaderID != shader.OriginalShaderID)
                name += String.Format(" ({0})", shader.ModifiedShaderID.value);
            return name;
        }

        private void ContextMenuSelectErgs(object sender, EventArgs e)
        {
            // This stays -1 until the mouse enters a cell, and header cells report row -1, so the
            // menu does nothing without a data row under the pointer.
            if (_currentMouseRow > -1)
            {
                Shader shader = m_shaderGrid.Rows[_currentMouseRow].Cells[0].Tag as Shader;

                if (shader != null)
                {
                    shader.SelectErgs();
                }
            }
        }

        private void DataGridViewCellMouseEnter(object sender, DataGridViewCellEventArgs location)
        {
            _currentMouseRow = location.RowIndex;
        }

        private static void GridSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            // Only apply custom sort to shader name column
            if (e.Column.Name.Equals(LocalizationStrings.Shader_ColumnShader))
            {
                // Stage text is compared first and then the numeric ID, so ID 9 sorts before ID 10
                // in the same stage, where a plain string comparison would reverse them.
                var xString = (string)e.CellValue1;
                var xValues = xString.Split(':');
                var yString = (string)e.CellValue2;
                var yValues = yString.Split(':');

                e.SortResult = String.Compare(xValues[0], yValues[0]);
                if(e.SortResult == 0)
                {
                    int xId = ConvertShaderStringToId(xValues[1]);
                    int yId = ConvertShaderStringToId(yValues[1]);
                    // Subtracting the IDs gives a negative, zero or positive result, as a comparer
                    // does.
                    e.SortResult = xId - yId;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Takes the part before "(": "12 (15)" gives "12 ", which Convert.ToInt32 reads as 12
        /// because trailing whitespace is allowed.
        /// </summary>
        private static int ConvertShaderStringToId(string shaderString)
        {
            string id;

            if (shaderString.Contains("("))
            {
                var bits = shaderString.Split('(');
                id = bits[0];
            }
            else
                id = shaderString;

            return Convert.ToInt32(id);
        }

        private int _currentMouseRow = -1;
        private Shader _selectedShader;
        private System.Windows.Forms.ContextMenuStrip _contextMenu;
    }
}
