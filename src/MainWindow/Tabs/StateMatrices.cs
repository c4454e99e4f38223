/*
 * Shows the state matrices of a selection in a tree list, with one top node per matrix index, one
 * child row per matrix row and one cell per element. MatrixSelectionChanged asks Main.Cutie for
 * the data blocks of the given IDs. The reply arrives in MatrixDataBlocksCallback, which moves to
 * the UI thread if needed, groups the matrices of all blocks by index and rebuilds the list. Where
 * several matrices share an index, a cell shows a value only when all of them hold the same one.
 * Deleting makes later replies do nothing.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using RicherComponents.ControlsV4.RichTreeListNS;
using Database.Liaisons;
using Database;
using Database.Elements;
using DBCommon;


namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// Provides a view into the data.
    /// </summary>
    public class StateMatrices : System.Windows.Forms.UserControl
    {

        private RichTreeList m_treeList;
        private bool m_dying;

        /// <summary>
        /// Returns a standard DataAnalysis control.
        /// </summary>
        /// <param name="parent">The parent of this control.</param>
        public StateMatrices(Control parent) 
        {
            m_treeList = Framealyzer.MainWindow.Controls.Factory.SudoMakeMeATreeList();
            m_treeList.Parent = parent;
            m_treeList.Dock = DockStyle.Fill;

            // One index column and four unnamed value columns, each of width 75.
            m_treeList.Columns.Add(Program.ResourceManager.GetString("StateMatrixColumnName_Index", Program.CultureInfo), 75);
            for (int i = 0; i < 4; ++i)
            {
                m_treeList.Columns.Add("", 75);
            }

            foreach (RTLColumn col in m_treeList.Columns)
            {
                // Sorting is turned off so rows stay in matrix row order.
                col.SortType = RicherComponents.ControlsV4.Common.SortTypes.None;
            }
        }

        /// <summary>
        /// Reads the data out of the database and puts it on the list.
        /// </summary>
        /// <param name="matrixIDs">The IDs of the matrices to show.</param>
        public void MatrixSelectionChanged(System.Collections.Generic.List<ID> matrixIDs)
        {
            // Returns without waiting; the data arrives later through the callback, possibly on
            // another thread.
            Main.Cutie.GetDataBlocks(matrixIDs, new DataBlocksCallback(MatrixDataBlocksCallback));
        }

        public void Deleting()
        {
            m_dying = true;
        }

        protected void MatrixDataBlocksCallback(System.Collections.Generic.List<DataBlock> dataBlocks)
        {
            // The marshalled call re-enters this method, so the flag is checked again on the UI
            // thread.
            if (m_dying)
            {
                return;
            }

            if (m_treeList.InvokeRequired)
            {
                m_treeList.BeginInvoke(new DataBlocksCallback(this.MatrixDataBlocksCallback), dataBlocks);
                return;
            }


            int width = 0;
            int height = 0;

            // Sorted by index, so the top nodes appear in ascending index order.
            SortedDictionary<int, System.Collections.Generic.List<Matrix>> matrixDictionary = new SortedDictionary<int, System.Collections.Generic.List<Matrix>>();
            foreach (DataBlock block in dataBlocks)
            {
                Database.Liaisons.MatrixSet dataMatrices = block.MyLiaison.ConvertToMatrixSet();
                foreach (Matrix matrix in dataMatrices.matrices)
                {
                    System.Collections.Generic.List<Matrix> matrices;
                    if (!matrixDictionary.TryGetValue(matrix.index, out matrices))
                    {
                        matrices = new System.Collections.Generic.List<Matrix>();
                        matrixDictionary.Add(matrix.index, matrices);
                    }
                    matrices.Add(matrix);
                    // The size is the largest of all matrices; cells missing from a smaller matrix
                    // are treated as not agreeing.
                    height = System.Math.Max(height, matrix.data.Length);
                    if (matrix.data.Length > 0)
                    {
                        // Width comes from the first row only.
                        width = System.Math.Max(width, matrix.data[0].Length);
                    }
                }
            }

            m_treeList.BeginUpdate();
            m_treeList.BeginNodeListChange();
            // Drops the nodes of the previous selection before the new ones are added.
            m_treeList.Nodes.Clear();
            foreach (int mIndex in matrixDictionary.Keys)
            {
                System.Collections.Generic.List<Matrix> matrixInstances = matrixDictionary[mIndex];
                
                RTLTreeNode matrixNode = new RTLTreeNode(mIndex.ToString());
                // Every index gets the same height and width. If index 2 has two 4x4 matrices
                // holding 0.5 at [1][2], that cell shows 0.5; if the second holds 0.25 there, the
                // cell shows ####.
                for (int j = 0; j < height; j++)
                {
                    RTLTreeNode rowNode = new RTLTreeNode("");
                    matrixNode.Nodes.Add(rowNode);
                    for (int k = 0; k < width; k++)
                    {
                        bool canAggregate = HasCell(matrixInstances[0], j, k);
                        // Values are compared exactly as floats, so NaN in two matrices never
                        // agrees and shows ####, while a single matrix shows NaN.
                        float firstElement = canAggregate ? matrixInstances[0].data[j][k] : 0f;
                        for(int i = 1; canAggregate && i < matrixInstances.Count; i++)
                        {
                            if (!HasCell(matrixInstances[i], j, k) || firstElement != matrixInstances[i].data[j][k])
                            {
                                canAggregate = false;
                                break; 
                            }
                        }
                        string subItemVal = "####";
                        if(canAggregate)
                        {
                            // Formatted with the current culture's default float format.
                            subItemVal = firstElement.ToString();
                        }
                        RTLSubItem si = new RTLSubItem(subItemVal) ;
                        rowNode.SubItems.Add(si);
                    }
                }
                m_treeList.Nodes.Add(matrixNode);
            }
            m_treeList.EndNodeListChange();
            m_treeList.EndUpdate();
        }

        /// <summary>
        /// Checks the row first, then that row's own length, since rows of a jagged array can
        /// differ in length.
        /// </summary>
        private static bool HasCell(Matrix matrix, int row, int col)
        {
            return row < matrix.data.Length && col < matrix.data[row].Length;
        }
    }
}
