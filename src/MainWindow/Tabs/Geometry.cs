/*
 * Shows the vertex positions of one selected draw call in three views: a 3D viewer, a float hex
 * dump and a metadata text panel. The user can also pick which pipeline stage's output to show. A
 * selection change from the erg manager rebuilds the grid of eligible ergs, and picking a row
 * queues a thread-pool load through StartLoadingCurrentSelection and worker_DoWork. On OpenGL ES
 * captures the load is queued by picking a position index instead. The loader's callback stores
 * its result in m_currentData, and RefreshGeometry then converts it on a worker. Input-assembler
 * data goes through GeometryLoaded, and later stages go through m_pipelineProcessing. The
 * m_currentRequest counter is checked at several points to drop superseded loads, and UI updates
 * go back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Windows.Forms.Integration;
using ThreeD;
using DBCommon;
using Database;
using Database.Elements;
using Database.Liaisons;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Anchorage;
using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.Pipeline;
using static Database.FrameDB;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// Tab control that fills its grid, combo boxes and pipeline bar in IControl.InitializeContents
    /// rather than in the constructor, and releases its viewers in IControl.DeleteContents.
    /// </summary>
    public class Geometry : UserControl, IControl
    {
        //////////////////////////////////////////////////////////////////////
        // Member Variables
        //////////////////////////////////////////////////////////////////////
        #region Member variables

        bool m_useUserPositionIndex;
        /// <summary>
        /// Turns loaded input geometry into a later pipeline stage's output. Worker threads share
        /// it, and WorkerRefreshGeometry guards every use with m_refreshLock.
        /// </summary>
        GeometryPostTransformProcessing m_pipelineProcessing;

        /// <summary>
        /// Newest completed load for the active request, written on the loader's callback thread
        /// and read by RefreshGeometry. It is volatile so each reader sees the latest reference.
        /// StartLoadingCurrentSelection resets it to null so a stage change cannot redraw the
        /// previous erg.
        /// </summary>
        volatile PipelineGeometryLoader m_currentData;
        /// <summary>
        /// Starts at the input-assembler stage, so raw positions are shown until the pipeline
        /// manager reports another stage. It is written by the stage-change handler and read by
        /// workers inside the refresh lock.
        /// </summary>
        GeometryPipelineStage m_currentStage = GeometryPipelineStage.IA;
        /// <summary>
        /// Counter raised for every queued load. Each GeometryRequest keeps the value it was
        /// created with, and later steps return early when the two differ. For example, request 3
        /// is dropped once a new selection raises the counter to 4.
        /// </summary>
        int m_currentRequest = 0;
        /// <summary>
        /// Handle of the running pipeline load; it is assigned on a thread-pool thread and
        /// cancelled from the UI thread before the next request is queued.
        /// </summary>
        PipelineGeometryLoader m_currentLoadOperation = null;
        /// <summary>
        /// Serialises WorkerRefreshGeometry, so that feeding, configuring and running
        /// m_pipelineProcessing happen as one step per worker.
        /// </summary>
        readonly object m_refreshLock = new object();

        /// <summary>
        /// Built once in InitializeContents; only ergs found here get a grid row or a load.
        /// </summary>
        Dictionary<ID, StateBlock> m_ergIdToStateBlock = new Dictionary<ID, StateBlock>();
        HexViewer m_hexViewerPosition;
        GeometryViewer m_geoViewer;
        /// <summary>
        /// WPF stage bar hosted in elementHost1; its DataContext is set only when the capture has a
        /// vertex shader stage.
        /// </summary>
        System.Windows.FrameworkElement m_pipelineView;
        Framealyzer.MainWindow.Pipeline.StagesViewModel m_pipelineViewModel;
        #endregion

        //////////////////////////////////////////////////////////////////////
        // Construction/destruction/initialization/maintenance
        //////////////////////////////////////////////////////////////////////
        #region Construction

        class GeometryRequest : GeometryLoadingInfo
        {
            /// <summary>
            /// Copy of m_currentRequest at queue time. It travels with the load as LoadingInfo so
            /// that callbacks can tell whether they are still current.
            /// </summary>
            public int requestNumber;
        }

        /// <summary>
        /// Registers with the erg manager for selection notifications and listens for pipeline
        /// stage changes; capture-specific contents are filled later.
        /// </summary>
        public Geometry()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it parents the viewers into panels that the
            // designer code creates.
            InitializeControls();
            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.Nothing);
            Main.PipelineManager.StageChanged += PipelineManager_StageChanged;
        }

        /// <summary>
        /// Creates the parts the designer code does not make: the hex and 3D viewers docked into
        /// designer panels, the WPF stage bar, help, the splitter handler and the one-item row
        /// context menu.
        /// </summary>
        void InitializeControls()
        {
            m_pipelineProcessing = new GeometryPostTransformProcessing();

            // postionview
            m_hexViewerPosition = new HexViewer(false);
            m_hexViewerPosition.Parent = splitContainer2.Panel1;
            m_hexViewerPosition.Dock = DockStyle.Fill;

            // geometryview
            m_geoViewer = new GeometryViewer();
            m_geoViewer.Parent = panel1;
            m_geoViewer.Dock = DockStyle.Fill;

            // pipeline tab
            m_pipelineView = new Pipeline.PipelineCutesyButtons();
            // The stage buttons get their view model later, in InitializeContents, once the
            // capture's stage list is known.
            elementHost1.Child = m_pipelineView;

            // show data viewer
            checkBoxShowDataViewer.Checked = Properties.Settings.Default.GeometryTabShowDataViewer;
            // Called directly because assigning an unchanged Checked value raises no
            // CheckedChanged event, so the saved state would otherwise not collapse the panel.
            CollapsePanelsAsNeeded();

            // help
            m_helpProvider = new HelpProvider();
            m_helpProvider.SetShowHelp(this, true);
            m_helpProvider.HelpNamespace = GT.OnlineHelp.GetURLRoot() + "Tab_Geometry.htm";

            // Work-around for Windows Forms bug that forces the width of SplitContainer
            // in VS designer mode to panel.MinimumSize.
            //
            // Instead, set the width of the panel here.
            splitContainer1.VisibleChanged += splitContainer1_VisibleChanged;

            // This one menu is shared by every row, but ErgSelectionChanged attaches it only when
            // the grid has more than one row.
            m_contextMenu = new ContextMenuStrip();
            var item = new ToolStripMenuItem(LocalizationStrings.Geometry_SelectThisErg);
            item.Click += OnContextMenuSelectErg;
            m_contextMenu.Items.Add(item);

            // Cached local hardware level, which CheckFrameAPISupport compares against the
            // capture's feature level.
            m_localHWSupportVersion = ThreeDControl.DeviceSupportLevel();
        }

        /// <summary>
        /// Reapplies the grid width stored by ErgSelectionChanged, which skips the splitter while
        /// it is hidden. The width must lie strictly between Panel1MinSize and Width minus
        /// Panel2MinSize. With the designer's 45 and 200 on a 1000-pixel container, only 46 to 799
        /// are applied.
        /// </summary>
        void splitContainer1_VisibleChanged(object sender, EventArgs e)
        {
            if (m_gridWidth != splitContainer1.SplitterDistance && m_gridWidth > 0 && splitContainer1.Visible)
            {
                // Make sure the new distance is valid
                if (m_gridWidth > splitContainer1.Panel1MinSize &&
                   m_gridWidth < splitContainer1.Width - splitContainer1.Panel2MinSize)
                {
                    splitContainer1.SplitterDistance = m_gridWidth;
                }
            }
        }

        #endregion  // Construction

        public void WriteVisualizationImages(string basefilename)
        {
            m_geoViewer.WriteVisualizationImages(basefilename);
        }

        public void Screenshot(string filename)
        {
            // Always writes BMP data, whatever extension the file name has.
            m_geoViewer.DumpScreenshot(filename, System.Drawing.Imaging.ImageFormat.Bmp);
        }

        public void RotateGeometry(float x, float y, float z)
        {
            m_geoViewer.Rotate(x, y, z);
        }

        /// <summary>
        /// Marshals to the UI thread when needed, then selects the first enabled stage entry that
        /// matches. A stage that is missing or disabled leaves the selection as it is. The view
        /// model must already exist, so this needs InitializeContents to have run.
        /// </summary>
        public void SwitchPipelineStage(GeometryPipelineStage stage)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<GeometryPipelineStage>(SwitchPipelineStage), stage);
                return;
            }

            foreach (var i in m_pipelineViewModel.Stages)
            {
                if (stage == i.Stage && i.Enabled)
                {
                    m_pipelineViewModel.Selected = i;
                    break;
                }
            }
        }

        public void SetPositionIndex(int index)
        {
            return;
        }

        #region IControl implementation
        /// <summary>
        /// Builds per-capture state: the erg-to-state-block map, the grid column, combo choices
        /// restored from settings, the pipeline view model and the position-index controls. Throws
        /// GT.ManagedException when ergs and state blocks disagree in count or in association.
        /// </summary>
        void IControl.InitializeContents()
        {
            var stages = LiaisonsBase.MisterOfficer.GetShaderStageList();

            // No graphics API or vertex shaders
            var noAPI = !stages.Contains(Database.Liaisons.ShaderStage.VertexShader);
            var graph = true;

            if (!noAPI)
            {
                // Only the warning dialog is used here; the returned flag is ignored.
                CheckFrameAPISupport();
            }

            // Create a dictionary of erg ID to its state block
            var ergs = Main.Cutie.GetErgsWithState();
            var stateBlocks = Main.Cutie.GetStateBlocks();

            // Ergs and state blocks are paired by list position, so the counts must match before
            // pairing.
            if (ergs.Count != stateBlocks.Count)
            {
                //This should never happen but we should guard against it
                throw new GT.ManagedException(
                GT.MANAGED_ERROR_CLASS.FRAMEDB_LIAISON_TYPE_EXCEPTIONS,
                GT.MANAGED_RETURN.INVALID_LIAISON_OPERATION,
                "Mismatch between ergs with state and their state blocks");
            }

            // Pairs the i-th erg with the i-th state block. Dictionary.Add throws
            // ArgumentException if an erg ID repeats.
            for (var i = 0; i < ergs.Count; i++)
            {
                var id = ergs[i].Id;
                var stateBlock = stateBlocks[i];

                m_ergIdToStateBlock.Add(id, stateBlock);

                // Confirms the positional pairing: each erg's own liaison must name the block
                // found at the same index.
                if (ergs[i].MyLiaison.GetStateBlockAssociation() != stateBlock.Id)
                {
                    //This should never happen but we should guard against it
                    throw new GT.ManagedException(
                    GT.MANAGED_ERROR_CLASS.FRAMEDB_LIAISON_TYPE_EXCEPTIONS,
                    GT.MANAGED_RETURN.INVALID_LIAISON_OPERATION,
                    "Mismatch between state block reference and our master list");
                }
            }

            // The grid has a single column. Each cell holds the erg index as its Value and the erg
            // ID as its Tag.
            m_dgvErgs.Columns.Add(LocalizationStrings.Geometry_ColumnNameErg, LocalizationStrings.Geometry_ColumnNameErg);
            foreach (DataGridViewColumn column in m_dgvErgs.Columns)
            {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }

            cbCoordinateSystem.Items.Add(LocalizationStrings.Geometry_LeftHanded);
            cbCoordinateSystem.Items.Add(LocalizationStrings.Geometry_RightHanded);
            // Setting SelectedIndex raises SelectedIndexChanged, which pushes the mode to the
            // viewer. The handler casts the index to CoordinateSystem, so the item order must
            // follow that enum.
            cbCoordinateSystem.SelectedIndex = Properties.Settings.Default.GeometryTabCoordinateSystem;

            cbVisualizationMode.Items.Add(LocalizationStrings.Geometry_Wireframe);
            cbVisualizationMode.Items.Add(LocalizationStrings.Geometry_HiddenLine);
            cbVisualizationMode.Items.Add(LocalizationStrings.Geometry_Solid);
            cbVisualizationMode.Items.Add(LocalizationStrings.Geometry_PointCloud);
            cbVisualizationMode.Items.Add(LocalizationStrings.Geometry_StripColoring);
            // The five entries must stay in GeometryVisualization order, because the handler casts
            // the selected index directly to that enum.
            cbVisualizationMode.SelectedIndex = Properties.Settings.Default.GeometryTabVisualizationMode;

            cbCulling.Items.Add(LocalizationStrings.Geometry_CullNone);
            cbCulling.Items.Add(LocalizationStrings.Geometry_CullClockwise);
            cbCulling.Items.Add(LocalizationStrings.Geometry_CullCounterClockwise);
            // The entries must stay in CullMode order, because the handler casts the selected
            // index to that enum.
            cbCulling.SelectedIndex = Properties.Settings.Default.GeometryTabCulling;

            m_pipelineViewModel = new Framealyzer.MainWindow.Pipeline.StagesViewModel(Main.PipelineManager, stages, !noAPI, graph);
            if (noAPI)
            {
                elementHost1.Visible = false;
            }
            else
            {
                m_pipelineView.DataContext = m_pipelineViewModel;
            }

            // The position-index chooser is used only for OpenGL ES captures. For other APIs, a
            // row selection starts the load directly.
            m_useUserPositionIndex = Main.Cutie.GraphicsApi == GRAPHICS_API.OPENGL_ES;

            if (m_useUserPositionIndex)
            {
                // The handlers are attached here rather than in designer code, so that non-ES
                // captures never reload from this combo box.
                cbPositionIndex.SelectedValueChanged += cbPositionIndex_SelectedValueChanged;
                cbPositionIndex.Validating += cbPositionIndex_Validating;
                // The list stays empty until a row selection fills it through
                // UpdatePositionIndexOptions.
                EmptyPositionIndexOptions();
            }
            else
            {
                cbPositionIndex.Visible = false;
                labelPositionIndex.Visible = false;
            }
            // A dirty-liaison notification reloads the current selection through SomethingIsDirty.
            Main.Cutie.DirtyLiaisonsNotifications += SomethingIsDirty;
        }

        /// <summary>
        /// Releases the viewers and the pipeline processing. m_geoViewer and m_hexViewerPosition
        /// are null afterwards, so no display path may run after this.
        /// </summary>
        void IControl.DeleteContents()
        {
            m_geoViewer.Cleanup();
            m_geoViewer = null;
            m_hexViewerPosition.Dispose();
            m_hexViewerPosition = null;
            m_pipelineProcessing.Dispose();
        }
        #endregion

        //////////////////////////////////////////////////////////////////////
        // Overrides
        //////////////////////////////////////////////////////////////////////
        #region Overrides

        public void ErgSelectionChanged(
            List<ID> currentlyActive,
            List<ID> newlyActive,
            List<ID> newlyInactive
            )
        {
            // Rebuilds the grid from the active ergs while keeping the previous selection if it is
            // still active; otherwise it selects the first row. The position index is editable
            // only while some erg is active.
            cbPositionIndex.Enabled = (currentlyActive.Count > 0);

            // Check if what we are currently viewing is still active
            bool stillActive = false;

            // The selected row's Tag carries the erg ID; ID.ZERO stands for no selection.
            ID selectedErgID = (m_dgvErgs.SelectedRows.Count > 0 ?
                                   (ID)m_dgvErgs.SelectedRows[0].Cells[0].Tag
                                : ID.ZERO);

            if (selectedErgID != ID.ZERO)
            {
                stillActive = currentlyActive.Contains(selectedErgID);
            }

            // The selection handler is detached while rows are cleared and added, so the
            // intermediate selections do not start loads.
            m_dgvErgs.SelectionChanged -= m_dgvErgs_SelectionChanged;
            m_dgvErgs.Rows.Clear();

            foreach (ID id in currentlyActive)
            {
                // Ergs whose call subtype is shader manipulation, set render target or draw
                // indirect get no row, and neither do ergs without a state block.
                var unsupportedCall =
                    (((Erg)Main.Cutie.GetErgById(id)).MyLiaison.GetCallSubType() == CALL_SUB_TYPE.SHADER_MANIPULATION);
                var clearCall =
                    (((Erg)Main.Cutie.GetErgById(id)).MyLiaison.GetCallSubType() == CALL_SUB_TYPE.SET_RENDER_TARGET);
                var drawIndirect =
                    (((Erg)Main.Cutie.GetErgById(id)).MyLiaison.GetCallSubType() == CALL_SUB_TYPE.DRAW_INDIRECT);

                StateBlock sb;
                if (!unsupportedCall && !clearCall && !drawIndirect && m_ergIdToStateBlock.TryGetValue(id, out sb))
                {
                    DataGridViewRow newRow = new DataGridViewRow();
                    newRow.CreateCells(m_dgvErgs);
                    newRow.Cells[0].Value = Main.Cutie.GetErgIndexById(id);
                    newRow.Cells[0].Tag = id;

                    // Don't select additional ergs if we are already displaying the same as what is selected
                    int rowIndex = m_dgvErgs.Rows.Add(newRow);
                    // Re-selects the row of the erg already on display, so that an unchanged
                    // selection keeps its current view.
                    if (id == selectedErgID)
                    {
                        m_dgvErgs.Rows[rowIndex].Selected = true;
                    }
                }
            }

            // Row 0 is deselected while the handler is detached. Selecting it again below, with
            // the handler attached, then raises SelectionChanged and starts a load. When the old
            // erg is still active, no event fires and the view stays as it was.
            if (!stillActive && m_dgvErgs.Rows.Count > 0)
            {
                m_dgvErgs.Rows[0].Selected = false;
            }

            m_dgvErgs.SelectionChanged += m_dgvErgs_SelectionChanged;

            // Now, update the UI for what we want to display
            if (m_dgvErgs.Rows.Count > 0)
            {
                if (!stillActive && m_dgvErgs.Rows.Count > 0)
                {
                    m_dgvErgs.Rows[0].Selected = true;
                }

                // Fits the grid to its widest cell plus a scroll bar, for example 40 + 17 = 57
                // pixels. The value is applied only when the splitter is visible and within range,
                // but it is always stored for splitContainer1_VisibleChanged.
                int width = m_dgvErgs.Columns[0].GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, true) +
                                SystemInformation.VerticalScrollBarWidth;

                if (splitContainer1.Visible)
                {
                    // Make sure the new distance is valid
                    if (width > splitContainer1.Panel1MinSize &&
                       width < splitContainer1.Width - splitContainer1.Panel2MinSize)
                    {
                        splitContainer1.SplitterDistance = width;
                    }
                }
                m_gridWidth = width;

                // Add a context menu so that the user can adjust which erg is selected
                if (m_dgvErgs.Rows.Count > 1)
                {
                    for (int i = 0; i < m_dgvErgs.RowCount; ++i)
                    {
                        m_dgvErgs.Rows[i].ContextMenuStrip = m_contextMenu;
                    }
                }
            }
            else
            {
                // With no eligible erg, all three views are cleared and the stage bar is told that
                // no erg is selected.
                ClearDisplay();
                m_pipelineViewModel.UpdateForErg(ID.ZERO, null);
            }
        }
        #endregion

        //////////////////////////////////////////////////////////////////////
        // Introspection
        //////////////////////////////////////////////////////////////////////
        #region Helper functions

        void SomethingIsDirty()
        {
            // Can be raised off the UI thread, so the reload is posted to the UI thread.
            BeginInvoke(new VoidCallback(StartLoadingCurrentSelection));
        }

        /// <summary>
        /// Stores the new stage, then clears the display or shows the loading text. RefreshGeometry
        /// then re-processes the already-loaded m_currentData without fetching from the capture
        /// again.
        /// </summary>
        void PipelineManager_StageChanged(object sender, SelectionChangedEventArgs<GeometryPipelineStage> e)
        {
            m_currentStage = e.NewSelection;

            if (m_currentStage == GeometryPipelineStage.None)
            {
                ClearDisplay();
            }
            else
            {
                IndicateWeAreBusy();
            }
            RefreshGeometry();
        }

        // Clears the position/extents text fields.
        // Must be called from the UI thread.
        void IndicateWeAreBusy()
        {
            ClearDisplay();
            richTextMetadata.Text = "Loading...";
        }

        /// <summary>
        /// Runs on the UI thread; worker paths reach it only through BeginInvoke.
        /// </summary>
        void SetErrorMessage(string errorString)
        {
            richTextMetadata.Text = errorString;
        }

        // Called from a worker thread
        void GeometryLoaded(PipelineGeometryLoader pipelineLoader)
        {
            // Runs on the refresh worker under m_refreshLock for the input-assembler stage. It
            // decodes each vertex position into four floats, gives them to the 3D viewer and posts
            // the metadata and hex update to the UI thread.
            GeometryLoader loader = pipelineLoader.GeometryLoader;

            // Check for failure first.
            if (loader.VertexData == null)
            {
                // Missing vertex data means the load failed: the display is cleared, and the
                // loader's error text is shown if it has one.
                BeginInvoke(new VoidCallback(ClearDisplay));

                if (loader.ErrorString != null)
                {
                    BeginInvoke(new Action<string>(SetErrorMessage), loader.ErrorString);
                }

                return;
            }

            // -------------------------------------------------
            // Transfer buffer data to geometry viewer

            byte[] rawVertexData = loader.VertexData;
            uint vertexStride = loader.VertexStride;
            uint positionOffset = loader.PositionOffset;
            // The vertex count is the byte length divided by the stride, with any remainder
            // dropped. For example, 100 bytes at stride 24 gives 4 vertices and ignores the last 4
            // bytes.
            uint inputNumVerticies = (uint)loader.VertexData.Length / vertexStride;

            // Store all the converted position data as floats.
            float[] outputPositions = new float[inputNumVerticies * 4]; // Often 4, which we keep to handle vertex subsets. 
            // Four channels of four bytes each make 16 bytes per vertex, which matches the 16-byte
            // hex viewer row set in SetMetadata.
            byte[] bytesForHVPanel = new byte [inputNumVerticies * 4 * 4]; // Always the correct size, for display.
            PixelConverter positionConverter = loader.PositionConverter;
            var positionSizeInBytes = positionConverter.SizeInBytes();
            var inputPositionBytes = new List<byte>();

            // Convert each incoming vertex position value separately (inefficient code)
            for (uint i = 0; i < inputNumVerticies; i++)
            {
                // Vertex i's position starts at i times the stride plus the offset. For example,
                // with stride 32 and offset 12, vertex 2 starts at byte 76.
                var inputPositionOffset = i * vertexStride + positionOffset;
                inputPositionBytes.Clear();

                for (var j = 0; j < positionSizeInBytes; j++)
                    inputPositionBytes.Add(rawVertexData[inputPositionOffset + j]);

                // Decodes one element. Only the first four channels of the result are copied into
                // the vertex's slot, i * 4.
                PixelConverter.PixelColor[] convertedPositions = positionConverter.Convert(inputPositionBytes, 1);

                System.Array.Copy(convertedPositions[0].channels, 0, outputPositions, i * 4, 4);

                // Output to HexViewer
                for (int channel = 0; channel < 4; channel++)
                {
                    // Each float is written as its BitConverter bytes at (i*4+channel)*4. For
                    // example, vertex 1, channel 2 lands at byte 24.
                    var positionValueBytes = BitConverter.GetBytes(convertedPositions[0].channels[channel]);
                    positionValueBytes.CopyTo(bytesForHVPanel, (i * 4 + channel) * 4);
                }

            }

            // Make sure we are still the active request
            int requestNumber = ((GeometryRequest)pipelineLoader.LoadingInfo).requestNumber;
            if (requestNumber != m_currentRequest)
                return;

            // The viewer is set from the worker thread, and its bounds are read back afterwards so
            // the metadata shows the extents of these positions.
            m_geoViewer.SetVertexPositions(outputPositions, loader.IndexData, loader.VertexIndicesReferenced,
                            loader.Topology);

            // -------------------------------------------------
            // Generate Metadata panel in UI thread

            BeginInvoke(new Action<Byte[], GeometryLoader, Vector, Vector>(HandlePositionDataLoaded),
                            bytesForHVPanel,
                            loader,
                            m_geoViewer.GetMinimumBounds(),
                            m_geoViewer.GetMaximumBounds() );
        }

        /// <summary>
        /// Runs on the UI thread. It builds the input-assembler summary line from the loader's
        /// summary data, then hands the text and hex bytes to SetMetadata.
        /// </summary>
        void HandlePositionDataLoaded(Byte[] rawData, GeometryLoader loaderObject, Vector boundsMinimum, Vector boundsMaximum)
        {
            Database.Liaisons.GeometryLoader.SummaryDataStruct summaryData = loaderObject.SummaryData;
            byte[] rawVertexData = loaderObject.VertexData;
            uint vertexStride = loaderObject.VertexStride;
            uint positionOffset = loaderObject.PositionOffset;
            PixelConverter positionConverter = loaderObject.PositionConverter;
            uint inputNumVerticies = (uint)loaderObject.VertexData.Length / vertexStride;
            // Counts the distinct vertices the indices reference, which can be fewer than the
            // vertices in the buffer.
            uint indexedVertices = (uint)loaderObject.VertexIndicesReferenced.Length;

            string topology = (summaryData.Topology).ToString();

            // Patch-list topologies are named by their distance from PATCH_LIST_1_CP. A value one
            // above it gives "PatchList_1_ControlPoint", and larger counts add the plural s.
            if (summaryData.Topology >= Topology.PATCH_LIST_1_CP)
            {
                var patchCount = (int)summaryData.Topology - (int)Topology.PATCH_LIST_1_CP;
                topology = (string.Format("PatchList_{0}_ControlPoint{1}", 
                                          patchCount,
                                          patchCount == 1 ? "" : "s"));
            }

            // Each label is followed by ": {n}". SetMetadata later finds the same label strings to
            // bold them.
            string baseSummary = LocalizationStrings.Geometry_DrawCallType + ": {0}  " +
                                 LocalizationStrings.Geometry_Topology + ": {1}  " +
                                 LocalizationStrings.Geometry_InputPrimitiveCount + ": {2}  "  +
                                 LocalizationStrings.Geometry_OutputPrimitiveCount + ": {3}  "  +
                                 LocalizationStrings.Geometry_VertexFormat + ": {4}  "  +
                                 LocalizationStrings.Geometry_IndexBufferOffset + ": {5}  "  +
                                 LocalizationStrings.Geometry_IndexBufferSize + ": {6}  " +
                                 LocalizationStrings.Geometry_NumberVerticesReferenced + ": {7}  ";

            string dataRow = String.Format(baseSummary,
                               summaryData.DrawCallString, topology, summaryData.InputPrimitiveCount, summaryData.OutputPrimitiveCount,
                               summaryData.vertexFormat, summaryData.indexBufferOffset, summaryData.NumberOfIndices, indexedVertices);

            string extents = GenerateMetadataBounds(boundsMinimum, boundsMaximum);

            SetMetadata(dataRow + extents, rawData);
        }

        /// <summary>
        /// Runs on the UI thread for stages after input assembly. The vertex count per primitive
        /// comes from the topology; other topologies keep an empty name and a count of 1.
        /// </summary>
        private void HandleTransformedDataLoaded(Byte[] rawPositionData, ThreeD.Topology topology, uint register,
                                                 ThreeD.Vector boundsMinimum, ThreeD.Vector boundsMaximum)
        {
            // topology
            string topo = "";
            int stride = 1;
            switch (topology)
            {
                case ThreeD.Topology.POINT_LIST:
                    topo = "Points";
                    stride = 1;
                    break;
                case ThreeD.Topology.LINE_LIST:
                    topo = "Lines";
                    stride = 2;
                    break;
                case ThreeD.Topology.TRIANGLE_LIST:
                    topo = "Triangles";
                    stride = 3;
                    break;
            }

            // the amount of output verticies
            int outputVerticies = rawPositionData.Length / (stride * 4 * 4);

            // baseline summary.    
            string dataRow = String.Format(LocalizationStrings.Geometry_Topology + ": {0}  " +
                                           LocalizationStrings.Geometry_OutputPrimitiveCount + ": {1}  " +
                                           LocalizationStrings.Geometry_PositionRegister + ": {2}  ",
                                           topo, outputVerticies, register);

            string extents = GenerateMetadataBounds(boundsMinimum, boundsMaximum);
            SetMetadata(dataRow + extents, rawPositionData);
        }

        /// <summary>
        /// Shows min-to-max extents for X, Y, Z and W, rounded to at most two decimals (3.14159
        /// shows as "3.14", 2.0 as "2"). If either bound is null, the Empty text is shown instead.
        /// </summary>
        static string GenerateMetadataBounds(Vector boundsMinimum, Vector boundsMaximum)
        {

            string bounds;
            if (boundsMinimum != null && boundsMaximum != null)
            {
                string extent = LocalizationStrings.Geometry_Extents + " " +
                                LocalizationStrings.Geometry_X + ": {0:0.##} to {1:0.##} " +
                                LocalizationStrings.Geometry_Y + ": {2:0.##} to {3:0.##} " +
                                LocalizationStrings.Geometry_Z + ": {4:0.##} to {5:0.##} " +
                                LocalizationStrings.Geometry_W + ": {6:0.##} to {7:0.##}";
                bounds = String.Format(extent,
                                boundsMinimum.X, boundsMaximum.X,
                                boundsMinimum.Y, boundsMaximum.Y,
                                boundsMinimum.Z, boundsMaximum.Z,
                                boundsMinimum.W, boundsMaximum.W);
            }
            else
            {
                bounds = LocalizationStrings.Geometry_Extents + ": " + LocalizationStrings.Geometry_Empty;
            }
            return bounds;
        }

        /// <summary>
        /// Replaces the metadata text, bolds the known labels and loads the position bytes into the
        /// hex viewer as float vectors.
        /// </summary>
        void SetMetadata(string text, byte[] rawPositionData)
        {
            // meta data
            richTextMetadata.Text = text;

            // bold the labels
            var labels = new List<string>
            {
                LocalizationStrings.Geometry_DrawCallType,
                LocalizationStrings.Geometry_Topology,
                LocalizationStrings.Geometry_InputPrimitiveCount,
                LocalizationStrings.Geometry_OutputPrimitiveCount,
                LocalizationStrings.Geometry_VertexFormat,
                LocalizationStrings.Geometry_IndexBufferOffset,
                LocalizationStrings.Geometry_IndexBufferSize,
                LocalizationStrings.Geometry_NumberVerticesReferenced,
                LocalizationStrings.Geometry_PositionRegister,
                LocalizationStrings.Geometry_Extents,
                LocalizationStrings.Geometry_X,
                LocalizationStrings.Geometry_Y,
                LocalizationStrings.Geometry_Z,
                LocalizationStrings.Geometry_W
            };

            // Find selects the first case-sensitive match of each label, and setting SelectionFont
            // bolds that selection. The font is disposed once every label has been styled.
            using (var boldFont = new Font(richTextMetadata.Font.ToString(), 9f, FontStyle.Bold))
            {
                foreach (var label in labels)
                {
                    richTextMetadata.Find(label, RichTextBoxFinds.MatchCase);
                    richTextMetadata.SelectionFont = boldFont;
                }
            }

            // hexviewer
            var di = new HexViewer.DisplayInfo();
            di.Data = rawPositionData;
            // A stride of 16 bytes puts one XYZW float vector on each row, matching the layout
            // built in GeometryLoaded.
            di.Stride = 16;
            di.Display = HexViewer.DisplayType.F32;

            di.ShowRawBytes = false;
            di.ShowColumnHeadersAsXYZW = true;
            di.UseRowNumberInsteadOfByteLocation = true;

            m_hexViewerPosition.ShowData(di);
        }


        /// <summary>
        /// On OpenGL ES this only refills the position-index choices. The load then comes from
        /// cbPositionIndex_SelectedValueChanged as the rebuilt list gets a selection. For other
        /// APIs it loads directly.
        /// </summary>
        void m_dgvErgs_SelectionChanged(object sender, EventArgs e)
        {
            if (m_useUserPositionIndex)
            {
                if (m_dgvErgs.SelectedRows.Count > 0)
                {
                    var id = (ID)m_dgvErgs.SelectedRows[0].Cells[0].Tag;

                    StateBlock sb;
                    if (m_ergIdToStateBlock.TryGetValue(id, out sb))
                    {
                        UpdatePositionIndexOptions(sb);
                    }
                }
            }
            else
            {
                StartLoadingCurrentSelection();
            }
        }

        /// <summary>
        /// Runs on the UI thread. It shows the busy state, drops the cached result, cancels the
        /// running load and queues a new numbered request, then updates the stage bar for the erg.
        /// </summary>
        void StartLoadingCurrentSelection()
        {
            IndicateWeAreBusy();
            m_currentData = null;

            if (m_dgvErgs.SelectedRows.Count > 0)
            {
                var id = (ID)m_dgvErgs.SelectedRows[0].Cells[0].Tag;

                StateBlock sb;
                if (m_ergIdToStateBlock.TryGetValue(id, out sb))
                {
                    if (m_currentLoadOperation != null)
                        m_currentLoadOperation.Cancel();

                    // Queue the work.
                    GeometryRequest geometryLoader = new GeometryRequest();
                    geometryLoader.ergId = id;
                    geometryLoader.stateBlock = sb;
                    geometryLoader.positionIndex = GetPositionIndexFromUI();
                    // The increment happens before the assignment, so this request carries the new
                    // counter value. Every earlier request in flight now fails its request-number
                    // checks.
                    geometryLoader.requestNumber = ++m_currentRequest;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(worker_DoWork), geometryLoader);

                    m_pipelineViewModel.UpdateForErg(id, sb);
                }
            }
            else
            {
                m_pipelineViewModel.UpdateForErg(ID.ZERO, null);
            }
        }

        /// <summary>
        /// Returns 0 while the list is empty. Otherwise it unboxes the selected item, which
        /// UpdatePositionIndexOptions adds as a boxed int.
        /// </summary>
        uint GetPositionIndexFromUI()
        {
            int posIndex = 0;
            if (cbPositionIndex.Items.Count > 0)
            {
                posIndex = (int)cbPositionIndex.SelectedItem;
            }
            return (uint)posIndex;
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            m_geoViewer.ResetTransform(true);
        }

        private void cbCoordinateSystem_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The index is cast straight to the enum, so it depends on the item order set in
            // InitializeContents.
            var coordsys = (CoordinateSystem)cbCoordinateSystem.SelectedIndex;
            m_geoViewer.SetCoordinateSystem(coordsys);

            Properties.Settings.Default.GeometryTabCoordinateSystem = cbCoordinateSystem.SelectedIndex;
            Properties.Settings.Default.Save();
        }

        private void cbVisualizationMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            var mode = (GeometryVisualization)cbVisualizationMode.SelectedIndex;
            m_geoViewer.SetVisualizationMode(mode);

            Properties.Settings.Default.GeometryTabVisualizationMode = cbVisualizationMode.SelectedIndex;
            Properties.Settings.Default.Save();
        }

        private void checkBoxShowDataViewer_CheckedChanged(object sender, EventArgs e)
        {
            CollapsePanelsAsNeeded();
            Properties.Settings.Default.GeometryTabShowDataViewer = checkBoxShowDataViewer.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Hiding the data viewer collapses splitContainer2's first panel, which holds the hex
        /// viewer.
        /// </summary>
        private void CollapsePanelsAsNeeded()
        {
            splitContainer2.Panel1Collapsed = !(checkBoxShowDataViewer.Checked);
        }

        private void cbCulling_SelectedIndexChanged(object sender, EventArgs e)
        {
            var culling = (CullMode)cbCulling.SelectedIndex;
            m_geoViewer.SetCullMode(culling);
            // The culling choice is written to the settings object without Save, so it persists
            // only when another handler saves.
            Properties.Settings.Default.GeometryTabCulling = cbCulling.SelectedIndex;
        }

        /// <summary>
        /// Remembers the row under the mouse, so that the context menu command acts on the row that
        /// was right-clicked.
        /// </summary>
        private void DataGridViewCellMouseEnter(object sender, DataGridViewCellEventArgs location)
        {
            m_currentMouseRow = location.RowIndex;
        }

        /// <summary>
        /// Makes the remembered row current and asks the erg manager to make that erg the only
        /// active one.
        /// </summary>
        private void OnContextMenuSelectErg(object sender, EventArgs e)
        {
            m_dgvErgs.CurrentCell = m_dgvErgs.Rows[m_currentMouseRow].Cells[0];

            // Flip the selected erg on
            var id = (ID)m_dgvErgs.CurrentCell.Tag;
            var ids = new List<ID>();
            ids.Add(id);

            Main.ErgManager.SetActive(ids);
        }

        void cbPositionIndex_SelectedValueChanged(object sender, EventArgs e)
        {
            StartLoadingCurrentSelection();
        }

        void cbPositionIndex_Validating(object sender, CancelEventArgs e)
        {
        }

        //////////////////////////////////////////////////////////////////////
        // Position Index cb functions
        //////////////////////////////////////////////////////////////////////
        #region Position Index ComboBox Functions

        private void ClearDisplay()
        {
            // Empties all three views; the 3D viewer gets null arrays and an undefined topology.
            m_hexViewerPosition.ShowData(null);
            richTextMetadata.Text = "";
            m_geoViewer.SetVertexPositions(null, null, null, Topology.UNDEFINED);
        }

        /// <summary>
        /// Rebuilds the position-index list from the state block's attribute-slot bitmask, one
        /// entry per set bit. For example, mask 0x15 gives 0, 2 and 4. The previous choice is kept
        /// if it is still listed, otherwise the first entry is chosen; a zero mask yields the
        /// single entry 0.
        /// </summary>
        private void UpdatePositionIndexOptions(StateBlock sb)
        {
            // Save the currently-selected one so we can restore it
            int selected = cbPositionIndex.SelectedItem as int? ?? -1;

            // Repopulate the UI
            cbPositionIndex.Items.Clear();
            var mask = sb.MyLiaison.GetValidVertexAttributeSlots();
            Main.Cutie.DebugSpew(DebugCategory.INFORMATIONAL_MESSAGE, "Valid attribute slot mask is 0x{0:X}", mask);
            if (mask != 0)
            {
                uint index = 0;
                // Shifts the mask right until it is empty, while index counts the bit positions
                // passed.
                for (var i = mask; i != 0; i = (i >> 1))
                {
                    if ((i & 1) != 0)
                    {
                        cbPositionIndex.Items.Add((int)index);

                        // If this was the selected index, restore the selection as best we can
                        if ((int)index == selected)
                            cbPositionIndex.SelectedIndex = cbPositionIndex.Items.Count - 1;
                    }
                    ++index;
                }
            }
            else
            {
                // Default to index 0;
                cbPositionIndex.Items.Add(0);
            }

            // If nobody is selected, select the first
            if (cbPositionIndex.SelectedIndex < 0)
                cbPositionIndex.SelectedIndex = 0;
        }

        void EmptyPositionIndexOptions()
        {
            cbPositionIndex.Items.Clear();
        }

        #endregion

        /// <summary>
        /// Runs on the thread pool. It drops requests superseded before they start and begins the
        /// pipeline load with PipelineGeometryLoaded as its callback. The handle it stores lets the
        /// next selection cancel the load.
        /// </summary>
        void worker_DoWork(object obj)
        {
            GeometryRequest loadRequest = obj as GeometryRequest;
            if (loadRequest != null)
            {
                // Bail if we aren't the active load operation
                if (loadRequest.requestNumber != m_currentRequest)
                    return;

                m_currentLoadOperation =
                    LiaisonsBase.MisterOfficer.
                                    SudoLoadMePipelineGeometry(
                                        loadRequest,
                                        PipelineGeometryLoaded);
            }
        }

        /// <summary>
        /// Loader callback. It drops superseded results and keeps the current one in m_currentData,
        /// so that later stage changes can re-render it without reloading.
        /// </summary>
        void PipelineGeometryLoaded(PipelineGeometryLoader pipelineGeometryLoader)
        {
            // Bail if we aren't the active load operation
            int requestNumber = ((GeometryRequest)pipelineGeometryLoader.LoadingInfo).requestNumber;
            if (requestNumber != m_currentRequest)
                return;

            m_currentData = pipelineGeometryLoader;

            RefreshGeometry();
        }

        void RefreshGeometry()
        {
            // Copies the volatile field into a local once, so that the null check and the queued
            // work use the same reference.
            PipelineGeometryLoader data = m_currentData;
            if (data == null)
                return;

            // Queue the work.
            ThreadPool.QueueUserWorkItem(new WaitCallback(WorkerRefreshGeometry), data);
        }

        /// <summary>
        /// Holds m_refreshLock for the whole body. Input-assembler data goes to GeometryLoaded, and
        /// later stages are run through m_pipelineProcessing.
        /// </summary>
        void WorkerRefreshGeometry(object obj)
        {
            PipelineGeometryLoader pipelineData = (PipelineGeometryLoader)obj;

            lock (m_refreshLock)
            {
                if (m_currentStage != GeometryPipelineStage.IA)
                {
                    m_pipelineProcessing.PipelineGeometryLoaded(pipelineData);
                    // The order matters: the data is fed in first, then the output stage is set,
                    // then Process runs on both.
                    m_pipelineProcessing.SetOutputStage(m_currentStage);
                    var processResult = m_pipelineProcessing.Process();

                    // Make sure we are still the active request
                    int requestNumber = ((GeometryRequest)pipelineData.LoadingInfo).requestNumber;
                    // Process can take a while, so a newer request is checked for before the
                    // viewer is written.
                    if (requestNumber != m_currentRequest)
                        return;

                    if (processResult != null)
                    {
                        m_geoViewer.SetVertexPositions(processResult.TransformedData,
                                                       processResult.Indices,
                                                       processResult.UniqueIndices,
                                                       processResult.Topology);
                        BeginInvoke(new Action<byte[], ThreeD.Topology, uint, ThreeD.Vector, ThreeD.Vector>(HandleTransformedDataLoaded),
                                    processResult.CoordsRaw,
                                    processResult.Topology,
                                    processResult.Register,
                                    m_geoViewer.GetMinimumBounds(),
                                    m_geoViewer.GetMaximumBounds());
                    }
                    else
                    {
                        // A null processing result means no position output was found for the
                        // stage, and the user is told so.
                        BeginInvoke(new Action<string>(SetErrorMessage),
                            "Frame Analyzer did not find any position data.");
                    }
                }
                else
                {
                    GeometryLoaded(pipelineData);
                }
            }
        }

        /// <summary>
        /// Compares the capture's DirectX feature level with the local hardware. It warns when the
        /// capture is above 10.0 on hardware below 10_0, or above 10.1 on hardware below 11_0. For
        /// example, an 11.0 capture on 10_1 hardware meets the second condition.
        /// </summary>
        private bool CheckFrameAPISupport()
        {
            var captureFeatureLevel = MrsCutie.GraphicsDXFeatureLevel;
            if (captureFeatureLevel > GRAPHICS_DX_VERSION.GRAPHICS_DX_10_0 && m_localHWSupportVersion < ThreeD.ThreeDFeatureLevel.Level10_0 ||
                captureFeatureLevel > GRAPHICS_DX_VERSION.GRAPHICS_DX_10_1 && m_localHWSupportVersion < ThreeD.ThreeDFeatureLevel.Level11_0)
            {
                // The warning is skipped only when test mode and the quiet launch flag are both
                // set.
                if (!Main.TestMode || !Program.LaunchArgs.quiet)   // Disabled during non-interactive testing
                {
                    System.Windows.Forms.MessageBox.Show(LocalizationStrings.Geometry_LameClientHWWarning,
                        LocalizationStrings.Geometry_Warning);
                }
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Disposes the designer component container when disposing, then lets the base class
        /// release the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer layout. The erg grid sits left of splitContainer1, and the right side splits
        /// into the viewer area above the metadata text. splitContainer2's first panel stays empty
        /// for the hex viewer, and its second holds the 3D panel and the bottom toolbar. panel2 is
        /// the top bar and the element host is docked at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.m_dgvErgs = new System.Windows.Forms.DataGridView();
            this.splitContainer5 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.cbVisualizationMode = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnReset = new System.Windows.Forms.Button();
            this.cbCulling = new System.Windows.Forms.ComboBox();
            this.labelMode = new System.Windows.Forms.Label();
            this.cbCoordinateSystem = new System.Windows.Forms.ComboBox();
            this.labelCoordinateSystem = new System.Windows.Forms.Label();
            this.richTextMetadata = new System.Windows.Forms.RichTextBox();
            this.checkBoxShowDataViewer = new System.Windows.Forms.CheckBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.labelPositionIndex = new System.Windows.Forms.Label();
            this.cbPositionIndex = new System.Windows.Forms.ComboBox();
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_dgvErgs)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer5)).BeginInit();
            this.splitContainer5.Panel1.SuspendLayout();
            this.splitContainer5.Panel2.SuspendLayout();
            this.splitContainer5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 24);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.m_dgvErgs);
            this.splitContainer1.Panel1MinSize = 45;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.splitContainer5);
            this.splitContainer1.Panel2MinSize = 200;
            this.splitContainer1.Size = new System.Drawing.Size(1000, 749);
            this.splitContainer1.SplitterDistance = 52;
            this.splitContainer1.TabIndex = 3;
            // 
            // m_dgvErgs
            // 
            this.m_dgvErgs.AllowUserToAddRows = false;
            this.m_dgvErgs.AllowUserToDeleteRows = false;
            this.m_dgvErgs.AllowUserToResizeRows = false;
            this.m_dgvErgs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_dgvErgs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_dgvErgs.Location = new System.Drawing.Point(0, 0);
            this.m_dgvErgs.MultiSelect = false;
            this.m_dgvErgs.Name = "m_dgvErgs";
            this.m_dgvErgs.ReadOnly = true;
            this.m_dgvErgs.RowHeadersVisible = false;
            this.m_dgvErgs.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.m_dgvErgs.Size = new System.Drawing.Size(52, 749);
            this.m_dgvErgs.TabIndex = 0;
            this.m_dgvErgs.CellMouseEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.DataGridViewCellMouseEnter);
            this.m_dgvErgs.SelectionChanged += new System.EventHandler(this.m_dgvErgs_SelectionChanged);
            // 
            // splitContainer5
            // 
            this.splitContainer5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer5.Location = new System.Drawing.Point(0, 0);
            this.splitContainer5.Name = "splitContainer5";
            this.splitContainer5.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer5.Panel1
            // 
            this.splitContainer5.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer5.Panel2
            // 
            this.splitContainer5.Panel2.Controls.Add(this.richTextMetadata);
            this.splitContainer5.Size = new System.Drawing.Size(944, 749);
            this.splitContainer5.SplitterDistance = 659;
            this.splitContainer5.TabIndex = 0;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Panel1MinSize = 1;
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.panel1);
            this.splitContainer2.Panel2.Controls.Add(this.panel3);
            this.splitContainer2.Panel2MinSize = 1;
            this.splitContainer2.Size = new System.Drawing.Size(944, 659);
            this.splitContainer2.SplitterDistance = 350;
            this.splitContainer2.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.MinimumSize = new System.Drawing.Size(1, 1);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(590, 634);
            this.panel1.TabIndex = 5;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.cbVisualizationMode);
            this.panel3.Controls.Add(this.label1);
            this.panel3.Controls.Add(this.btnReset);
            this.panel3.Controls.Add(this.cbCulling);
            this.panel3.Controls.Add(this.labelMode);
            this.panel3.Controls.Add(this.cbCoordinateSystem);
            this.panel3.Controls.Add(this.labelCoordinateSystem);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel3.Location = new System.Drawing.Point(0, 634);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(590, 25);
            this.panel3.TabIndex = 8;
            // 
            // cbVisualizationMode
            // 
            this.cbVisualizationMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cbVisualizationMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbVisualizationMode.FormattingEnabled = true;
            this.cbVisualizationMode.Location = new System.Drawing.Point(501, 4);
            this.cbVisualizationMode.Name = "cbVisualizationMode";
            this.cbVisualizationMode.Size = new System.Drawing.Size(88, 21);
            this.cbVisualizationMode.TabIndex = 4;
            this.cbVisualizationMode.SelectedIndexChanged += new System.EventHandler(this.cbVisualizationMode_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(141, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(27, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Cull:";
            // 
            // btnReset
            // 
            this.btnReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnReset.Location = new System.Drawing.Point(2, 2);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(57, 23);
            this.btnReset.TabIndex = 0;
            this.btnReset.Text = "Reset";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // cbCulling
            // 
            this.cbCulling.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cbCulling.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCulling.FormattingEnabled = true;
            this.cbCulling.Location = new System.Drawing.Point(174, 4);
            this.cbCulling.Name = "cbCulling";
            this.cbCulling.Size = new System.Drawing.Size(112, 21);
            this.cbCulling.TabIndex = 7;
            this.cbCulling.SelectedIndexChanged += new System.EventHandler(this.cbCulling_SelectedIndexChanged);
            // 
            // labelMode
            // 
            this.labelMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelMode.AutoSize = true;
            this.labelMode.Location = new System.Drawing.Point(458, 7);
            this.labelMode.Name = "labelMode";
            this.labelMode.Size = new System.Drawing.Size(37, 13);
            this.labelMode.TabIndex = 3;
            this.labelMode.Text = "Mode:";
            // 
            // cbCoordinateSystem
            // 
            this.cbCoordinateSystem.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cbCoordinateSystem.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCoordinateSystem.FormattingEnabled = true;
            this.cbCoordinateSystem.Location = new System.Drawing.Point(364, 4);
            this.cbCoordinateSystem.Name = "cbCoordinateSystem";
            this.cbCoordinateSystem.Size = new System.Drawing.Size(88, 21);
            this.cbCoordinateSystem.TabIndex = 2;
            this.cbCoordinateSystem.SelectedIndexChanged += new System.EventHandler(this.cbCoordinateSystem_SelectedIndexChanged);
            // 
            // labelCoordinateSystem
            // 
            this.labelCoordinateSystem.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelCoordinateSystem.AutoSize = true;
            this.labelCoordinateSystem.Location = new System.Drawing.Point(292, 7);
            this.labelCoordinateSystem.Name = "labelCoordinateSystem";
            this.labelCoordinateSystem.Size = new System.Drawing.Size(66, 13);
            this.labelCoordinateSystem.TabIndex = 1;
            this.labelCoordinateSystem.Text = "Coordinates:";
            // 
            // richTextMetadata
            // 
            this.richTextMetadata.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextMetadata.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextMetadata.Location = new System.Drawing.Point(0, 0);
            this.richTextMetadata.Name = "richTextMetadata";
            this.richTextMetadata.ReadOnly = true;
            this.richTextMetadata.Size = new System.Drawing.Size(944, 86);
            this.richTextMetadata.TabIndex = 0;
            this.richTextMetadata.Text = "";
            // 
            // checkBoxShowDataViewer
            // 
            this.checkBoxShowDataViewer.AutoSize = true;
            this.checkBoxShowDataViewer.Dock = System.Windows.Forms.DockStyle.Right;
            this.checkBoxShowDataViewer.Location = new System.Drawing.Point(886, 0);
            this.checkBoxShowDataViewer.Name = "checkBoxShowDataViewer";
            this.checkBoxShowDataViewer.Size = new System.Drawing.Size(114, 24);
            this.checkBoxShowDataViewer.TabIndex = 1;
            this.checkBoxShowDataViewer.Text = "Show Data Viewer";
            this.checkBoxShowDataViewer.UseVisualStyleBackColor = true;
            this.checkBoxShowDataViewer.CheckedChanged += new System.EventHandler(this.checkBoxShowDataViewer_CheckedChanged);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.labelPositionIndex);
            this.panel2.Controls.Add(this.cbPositionIndex);
            this.panel2.Controls.Add(this.checkBoxShowDataViewer);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1000, 24);
            this.panel2.TabIndex = 4;
            // 
            // labelPositionIndex
            // 
            this.labelPositionIndex.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelPositionIndex.AutoSize = true;
            this.labelPositionIndex.Location = new System.Drawing.Point(744, 5);
            this.labelPositionIndex.Name = "labelPositionIndex";
            this.labelPositionIndex.Size = new System.Drawing.Size(76, 13);
            this.labelPositionIndex.TabIndex = 3;
            this.labelPositionIndex.Text = "Position Index:";
            // 
            // cbPositionIndex
            // 
            this.cbPositionIndex.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbPositionIndex.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPositionIndex.Enabled = false;
            this.cbPositionIndex.FormattingEnabled = true;
            this.cbPositionIndex.Location = new System.Drawing.Point(824, 0);
            this.cbPositionIndex.Name = "cbPositionIndex";
            this.cbPositionIndex.Size = new System.Drawing.Size(49, 21);
            this.cbPositionIndex.TabIndex = 2;
            // 
            // elementHost1
            // 
            this.elementHost1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.elementHost1.Location = new System.Drawing.Point(0, 773);
            this.elementHost1.Name = "elementHost1";
            this.elementHost1.Size = new System.Drawing.Size(1000, 27);
            this.elementHost1.TabIndex = 5;
            this.elementHost1.Text = "elementHost1";
            this.elementHost1.Child = null;
            // 
            // Geometry
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.elementHost1);
            this.Name = "Geometry";
            this.Size = new System.Drawing.Size(1000, 800);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_dgvErgs)).EndInit();
            this.splitContainer5.Panel1.ResumeLayout(false);
            this.splitContainer5.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer5)).EndInit();
            this.splitContainer5.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        #region Member Data

        SplitContainer splitContainer1;
        DataGridView m_dgvErgs;
        SplitContainer splitContainer5;
        RichTextBox richTextMetadata;
        SplitContainer splitContainer2;
        Panel panel1;
        Panel panel2;
        ElementHost elementHost1;
        CheckBox checkBoxShowDataViewer;
        Panel panel3;
        ComboBox cbCoordinateSystem;
        Label labelCoordinateSystem;
        Label labelMode;
        Button btnReset;
        ComboBox cbVisualizationMode;
        ComboBox cbCulling;
        Label label1;
        /// <summary>
        /// Last width computed for the erg grid. It is 0 until the grid first has rows, and
        /// splitContainer1_VisibleChanged reapplies it.
        /// </summary>
        int m_gridWidth = 0;
        /// <summary>
        /// Row under the mouse when the context menu opens; it is set by
        /// DataGridViewCellMouseEnter.
        /// </summary>
        int m_currentMouseRow = 0;
        ContextMenuStrip m_contextMenu;
        /// <summary>
        /// Local hardware feature level, read once in InitializeControls.
        /// </summary>
        private ThreeD.ThreeDFeatureLevel m_localHWSupportVersion;
        private Label labelPositionIndex;
        private ComboBox cbPositionIndex;
        private IContainer components;
        /// <summary>
        /// Opens this tab's help page when help is requested on the control.
        /// </summary>
        private HelpProvider m_helpProvider;

        #endregion
    }
}
