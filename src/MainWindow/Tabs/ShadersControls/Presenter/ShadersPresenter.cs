/*
 * Presents the shaders tab. It turns the model's stages, shaders and ergs into a tree for the
 * view, fills that tree with GPU timings, and drives the code pane for one current shader through
 * display, profiling, editing, applying and reverting. An erg selection change rebuilds the tree
 * and restarts metric gathering, while selecting a shader loads its IL and HLSL text plus the
 * shader loader that Settings and Apply read later. m_currentShaderID is the state most actions
 * share, and 0 means no shader is shown. Profiling finishes through a batch event that converts
 * clock counts to microseconds and collates them with the source; Apply compiles the view's code
 * into a new shader ID and moves the tree node and the per-shader settings over to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Database;
using DBCommon;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;

using static Database.FrameDB;


namespace Framealyzer.MainWindow.Tabs.ShadersControls.Presenter
{
    public class ShadersPresenter : IControl
    {
        private readonly IShadersView m_view;
        private readonly IShaderErgRelations m_model;
        /// <summary>
        /// Original constant register mappings returned by ShaderApply. Each one is stored under
        /// both the edited shader's ID and the new ID, so a later Apply on either shader passes
        /// that mapping along. The dictionary is cleared on revert.
        /// </summary>
        private Dictionary<ID, List<String>> m_shaderIDsToOriginalConstantRegisterMappings = new Dictionary<ID,List<String>>();
        /// <summary>
        /// Format last set through SourceFormat; ValidateShaderType reads this field rather than
        /// the view's format.
        /// </summary>
        private ShaderCodeFormat m_shaderCodeFormat;
        /// <summary>
        /// ID of the shader in the code pane; 0 means none, and both DisplayShader and
        /// HandleAppliedOverrides test for it.
        /// </summary>
        private ID m_currentShaderID;
        /// <summary>
        /// Tree last built by BuildTree. Metric updates and Apply's node lookup both work on this
        /// same instance.
        /// </summary>
        private IEnumerable<Stage> m_currentTree;
        private Model.IShaderMetrics m_metrics;
        private List<ID> m_activeErgs;
        /// <summary>
        /// Lines of the current shader's IL and HLSL text from the capture file, kept for collating
        /// profile timings; the HLSL array may be null.
        /// </summary>
        private String[] m_currentILText;
        private String[] m_currentHLSLText;
        private ShaderCodeBody m_originalCodeBody;
        private Boolean m_collateTimings;
        /// <summary>
        /// IDs produced by successful Apply calls; cleared when a revert is reported.
        /// </summary>
        private List<ID> m_userCreatedShaderIds = new List<ID>();


        /// <summary>
        /// Loader of the displayed shader, taken in DisplayShader; Settings and Apply read its
        /// defines, entry point and shader data.
        /// </summary>
        private Database.Liaisons.ShaderLoader m_shaderLoader;

        /// <summary>
        /// Factor from clock counts to microseconds, set in InitializeContents; while it is 0,
        /// profile timings are passed on as raw clocks.
        /// </summary>
        private double m_microsecondsPerClock;

        //state shizzy
        private struct shaderSettingsInput{ public string includePath,defines,entryPoint;}
        shaderSettingsInput shaderSettingsIp;
        /// <summary>
        /// Include path, defines and entry point entered in the Settings dialog, keyed by shader
        /// ID. Apply uses them in place of the loader's values and copies them to the new shader
        /// ID.
        /// </summary>
        private Dictionary<ID, shaderSettingsInput> settingsByShaderID = new Dictionary<ID,shaderSettingsInput>();

        public ShadersPresenter(IShadersView view, IShaderErgRelations model)
        {
            m_view = view;
            m_model = model;

            // Events and registration are wired only when Main.Instance exists; otherwise the
            // presenter receives no initialization, selection or dirty notifications from it.
            if (Main.Instance != null)
            {
                Main.Instance.Initializing += InitializeContents;
                Main.Instance.CleaningUp += CleaningUp;
                Main.ErgManager.RegisterControl((UserControl)m_view, this, NOTIFICATIONS.Normal, GROUPSTOCALCULATE.Nothing);
                Main.Cutie.DirtyLiaisonsNotifications += SomethingIsDirty;                 // called by cutie not systemic so dont register.
            }
        }

        void SomethingIsDirty()
        {
            HandleAppliedOverrides();
        }

        void IControl.InitializeContents() { }
        void IControl.DeleteContents() { }

        /// <summary>
        /// Only currentlyActive is read, so the revert paths can pass null for the other two lists.
        /// The selection goes to the model first, and the tree is then built from the model's
        /// queries; the active list is kept for later rebuilds.
        /// </summary>
        public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive) {
            m_model.SelectedErgs = currentlyActive;
            m_currentTree = BuildTree();
            m_view.ErgSelectionUpdate(m_currentTree);
            m_activeErgs = currentlyActive;

            // An empty selection leaves nothing to show, so the code pane is cleared, but the tree
            // and metrics are still refreshed.
            if (!currentlyActive.Any()) {
                ClearShader();
            }

            StartMetricGathering();
        }

        /// <summary>
        /// Each selection change gets a fresh metrics object. The previous one is disposed when it
        /// supports that, the new one is applied to the tree at once, and its ready event applies
        /// it again when its values arrive.
        /// </summary>
        private void StartMetricGathering() {
            if (m_metrics != null) {
                if(m_metrics is IDisposable)
                    ((IDisposable)m_metrics).Dispose();
            }

            m_metrics = m_model.GetShaderMetrics();
            UpdateTreeWithMetrics(m_currentTree, m_metrics);

            m_metrics.MetricsAreReady += MetricsAreReady;
        }

        /// <summary>
        /// Always writes into m_currentTree, so metrics that arrive after a later rebuild update
        /// the newest tree; a sender that is not shader metrics throws.
        /// </summary>
        private void MetricsAreReady(Object sender, EventArgs e) {
            var metrics = sender as Model.IShaderMetrics;
            if (metrics == null) {
                throw new ArgumentException("sender");
            }

            UpdateTreeWithMetrics(m_currentTree, metrics);
        }

        /// <summary>
        /// Rolls erg values up the tree. Every stage and shader total is zeroed, then each erg that
        /// has a metric adds its time and percent to its shader, and each shader adds its totals to
        /// its stage. NumErgs counts only ergs that had a value: for ergs at 1.5 and 2.0 plus one
        /// with no value, the shader gets 3.5 and NumErgs 2.
        /// </summary>
        private void UpdateTreeWithMetrics(IEnumerable<Stage> tree, Model.IShaderMetrics metrics) {
            double time, percent;
            foreach (var stage in tree) {
                stage.GPUTime = 0;
                stage.GPUPercent = 0;
                stage.NumErgs = 0;

                foreach (var shader in stage) {
                    shader.GPUTime = 0;
                    shader.GPUPercent = 0;
                    shader.NumErgs = 0;

                    foreach (var erg in shader) {
                        // Ergs with no value keep whatever they held before; only shader and stage
                        // totals are reset.
                        if (metrics.GetMetricValue(stage.ShaderStage, erg.ID, out time, out percent)) {
                            erg.GPUTime = time;
                            erg.GPUPercent = percent;
                            erg.NumErgs = 0;
                            shader.GPUTime += erg.GPUTime;
                            shader.GPUPercent += erg.GPUPercent;
                            shader.NumErgs += 1;
                        }
                    }

                    stage.GPUTime += shader.GPUTime;
                    stage.GPUPercent += shader.GPUPercent;
                    stage.NumErgs += shader.NumErgs;
                }
            }

            m_view.RefreshMetrics();
        }

        private void CleaningUp(object sender, EventArgs e) {

        }

        public void InitializeContents(Object sender, EventArgs e) {
            // For a core clock frequency of 1,000,000,000 the factor is 1,000,000 / 1,000,000,000
            // = 0.001 microseconds per clock.
            m_microsecondsPerClock = 1000000.0 / (float)Database.FrameDB.MrsCutie.GetDeviceInfo().coreClkFreq;

            bool m_profilerSupported = Main.Cutie.CheckShaderProfileSupport();
            m_view.EnableShaderProfiling(m_profilerSupported);

            bool m_isaSupported = Main.Cutie.CheckIsaSupport();
            m_view.EnableIsaProfiling(m_isaSupported);

            ClearShader();

            Database.FrameDB.MrsCutie.RegisterOnRevertHandler(OnRevertHandler); 
            
            m_view.Initialize();
        }

        /// <summary>
        /// View edits are undone and the stored mappings and user-created IDs are cleared before
        /// the model relations are refreshed; the tree is then rebuilt from the refreshed model
        /// using the stored active ergs.
        /// </summary>
        private void OnRevertHandler(Object sender, EventArgs e) {
            UndoEdits();
            m_shaderIDsToOriginalConstantRegisterMappings.Clear();
            m_userCreatedShaderIds.Clear();
            m_model.RefreshRelations();
            ErgSelectionChanged(m_activeErgs, null, null);
        }

        /// <summary>
        /// Builds one Stage per model stage, one Shader per original/modified ID pair in that
        /// stage, and one Erg per erg the model lists under the modified ID; each Shader also
        /// receives every erg GetAllErgs returns for the modified ID.
        /// </summary>
        private IEnumerable<Stage> BuildTree() {
            var tree = new List<Stage>();

            foreach (var stage in m_model.GetStages()) {
                var currentStage = new Stage(stage.Item1, stage.Item2, this);
                foreach (var changePair in m_model.GetShaders(stage.Item1)) {
                    var allErgs = m_model.GetAllErgs(changePair.ModifiedID);
                    var currentShader = new Shader(changePair.OriginalID, changePair.ModifiedID, currentStage, this, allErgs);
                    foreach (var erg in m_model.GetErgs(changePair.ModifiedID))
                    {
                        currentShader.Add(new Erg(erg.Item1, erg.Item2, currentShader));
                    }
                    currentStage.Add(currentShader);
                }
                tree.Add(currentStage);
            }

            return tree;
        }

		public GRAPHICS_API GraphicsApi
		{
			get
			{
                return m_model.GetGraphicsAPI();
			}
		}

        public GRAPHICS_DX_VERSION DXAPIVersion
        {
            get
            {
                return m_model.GetDXVersion();
            }
        }

        /// <summary>
        /// The getter reads the view, but the setter compares against the cached field; a change
        /// updates both the field and the view.
        /// </summary>
        public ShaderCodeFormat SourceFormat {
            get {
                return m_view.SourceFormat;
            }
            set {
                if (value == m_shaderCodeFormat) {
                    return;
                }

                m_shaderCodeFormat = value;
                m_view.SourceFormat = value;
            }
        }

        /// <summary>
        /// The ID is recorded even when it is 0 or has no data, and in those cases the code pane is
        /// left as it was.
        /// </summary>
        private void DisplayShader(ID shaderID) {
            m_currentShaderID = shaderID;

            if (shaderID != 0) {
                IShaderData shaderData = m_model.GetShaderData(shaderID);
                
                if (shaderData != null) {
                    shaderData.GetShaderILAndHLSLTextFromCaptureFile(out m_currentHLSLText, out m_currentILText);

                    // IL lines are wrapped with a second argument of 0. HLSL lines stay null when
                    // the capture has no HLSL text, and ShaderCodeBody receives that null.
                    IEnumerable<ILLine> lines = from line in m_currentILText
                                                  select new ILLine(line, 0);
                    IEnumerable<HLSLLine> hlslLines = m_currentHLSLText == null ? null : from line in m_currentHLSLText
                                                             select new HLSLLine(line);

                    m_originalCodeBody = new ShaderCodeBody(hlslLines, lines);
                    m_view.ShowCode(m_originalCodeBody);
                    m_view.ChangeViewState(ViewState.Normal);

                    // The loader is replaced only when shader data was found; otherwise Settings
                    // and Apply go on using the previous loader.
                    m_shaderLoader = shaderData.GetShaderLoader();
                }
            }
        }

        /// <summary>
        /// Shared by erg deselection, initialization and UnselectShader.
        /// </summary>
        internal void ClearShader() {
            m_currentShaderID = 0;
            m_view.ShowCode(null);
            m_view.ChangeViewState(ViewState.Empty);
        }

        /// <summary>
        /// Shows a message and returns false when profiling is unsupported or the shader is in
        /// STAGE_TESS_CONTROL. Otherwise it starts the batch and returns true, and the results
        /// arrive in ProfileBatchComplete.
        /// </summary>
        public bool Profile() {
            if (!Main.Cutie.CheckShaderProfileSupport()) {
                MessageBox.Show(LocalizationStrings.ShaderProfiler_UnsupportedHardware, LocalizationStrings.ErrorTitle_FrameAnalyzerError);
                return false;
            }

            if(m_model.GetShaderStage(m_currentShaderID) == Database.Liaisons.ShaderStage.STAGE_TESS_CONTROL) {
                MessageBox.Show(LocalizationStrings.ShaderProfiler_NoHS, LocalizationStrings.ErrorTitle_FrameAnalyzerError);
                return false;
            }

            // check for debugging information collation : displayed timings need to be GenAsm -> IL compiler specific
            if (ShaderCollator.IsDebugInfoAvailableForCollating(m_currentILText)) {
                // ProfileBatchComplete reads this flag to choose between the two collators.
                m_collateTimings = true;
            } else {
                // Without debug info only IL timings can be shown, so an HLSL view is switched to
                // IL assembly after the user is warned.
                if (ShaderCodeFormat.ShaderCodeFormat_HLSL == m_view.SourceFormat) {
                    MessageBox.Show("The selected shader was not compiled with debugging information.  Shader timing values will not be available for HLSL, but will be available for IL Assembly.",
                                    LocalizationStrings.Shader_Warning);
                    m_view.SourceFormat = ShaderCodeFormat.ShaderCodeFormat_ILAssembly;
                }
                m_collateTimings = false;
            }

            var batchManager = m_model.GetProfileBatchManager(m_currentShaderID);
            // ProfileBatchComplete unsubscribes itself, so each Profile call handles one
            // completion.
            batchManager.BatchComplete += ProfileBatchComplete;

            var busyIndicator = new BusyIndicator(batchManager);
            busyIndicator.Owner = Program.MainForm;
            // The indicator's YouMayFireWhenReady is posted to the main form's message loop
            // instead of being called here, and the batch starts right after.
            Program.MainForm.BeginInvoke(new VoidCallback(busyIndicator.YouMayFireWhenReady));

            batchManager.Run();
            return true;
        }

        /// <summary>
        /// The sender must be a ShaderProfileErgBatch or the cast throws. When there are no IL
        /// timings, the view is left unchanged.
        /// </summary>
        private void ProfileBatchComplete(Object sender, ShaderProfileBatchCompleteArguments e) {
            var shaderBatch = (ShaderProfileErgBatch)sender;
            shaderBatch.BatchComplete -= ProfileBatchComplete;

            if (e.ILTimings == null)
            {
                return;
            }

            //Get & update total number of clocks (rounded to 2 d.p.)
            double allClocks = 0;

            foreach (double value in e.ILTimings.Values)
            {
                double currentClocks = (double)value;
                allClocks += currentClocks;
            }
            // Rounding is away from zero, so a total of 1.125 clocks shows as 1.13.
            allClocks = Math.Round(allClocks, 2, MidpointRounding.AwayFromZero);

            
            //Convert to microseconds for display (without rounding)
            Dictionary<int, double> microsecondTimings = new Dictionary<int, double>();
            foreach (int key in e.ILTimings.Keys)
            {

                if (0 == m_microsecondsPerClock)
                {
                    // A factor of 0 means no clock frequency was known, so the raw clock count is
                    // used as the time.
                    microsecondTimings[key] = e.ILTimings[key];
                }
                else
                {
                    microsecondTimings[key] = e.ILTimings[key] * m_microsecondsPerClock;
                }
            }


            //Get & update total time (rounded to 2 d.p.)
            double allTime = 0;
            foreach (double value in microsecondTimings.Values)
            {
                double currentTime = (double)value;
                allTime += currentTime;
            }
            // The total time is summed from the unrounded microsecond values and rounded once
            // here; it is not derived from the rounded clock total.
            allTime = Math.Round(allTime, 2, MidpointRounding.AwayFromZero);

            m_view.showTotalClocks(allClocks, allTime);


            //Collate timings matched the with original HLSL code + any pre-compiled ISA.
            ShaderCodeBody collated;
            if (m_collateTimings) {
                collated = ShaderCollator.CollateTimingsWithSource(e.FilteredShaderText, microsecondTimings, m_currentILText, m_currentHLSLText, e.GenAsmShaderText, e.GenAsmTimings);
            } else {
                collated = ShaderCollator.GetIlTimingsAndHLSL(e.FilteredShaderText, microsecondTimings, m_currentILText, m_currentHLSLText, e.GenAsmShaderText, e.GenAsmTimings);
            }

            m_view.ShowCode(collated);
            m_view.ChangeViewState(m_model.IsShaderModified(m_currentShaderID) ? ViewState.EditsProfiled : ViewState.Profiled);
        }

       public void EditShader() {
            m_view.ChangeViewState(ViewState.Editing);
        }

        /// <summary>
        /// The dialog starts with the current shader's saved settings, if there are any. OK stores
        /// the dialog's values under m_currentShaderID, and Cancel leaves the stored entry
        /// untouched. Include editing is enabled only in HLSL format.
        /// </summary>
        public void Settings()
        {
            bool isIncludeEnable = m_view.SourceFormat == ShaderCodeFormat.ShaderCodeFormat_HLSL;
            ShaderSettings ss = new ShaderSettings(m_shaderLoader,isIncludeEnable);
            
            shaderSettingsIp.includePath = "";
            shaderSettingsIp.defines = "";
            shaderSettingsIp.entryPoint = "";

            // On a miss, TryGetValue sets the struct to its default with null strings, so the
            // dialog keeps its own initial values.
            Boolean hasSettings = settingsByShaderID.TryGetValue(m_currentShaderID, out this.shaderSettingsIp);

            if (hasSettings)
            {
                ss.IncludePath = shaderSettingsIp.includePath;
                ss.Defines = shaderSettingsIp.defines;
                ss.EntryPoint = shaderSettingsIp.entryPoint;
            }

            DialogResult res = ss.ShowDialog();

            if (res == DialogResult.OK)
            {
                shaderSettingsIp.includePath = ss.IncludePath;
                shaderSettingsIp.defines = ss.Defines;
                shaderSettingsIp.entryPoint = ss.EntryPoint;
                settingsByShaderID[m_currentShaderID] = shaderSettingsIp;
            }
            ss.Dispose();
        }

        /// <summary>
        /// Returns without changes when IL editing is unsupported (ILEditingSupported shows the
        /// message), shows an error when ValidateShaderType fails, and opens the error dialog when
        /// ShaderApply reports a message. The tree, the settings and the view state change only on
        /// success.
        /// </summary>
        public void Apply() {
            if (m_view.SourceFormat == ShaderCodeFormat.ShaderCodeFormat_ILAssembly && !ILEditingSupported()) {
                return;
            }

            if (ValidateShaderType()) {
                // Both lists come from the same GetErgs sequence, so erg i and state block i
                // belong together.
                var ergs = m_model.GetErgs(m_currentShaderID).Select(erg => erg.Item1).ToList();
                var stateBlocks = m_model.GetErgs(m_currentShaderID).Select(erg => m_model.GetStateBlockForErg(erg.Item1)).ToList();

                List<String> originalShaderRegisterMapping = null;
                // Stays null when no Apply has yet stored a mapping for this shader ID.
                m_shaderIDsToOriginalConstantRegisterMappings.TryGetValue(m_currentShaderID, out originalShaderRegisterMapping);

                int shaderStage = Database.Liaisons.LiaisonsBase.MisterOfficer.GetShaderStage(m_model.GetShaderStage(m_currentShaderID));

                // The view's current code text is what ShaderApply receives as shaderUniquePath.
                String shaderUniquePath = m_view.GetCode();

                String includePath = "";
                String defines = "";

                if (this.m_shaderLoader.ShaderDefines != null)
                {
                    foreach (Database.Liaisons.ShaderDefine def in this.m_shaderLoader.ShaderDefines)
                    {
                        // Loader defines are joined as name=value pairs, each ending in a
                        // semicolon: two defines give A=1;B=2;.
                        defines += def.DefineName + "=" + def.DefineValue + ";";
                    }
                }

                String entryPoint = this.m_shaderLoader.ShaderData.EntryPoint;
                
                bool hasSettings = settingsByShaderID.TryGetValue(m_currentShaderID, out this.shaderSettingsIp);

                // Saved settings replace all three values, including an include path or defines
                // left blank in the dialog.
                if (hasSettings) 
                {
                    includePath = settingsByShaderID[m_currentShaderID].includePath;
                    defines = settingsByShaderID[m_currentShaderID].defines;
                    entryPoint = settingsByShaderID[m_currentShaderID].entryPoint;
                }

                bool shaderTypeHLSL = m_view.SourceFormat == ShaderCodeFormat.ShaderCodeFormat_HLSL;

                string errorMessage = null;

                ShaderApply shaderApply = new ShaderApply(ergs, stateBlocks, shaderStage, m_shaderLoader, shaderUniquePath,
                    includePath, defines, entryPoint, shaderTypeHLSL, originalShaderRegisterMapping);

                // errorMessage stays null on success; any non-null message counts as a failure.
                ID newShaderID = shaderApply.Apply(out errorMessage);

                if (errorMessage != null) {

                    bool isDX = (Database.FrameDB.MrsCutie.GraphicsApi == GRAPHICS_API.GRAPHICS_API_DX);
                    Errors dlg = new Errors(isDX);

                    dlg.SetErrorMessage(errorMessage);
                    dlg.ShowDialog();

                    return;
                }

                // copy any associated shader settings
                if (hasSettings)
                {
                    settingsByShaderID[newShaderID] = settingsByShaderID[m_currentShaderID];
                }

                m_userCreatedShaderIds.Add(newShaderID);
                List<String> original = shaderApply.RetrieveOriginalConstantRegisterMappings();
                
                // The same list is stored under both IDs, so editing the new shader again passes
                // this mapping on.
                m_shaderIDsToOriginalConstantRegisterMappings[m_currentShaderID] = original;
                m_shaderIDsToOriginalConstantRegisterMappings[newShaderID] = original;

                var shadersList = m_currentTree.SelectMany(shaders => shaders);

                // Finds the tree node that still holds the old modified ID so
                // RefreshShaderPresenter can point it at the new ID; this is null if the tree has
                // no such node.
                Shader currentShader =
                    shadersList.FirstOrDefault(shader => shader.ModifiedShaderID == m_currentShaderID);

                RefreshShaderPresenter(newShaderID, currentShader);
                // Set after DisplayShader, which leaves the view in Normal.
                m_view.ChangeViewState(ViewState.EditsApplied);

            } else {
                MessageBox.Show(LocalizationStrings.Shader_CannotChangeShaderType, LocalizationStrings.ErrorTitle_FrameAnalyzerError);
            }
        }

        /// <summary>
        /// GL returns false silently; for any other API or DX version except DX9c, an error message
        /// is shown before false is returned.
        /// </summary>
        private bool ILEditingSupported() {
            bool isIlEditingSupported = false;
            GRAPHICS_API api = m_model.GetGraphicsAPI();
            GRAPHICS_DX_VERSION version = m_model.GetDXVersion();

            // GL editng not supported
            if (GRAPHICS_API.GRAPHICS_API_GL == api) {
                return isIlEditingSupported;
            }

            // DX9c supports IL editing
            if ((GRAPHICS_API.GRAPHICS_API_DX == api) &&
                (GRAPHICS_DX_VERSION.GRAPHICS_DX_VERSION_9c == version)) {
                isIlEditingSupported = true;
            } else {
                MessageBox.Show(LocalizationStrings.Shader_CannotEditIL, LocalizationStrings.ErrorTitle_FrameAnalyzerError);
            }

            return isIlEditingSupported;
        }

        /// <summary>
        /// Only IL assembly is checked. The first line that is neither blank nor a // comment must
        /// begin with the lowercased stage string, and the line itself is not lowercased. If the
        /// stage string lowercases to "abc", a first line "abc_1" passes, while "ABC_1" and "def
        /// abc" fail. Code with no such line fails, and every other format passes.
        /// </summary>
        private bool ValidateShaderType() {
            bool verified = false;

            if (ShaderCodeFormat.ShaderCodeFormat_ILAssembly == m_shaderCodeFormat) {
                var stage = m_model.GetShaderStage(m_currentShaderID);
                String stageString =Database.Liaisons.LiaisonsBase.MisterOfficer.GetShaderStageString(stage);
                String stringToFind = stageString.ToLower();
                String code = m_view.GetCode();
                String[] lines = code.Split('\n');

                foreach (String line in lines) {
                    String trimmed = line.Trim();

                    if (trimmed.StartsWith("//") || trimmed.Equals("")) {
                        continue;
                    }

                    if (trimmed.IndexOf(stringToFind) != 0){
                        break;
                    } else {
                        verified = true;
                        break;
                    }
                }
            } else {
                verified = true;
            }

            return verified;
        }

        /// <summary>
        /// The node is re-pointed, relations and names are refreshed, and the new shader is then
        /// displayed, which also makes newShaderId the current ID.
        /// </summary>
        private void RefreshShaderPresenter(ID newShaderId, Shader targetShader) {
            if (targetShader != null) {
                targetShader.ModifiedShaderID = newShaderId;
            }

            m_model.RefreshRelations();
            m_view.RefreshShaderNames();
            DisplayShader(newShaderId);
        }

        /// <summary>
        /// After the model reverts this shader, the whole tree is rebuilt from the stored active
        /// ergs.
        /// </summary>
        public void RevertShader() {
            m_model.RevertShader(m_currentShaderID);
            ErgSelectionChanged(m_activeErgs, null, null);
        }
        

        /// <summary>
        /// The view reverts its text first, then undoes its last state change.
        /// </summary>
        public void UndoEdits() {
            m_view.RevertEdits();
            m_view.UndoChangeState();
        }

        /// <summary>
        /// HandleAppliedOverrides runs afterwards, so OverrideApplied replaces the state chosen
        /// here when overrides are active.
        /// </summary>
        public void SelectShader(ID shaderID) {
            DisplayShader(shaderID);

            ViewState state = m_model.IsShaderModified(shaderID) ? ViewState.EditsApplied : ViewState.Normal;
            m_view.ChangeViewState(state);

            HandleAppliedOverrides();
        }

        /// <summary>
        /// Precedence: no shader gives Empty, applied overrides give OverrideApplied, a modified
        /// shader gives EditsApplied, and anything else gives Normal. The check runs under a lock
        /// on the model object; the dirty notification path and SelectShader both call it.
        /// </summary>
        public void HandleAppliedOverrides() {
            var tester = m_model;
            lock (tester) {
                if (m_currentShaderID != 0) {
                    bool verify = m_model.AreShaderOverridesApplied(m_currentShaderID);
                    if (verify) {
                        m_view.ChangeViewState(ViewState.OverrideApplied);
                    } else {
                        ViewState state = m_model.IsShaderModified(m_currentShaderID) ? ViewState.EditsApplied : ViewState.Normal;
                        m_view.ChangeViewState(state);
                    }
                } else {
                    m_view.ChangeViewState(ViewState.Empty);
                }
            }
        }

        public void UnselectShader() {
            ClearShader();
        }

        /// <summary>
        /// Loads a shader file into the code pane as an unapplied edit; nothing is compiled until
        /// Apply.
        /// </summary>
        public void ReplaceFile() {
            if (m_view.SourceFormat == ShaderCodeFormat.ShaderCodeFormat_ILAssembly && !ILEditingSupported()) {
                return;
            }

            using (OpenFileDialog dlg = new OpenFileDialog()) {
                // The starting folder is the last folder a file was opened from, then the last
                // include path, then Main.LocalPath.
                if (!String.IsNullOrEmpty(Framealyzer.Properties.Settings.Default.PreviousShaderFileOpenPath)) {
                    dlg.InitialDirectory = Framealyzer.Properties.Settings.Default.PreviousShaderFileOpenPath;
                } else if (!String.IsNullOrEmpty(Framealyzer.Properties.Settings.Default.PreviousShaderIncludePath)) {
                    dlg.InitialDirectory = Framealyzer.Properties.Settings.Default.PreviousShaderIncludePath;
                } else {
                    dlg.InitialDirectory = Main.LocalPath;
                }

                GRAPHICS_API api = m_model.GetGraphicsAPI();
                if (GRAPHICS_API.GRAPHICS_API_GL == api) {
                    MessageBox.Show("FIXME - handle opengl");
                    return;
                } else if (ShaderCodeFormat.ShaderCodeFormat_HLSL == m_view.SourceFormat) {
                    GRAPHICS_DX_VERSION version = m_model.GetDXVersion();

                    // DX9 and DX10 are special because only fx file is used for multiple stages
                    if ((GRAPHICS_API.GRAPHICS_API_DX == api && GRAPHICS_DX_VERSION.GRAPHICS_DX_VERSION_9c == version) ||
                        (GRAPHICS_API.GRAPHICS_API_DX == api && GRAPHICS_DX_VERSION.GRAPHICS_DX_VERSION_10 == version)) {
                        dlg.DefaultExt = LocalizationStrings.Shader_FileOpenDlg_DefaultExt_fx;
                        string[] extension_filters = Database.Liaisons.LiaisonsBase.MisterOfficer.GetShaderPipelineStageFileExtensionFilters();
                        var stage = m_model.GetShaderStage(m_currentShaderID);
                        int nstage = Database.Liaisons.LiaisonsBase.MisterOfficer.GetShaderStage(stage);
                        // The stage number from GetShaderStage indexes the extension filter array,
                        // and that entry is placed between the HLSL and all-files filter strings.
                        dlg.Filter = LocalizationStrings.Shader_FileOpenDlg_Filter_HLSL + extension_filters[nstage] + LocalizationStrings.Shader_FileOpenDlg_Filter_all;
                    } else { // All other grahics APIs or DX versions use hlsl
                        dlg.DefaultExt = LocalizationStrings.Shader_FileOpenDlg_DefaultExt_hlsl;
                        dlg.Filter = LocalizationStrings.Shader_FileOpenDlg_Filter_HLSL2 + LocalizationStrings.Shader_FileOpenDlg_Filter_all;
                    }
                } else if (m_view.SourceFormat == ShaderCodeFormat.ShaderCodeFormat_ILAssembly) {
                    dlg.DefaultExt = LocalizationStrings.Shader_FileOpenDlg_DefaultExt_asm;
                    dlg.Filter = LocalizationStrings.Shader_FileOpenDlg_Filter_asm + LocalizationStrings.Shader_FileOpenDlg_Filter_all;
                } else {
                    MessageBox.Show("Gen Assembly shader editing currently not supported");
                    return;
                }

                if (dlg.ShowDialog() == DialogResult.OK) {
                    String filename = dlg.FileName;

                    // The folder is saved before the file is read, so the next dialog opens there.
                    Framealyzer.Properties.Settings.Default.PreviousShaderFileOpenPath = Path.GetDirectoryName(filename);
                    Framealyzer.Properties.Settings.Default.Save();

                    String text;

                    using (StreamReader streamReader = new StreamReader(filename)) {
                        text = streamReader.ReadToEnd();
                        streamReader.Close();
                    }
                    List<HLSLLine> hlsllines = null;
                    List<ILLine> illLines = null;

                    // Carriage returns are removed before splitting, so CRLF and LF files give the
                    // same lines; a trailing newline yields a final empty line.
                    String[] lines = text.Replace("\r", String.Empty).Split('\n');

                    // Only the list for the current format is filled; the other stays null in the
                    // ShaderCodeBody.
                    if (m_view.SourceFormat == ShaderCodeFormat.ShaderCodeFormat_ILAssembly) {
                        illLines = new List<ILLine>();
                        foreach (String line in lines) {
                            ILLine ill = new ILLine(line, 0);
                            illLines.Add(ill);
                        }
                    } else {
                        hlsllines = new List<HLSLLine>();
                        foreach (String line in lines) {
                            HLSLLine hlsl = new HLSLLine(line);
                            hlsllines.Add(hlsl);
                        }
                    }

                    ShaderCodeBody body = new ShaderCodeBody(hlsllines, illLines);
                    
                    m_view.PasteCode(body);
                    m_view.Filename = filename;

                    // The pasted text stays in Editing state until it is applied or undone.
                    m_view.ChangeViewState(ViewState.Editing);
                }
            }
        }
    }
}
