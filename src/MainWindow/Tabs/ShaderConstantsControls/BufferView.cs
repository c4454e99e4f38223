/*
 * A read-only grid that shows a jagged table of strings, such as buffer register contents. SetData
 * sizes the grid to the row count and the longest row. It puts the row number in an extra leading
 * column headed "Register", and it heads the remaining columns 0, 1, 2 and so on. GetCellData and
 * NumColumns read back from the grid with that extra column in mind, and Clear removes all rows
 * and columns.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using RicherComponents.ControlsV4;
using RicherComponents.ControlsV4.RichTreeListNS;
using RicherComponents.ControlsV4.Common;

using Database;
using DBCommon;
using Database.Liaisons;
using Framealyzer.Properties;
using Framealyzer.MainWindow.Controls;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    /// <summary>
    /// Rows can be selected whole and several at once, but the grid cannot be edited, sorted,
    /// extended with new rows or resized by row.
    /// </summary>
    public class BufferView : UserControl, IBufferView
    {
        public BufferView()
        {
            InitializeComponent();

            dataGrid.ReadOnly = true;
            dataGrid.AllowUserToAddRows = false;
            dataGrid.RowHeadersVisible = false;
            dataGrid.AllowUserToResizeRows = false;

            dataGrid.MultiSelect = true;
            dataGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        }

        /// <summary>
        /// Example: {{"a","b"},{"c"}} gives 2 rows and a ColumnCount of 3. Row 0 reads "0","a","b",
        /// and row 1 reads "1","c" with its last cell left empty.
        /// </summary>
        public void SetData(string[][] data)
        {
            // With empty input, the row count becomes 0 and the column count is left as it was.
            dataGrid.RowCount = data.Length;
            if (data.Length > 0)
            {
                // Finds the longest row, so shorter rows leave their trailing cells empty.
                int iCols = 0;
                foreach (string[] sa in data)
                {
                    if (sa.Length > iCols)
                    {
                        iCols = sa.Length;
                    }
                }

                // 1 offscreen column containing the register number
                dataGrid.ColumnCount = iCols + 1;
            }

            {
                for (int i = 0; i < data.Length; i++)
                {
                    for (int j = 0; j < data[i].Length; j++)
                    {
                        // The row number is written together with a row's first value, so a row
                        // with no values gets no row number either.
                        if (j == 0)
                        {
                            dataGrid[j, i].Value = i.ToString();
                        }
                        dataGrid[j + 1, i].Value = data[i][j];
                    }
                }

                // Starting at -1 lets grid column 0 take the "Register" header while grid column k
                // is headed k-1.
                int iCol = -1;
                foreach (DataGridViewColumn col in this.dataGrid.Columns)
                {
                    // the first column is off screen...
                    col.SortMode = DataGridViewColumnSortMode.NotSortable;
                    
                    if (-1 == iCol)
                    {
                        col.HeaderText = "Register";
                    }
                    else
                    {
                        col.HeaderText = iCol.ToString();
                    }

                    iCol++;
                }

                // Leaves no row highlighted after a reload.
                dataGrid.ClearSelection();
            }
        }

        /// <summary>
        /// Takes grid coordinates, so column 0 is the row-number column and column 1 is the first
        /// data value.
        /// </summary>
        public string GetCellData(int column, int row)
        {
            return dataGrid[column, row].Value.ToString();
        }

        /// <summary>
        /// Counts only the data columns. For example, a ColumnCount of 3 gives 2.
        /// </summary>
        public int NumColumns
        {
            get
            {
                return dataGrid.ColumnCount - 1;   // off-screen column counter
            }
        }

        /// <summary>
        /// Removes all rows and columns, so the next SetData starts from an empty grid.
        /// </summary>
        public void Clear()
        {
            dataGrid.Rows.Clear();
            dataGrid.Columns.Clear();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridView dataGrid;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGrid = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGrid
            // 
            this.dataGrid.BackgroundColor = System.Drawing.SystemColors.Control;
            this.dataGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGrid.Location = new System.Drawing.Point(0, 0);
            this.dataGrid.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.dataGrid.Name = "dataGrid";
            this.dataGrid.RowTemplate.Height = 28;
            this.dataGrid.Size = new System.Drawing.Size(225, 231);
            this.dataGrid.TabIndex = 0;
            // 
            // BufferView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGrid);
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "BufferView";
            this.Size = new System.Drawing.Size(225, 231);
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
