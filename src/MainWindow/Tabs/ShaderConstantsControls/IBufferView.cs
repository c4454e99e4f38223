using System;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    /// <summary>
    /// Shows shader constants information in a table form
    /// </summary>
    public interface IBufferView
    {
        /// <summary>
        /// Processed information for the table
        /// </summary>
        /// <param name="data">Array of arrays of string for the columns and rows of the table</param>
        void SetData(string[][] data);

        /// <summary>
        /// Gets the text of the specified cell
        /// </summary>
        /// <param name="column">Column index</param>
        /// <param name="row">Row index</param>
        /// <returns>Text of the cell</returns>
        string GetCellData(int column, int row);

        /// <summary>
        /// Number of columns in the table view
        /// Corresponds to the X and Y of the cell data
        /// </summary>
        int NumColumns { get; }

        /// <summary>
        /// Clears the view of data (when releasing a capture file)
        /// </summary>
        void Clear();
    }
}
