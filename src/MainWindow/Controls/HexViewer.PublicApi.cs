/*
 * Public entry points of the hex viewer. The constructor builds the controls and starts the fill
 * thread, which runs until the control is disposed. ShowData and ShowNewData replace the current
 * display, sync the stride spinner and type list with it, and rebuild the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Framealyzer.Interfaces;

namespace Framealyzer.MainWindow.Controls
{
    public partial class HexViewer : UserControl, IHexViewer
    {
        public HexViewer(bool showDisplayControls)
        {
            InitializeComponent();
            PopulateTypeOptions();

            // A background thread does not keep the process alive.
            m_fillThread = new Thread(FillGridThread);
            m_fillThread.Name = "Hex Viewer background loader";
            m_fillThread.IsBackground = true;
            m_fillThread.Start();

            cbViewType.SelectedIndexChanged += ViewType_SelectedIndexChanged;
            nudStride.ValueChanged += Stride_ValueChanged;
            this.Disposed += HexViewer_Disposed;

            if (!showDisplayControls)
            {
                // Without display controls, the grid fills the whole control.
                dataGridHex.Dock = DockStyle.Fill;
            }
        }

        /// <summary>
        /// Cancels the fill, then waits for the thread to exit. The thread notices the stop flag
        /// after at most one DataFillInterval sleep, or at its next row check when formatting.
        /// </summary>
        void HexViewer_Disposed(object sender, EventArgs e)
        {
            StopDataFillWorker();
            m_bStopFillThread = true;

            while (m_fillThread.IsAlive)
            {
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Setting the spinner can rebuild on its own: a stride of 200 is clamped to 128, the
        /// change handler stores 128 and rebuilds, and RebuildDataGrid then runs once more.
        /// </summary>
        public void ShowData(DisplayInfo display)
        {
            Interlocked.Increment(ref m_activeWorkload);

            m_currentDisplay = display;
            SetStrideControl();
            SelectViewOption();
            RebuildDataGrid();
        }

        public void ShowNewData(byte[] data)
        {
            ShowNewData(data, null);
        }

        /// <summary>
        /// Keeps the previous stride and element type; with no earlier display, the DisplayInfo
        /// defaults apply.
        /// </summary>
        public void ShowNewData(byte[] data, IEnumerable<Int32> hashedIndices)
        {
            DisplayInfo newDisplay = new DisplayInfo();
            newDisplay.Data = data;

            if (hashedIndices != null)
            {
                newDisplay.HashedIndices = hashedIndices.ToList();
            }

            if (m_currentDisplay != null)
            {
                // The spinner limit is the smaller of 128 and the data length, so 40 bytes allow
                // strides up to 40.
                if (data.Length >= MAX_STRIDE)
                {
                    nudStride.Maximum = MAX_STRIDE;
                }
                else
                {
                    nudStride.Maximum = data.Length;
                }

                // Read after the cap, which clamps the shown stride to the data length.
                newDisplay.Stride = m_currentDisplay.Stride;
                newDisplay.Display = m_currentDisplay.Display;
            }
            ShowData(newDisplay);
        }


        public DisplayType GetCurrentDisplayType()
        {
            if (m_currentDisplay != null)
            {
                return m_currentDisplay.Display;
            }

            // With nothing shown, the reported type is U8.
            return DisplayType.U8;
        }

        public uint GetCurrentStride()
        {
            if (m_currentDisplay != null)
            {
                return m_currentDisplay.Stride;
            }

            return DefaultStride;
        }

        /// <summary>
        /// Shows 1021 random bytes at a stride of 17 as F32, so rows end mid-element and a partial
        /// row is dropped.
        /// </summary>
        public void DeveloperTest()
        {
            Random r = new Random();
            int testCount = 1021;
            byte[] data = new byte[testCount];
            for (int i = 0; i < testCount; ++i)
            {
                data[i] = (byte)r.Next();
            }
            HexViewer.DisplayInfo display = new HexViewer.DisplayInfo();
            display.Data = data;
            display.Stride = 17;
            display.Display = HexViewer.DisplayType.F32;
            ShowData(display);
        }
    }
}
