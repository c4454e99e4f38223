/*
 * Fills the hex grid without blocking the UI thread. RebuildDataGrid runs on the UI thread: it
 * cancels the current fill, rebuilds the columns and queues a request. A long-lived background
 * thread polls that queue and formats rows into cell arrays. It posts them in batches to
 * AddDataToGrid through BeginInvoke. m_activeWorkload is a generation number shared by both
 * threads, and incrementing it makes the running loop and any batches already posted discard
 * themselves. Only the first 16 KB of data is formatted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Framealyzer.Interfaces;

namespace Framealyzer.MainWindow.Controls
{
    public partial class HexViewer
    {
        /// <summary>
        /// Used when a display's stride is zero, and returned by GetCurrentStride when nothing is
        /// shown.
        /// </summary>
        const uint DefaultStride = 16;

        /// <summary>
        /// Upper bound ShowNewData puts on the stride spinner; data shorter than this lowers the
        /// bound to the data length.
        /// </summary>
        const int MAX_STRIDE = 128;

        /// <summary>
        /// Matches AddDataToGrid so a finished batch can be marshaled to the UI thread together
        /// with the generation it was built for.
        /// </summary>
        delegate void AddDataToGridCallback(List<object[]> rowData, int workload);

        // How long the background thread sleeps between chunks.
        const int DataFillInterval = 200; // ms

        // How many rows the background thread to pass to the foreground at one time.
        const int DataFillRowsPerInterval = 64;

        // Don't load everything, 16 KB has got to be enough for anybody.
        const int DataFillMaxSize = 16 * 1024;

        Thread m_fillThread;
        /// <summary>
        /// Generation number of the current fill. StopDataFillWorker and ShowData increment it, and
        /// any loop or posted batch holding an older number stops.
        /// </summary>
        int m_activeWorkload = 0;

        /// <summary>
        /// Clearing the queue drops requests that have not started yet. The increment makes a
        /// running DoWorkload and any queued AddDataToGrid calls see a stale generation and return.
        /// </summary>
        void StopDataFillWorker()
        {
            lock (m_pendingOperations)
            {
                while (m_pendingOperations.Count != 0)
                {
                    m_pendingOperations.Dequeue();
                }
            }
            Interlocked.Increment(ref m_activeWorkload);
        }

        /// <summary>
        /// Requests passed from the UI thread to the fill thread; every access locks on the queue
        /// itself.
        /// </summary>
        Queue<DisplayInfo> m_pendingOperations = new Queue<DisplayInfo>();
        /// <summary>
        /// Set on dispose; volatile so the fill thread's loop sees the write without taking a lock.
        /// </summary>
        volatile bool m_bStopFillThread = false;

        void FillGridThread()
        {
            while (!m_bStopFillThread)
            {
                DisplayInfo next = null;
                lock (m_pendingOperations)
                {
                    // Draining the whole queue collapses several quick rebuilds into a single
                    // fill.
                    while (m_pendingOperations.Count != 0)
                    {
                        next = m_pendingOperations.Dequeue();
                    }
                }
                if (next != null)
                {
                    // The generation is read after RebuildDataGrid has already incremented it, so
                    // batches from this run pass AddDataToGrid's check until the next change.
                    DoWorkload(m_currentDisplay, m_activeWorkload);
                }
                else
                {
                    Thread.Sleep(DataFillInterval);
                }
            }
        }

        /// <summary>
        /// Example: 1021 bytes at stride 17 as F32 give 60 rows covering 1020 bytes, with 4 floats
        /// per row. The 17th byte of each row appears only in the hex cell, and the final byte is
        /// not shown.
        /// </summary>
        void DoWorkload(DisplayInfo display, int workload)
        {
            byte[] data = display.Data;
            int stride = (int)display.Stride;
            int sizeToParse = Math.Min(display.Data.Length, DataFillMaxSize);

            // A stride of zero or one longer than the parsed data falls back to 16 bytes per row.
            if (stride <= 0 || stride > sizeToParse)
            {
                stride = 16;
            }

            // Integer division drops a trailing partial row; data shorter than one row yields no
            // rows, and nothing is posted.
            int rows = sizeToParse / stride;
            int columns = 1; // location

            columns++; // hex values

            int elemSize = GetElementSize(display.Display);
            // Elements that would run past the end of the row are left out, so every element read
            // stays inside the row.
            int elemCount = stride / elemSize;

            columns += elemCount + 2;

            List<object[]> currentBlock = null;

            for (int row = 0; row < rows; ++row)
            {
                // Checked once per row, so a newer rebuild or a stop ends this loop within one row
                // or one sleep.
                if (workload != m_activeWorkload)
                {
                    // Workload is no longer current.
                    return;
                }

                object[] output = new object[columns];
                int column = 0;

                // Shown as an eight-digit hex offset (row 3 at stride 16 gives 00000030), or as
                // the row number when UseRowNumberInsteadOfByteLocation is set.
                int locationBase = row * stride;

                // Add the row/location cell
                if (display.UseRowNumberInsteadOfByteLocation)
                {
                    output[column++] = string.Format("{0}", row);
                }
                else
                {
                    output[column++] = string.Format("{0:X8}", locationBase);
                }

                StringBuilder sbBytes = new StringBuilder();

                // Get the byte data, break after 8 bytes so it's easier to guestimate what order the elements are in.
                HashSet<int> hashedIndices = new HashSet<int>();
                for (int ibyte = 0; ibyte < stride; ++ibyte)
                {
                    // A hashed byte prints as ## and marks the element it falls in; with 4-byte
                    // elements, byte 6 of the row marks element 1.
                    if (display.HashedIndices.Contains(locationBase + ibyte))
                    {
                        hashedIndices.Add(ibyte / elemSize);
                        sbBytes.Append("## ");
                    }
                    else
                    {
                        byte thisByte = data[locationBase + ibyte];
                        sbBytes.AppendFormat("{0:X2} ", thisByte);
                    }

                    if ((ibyte + 1) % 8 == 0)
                    {
                        sbBytes.Append(" ");
                    }
                }

                output[column++] = sbBytes;

                for (int ielem = 0; ielem < elemCount; ++ielem)
                {
                    int baseIndex = locationBase + ielem * elemSize;

                    // An element containing any hashed byte shows #### instead of a value.
                    if (hashedIndices.Contains(ielem))
                    {
                        output[column++] = "####";
                    }
                    else
                    {
                        output[column++] = GetElementData(data, baseIndex, display.Display);
                    }
                }

                if (currentBlock == null)
                {
                    currentBlock = new List<object[]>(DataFillRowsPerInterval);
                }

                currentBlock.Add(output);

                // A batch is sent at 64 rows or at the last row; 16 KB at stride 16 is 1024 rows,
                // sent as 16 batches.
                if (currentBlock.Count == DataFillRowsPerInterval || row + 1 == rows)
                {
                    // We're at the end of the file, and there was a truncation. Add a little message.
                    if (row + 1 == rows)
                    {
                        // The marker is a one-cell row appended to the final batch only when the
                        // data was cut off at 16 KB.
                        if (sizeToParse < display.Data.Length)
                        {
                            currentBlock.Add(new string[] { LocalizationStrings.HexViewer_Truncated });
                        }
                    }

                    // BeginInvoke does not wait, so formatting continues while the UI thread adds
                    // rows.
                    BeginInvoke(new AddDataToGridCallback(AddDataToGrid), currentBlock, workload);

                    currentBlock = null;

                    // The pause spaces out the updates that reach the UI thread; there is none
                    // after the last batch.
                    if (row + 1 < rows)
                        Thread.Sleep(DataFillInterval);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. Rows.Count is zero only for the first batch after a rebuild,
        /// because RebuildDataGrid clears the rows.
        /// </summary>
        private void AddDataToGrid(List<object[]> rowData, int workload)
        {
            bool firstBlock = (dataGridHex.Rows.Count == 0);
            foreach (object[] row in rowData)
            {
                // Dropping the rest of a stale batch keeps rows from a cancelled fill out of the
                // new grid.
                if (workload != m_activeWorkload)
                {
                    // User no longer cares.
                    return;
                }

                dataGridHex.Rows.Add(row);
            }

            if (firstBlock)
            {
                dataGridHex.AutoResizeColumns();
                // Auto-resizing must not bring the hidden hex column back, so it is hidden a
                // second time here.
                if (!m_currentDisplay.ShowRawBytes)
                    dataGridHex.Columns[1].Visible = false;
            }
        }

        /// <summary>
        /// Cancelling before replacing the columns makes batches already posted for the old layout
        /// be ignored. With no display, the grid stays empty.
        /// </summary>
        void RebuildDataGrid()
        {
            StopDataFillWorker();

            dataGridHex.Rows.Clear();
            dataGridHex.Columns.Clear();

            if (m_currentDisplay == null)
                return;

            uint displayStride = m_currentDisplay.Stride;
            if(displayStride <= 0)
            {
                displayStride = DefaultStride;
            }

            // Matches DoWorkload's element count; for example, stride 16 shown as F64 gives 2
            // columns.
            int numericElementsPerRow = (int)displayStride / GetElementSize(m_currentDisplay.Display);

            InitializeColumns(numericElementsPerRow);

            lock (m_pendingOperations)
            {
                // Queuing the request wakes the fill thread on its next poll.
                m_pendingOperations.Enqueue(m_currentDisplay.Duplicate());
            }
        }

        /// <summary>
        /// Adds the Location and Hex columns, then one column per element. Element columns are
        /// named by index, or X, Y, Z and W for the first four when ShowColumnHeadersAsXYZW is set.
        /// </summary>
        void InitializeColumns(int elementCount)
        {
            dataGridHex.Columns.Add("l", "Location");
            dataGridHex.Columns.Add("h", "Hex");

            // Add column for every displayed element
            for (int c = 0; c < elementCount; c++)
            {
                string header;
                if (m_currentDisplay.ShowColumnHeadersAsXYZW && c < 4)
                {
                    switch (c)
                    {
                        case 0: header = "X"; break;
                        case 1: header = "Y"; break;
                        case 2: header = "Z"; break;
                        case 3: header = "W"; break;
                        default: header = c.ToString(); break;
                    }
                }
                else
                {
                    header = c.ToString();
                }
                dataGridHex.Columns.Add(header, header);
            }

            if (!m_currentDisplay.ShowRawBytes)
            {
                // The column is kept, hidden, so that column indices stay fixed (a width of 0 is
                // below its minimum width and throws).
                dataGridHex.Columns[1].Visible = false;
            }

            foreach (DataGridViewColumn c in dataGridHex.Columns)
            {
                // Sorting is disabled so rows always stay in byte order.
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        #region Interface compatibility

        /// <summary>
        /// Explicit interface member that forwards to the control's own Visible property.
        /// </summary>
        bool IHexViewer.Visible
        {
            get { return Visible; }
            set { Visible = value; }
        }

        #endregion
    }
}
