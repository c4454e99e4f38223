/*
 * Hosts the shader tab: a selector grid fills the left panel, a code view fills the right panel,
 * and a presenter receives every user action and drives the view back through the IShadersView
 * methods. Construction wires these three parts, and Initialize must run afterwards to load syntax
 * resources, hook code edits and pick the source format. ChangeViewState is the single place that
 * sets which buttons, labels and selector interactions are available, and it records the prior
 * state so UndoChangeState can step back one transition. Edits typed by the user flow through
 * CodeLeftTextChanged to the presenter, while the EditsInProgress property announces edit-mode
 * changes to IShaderEdits listeners.
 */
namespace Framealyzer.MainWindow.Tabs {
    using System;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using System.Linq;
    using Framealyzer.MainWindow.Tabs.ShadersControls;
    using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
    using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;
    using Framealyzer.Properties;
    using System.Text;

    public partial class Shaders2 : UserControl, IShadersView, IShaderEdits {
        private readonly ShadersPresenter m_presenter;
        private readonly IShaderSelector m_shaderSelector;
        private readonly IShaderCodeView m_codeLeft;
        /// <summary>
        /// m_previousViewState changes only when ChangeViewState performs a real transition, so it
        /// always holds the state that was active just before the current one.
        /// </summary>
        private ViewState m_viewState, m_previousViewState;

        /// <summary>
        /// InitializeComponent must run first because the selector and code view are built inside
        /// designer panels that it creates.
        /// </summary>
        public Shaders2() {
            this.InitializeComponent();
            this.m_shaderSelector = new ShaderSelectionGrid( this.panelShaderList );
            this.m_codeLeft = new CodeView( this.codePanel );
            this.m_presenter = new ShadersPresenter( this, new ShaderErgRelations() );
        }

        public void Initialize() {
            // For GLES only GLSL resource text is loaded and the compiled-code bytes stay null;
            // other APIs load both the assembly and HLSL resources.
            this.m_shaderSelector.InitializeSelector();
            Database.GRAPHICS_API graphicsApi = this.m_presenter.GraphicsApi;
            byte[] d3d9bytes = null;
            byte[] HLSLbytes = null;
            if( graphicsApi == Database.GRAPHICS_API.GLES ) {
                HLSLbytes = Encoding.ASCII.GetBytes( Resources.GLSL );
            } else {
                d3d9bytes = Encoding.ASCII.GetBytes( Resources.Assembly );
                HLSLbytes = Encoding.ASCII.GetBytes( Resources.HLSL );
            }
            //Pass both uncompiled and compiled bytes to codeleft now
            this.m_codeLeft.Initialize( d3d9bytes, HLSLbytes );
            // Subscribed after the code view is initialised, so loading the resources does not
            // reach the edit handler.
            this.m_codeLeft.TextChanged += this.CodeLeftTextChanged;
            m_helpProvider.HelpNamespace = GT.OnlineHelp.GetURLRoot() + "Tab_Shaders.htm";
            m_helpProvider.SetShowHelp( this, true );
            if( graphicsApi != Database.GRAPHICS_API.GLES ) {
                // A stored index is used only if it lies within the current combo items; -1 or a
                // stale larger index falls back to HLSL. Setting SelectedIndex raises
                // SourceFormatChanged, which pushes the format to the presenter and saves it.
                if( Settings.Default.ShaderCodeFormatType > -1 && Settings.Default.ShaderCodeFormatType < this.m_sourceLevelComboBox.Items.Count ) {
                    this.m_sourceLevelComboBox.SelectedIndex = Settings.Default.ShaderCodeFormatType;
                } else {
                    this.m_sourceLevelComboBox.SelectedIndex = (int) ShaderCodeFormat.ShaderCodeFormat_HLSL;
                }
            } else {
                //No disassembly for GL ES, default to GLSL.
                this.m_sourceLevelComboBox.Items.Clear();
                this.m_sourceLevelComboBox.Items.Add( "GLSL" );
                this.m_sourceLevelComboBox.SelectedIndex = 0;
            }
        }

        public ShaderCodeFormat SourceFormat {
            get {
                return this.m_codeLeft.Format;
            }
            set {
                // Changing the index raises SourceFormatChanged when it differs from the current
                // one, which also updates the presenter and persists the setting; the code view
                // format is then set directly.
                this.m_sourceLevelComboBox.SelectedIndex = (int) value;
                this.m_codeLeft.Format = value;
            }
        }

        public string Filename {
            get { 
                return this.labelFile.Text; 
            }
            set { 
                this.labelFile.Text = value; 
            }
        }

        public string GetCode() {
            return this.m_codeLeft.GetShaderCode();
        }

        public void ShowCode( ShaderCodeBody code ) {
            this.m_codeLeft.SetShaderCode( code );
        }

        public void PasteCode( ShaderCodeBody code ) {
            this.m_codeLeft.PasteShaderCode( code );
        }

        public void RevertEdits() {
            this.m_codeLeft.RevertShaderEdits();
        }

        /// <summary>
        /// Repeating the current state is ignored, which also keeps m_previousViewState from being
        /// overwritten by a no-op call.
        /// </summary>
        public void ChangeViewState( ViewState viewState ) {
            if( this.m_viewState == viewState ) {
                return;
            }
            if(InvokeRequired) 
            {
                // Calls from a worker thread are re-posted to the UI thread asynchronously, so the
                // state has not yet changed when this call returns.
                BeginInvoke( new Action<ViewState>( ChangeViewState ), viewState );
                return;
            }
            // Under DX9 code editing, Profile, Replace File, Settings and the format combo are
            // held off in the Normal, Editing, EditsApplied and OverrideApplied states; Profiled
            // and EditsProfiled enable those controls regardless of API.
            bool disableEdits = Database.GRAPHICS_API.DX9 == m_presenter.GraphicsApi;
            m_codeLeft.ChangeShaderCodeViewState( viewState, !disableEdits );
            switch( viewState ) {
                case ViewState.Empty:
                    this.profileButton.Enabled = false;
                    this.fileButton.Enabled = false;
                    this.settingsButton.Enabled = false;
                    this.applyButton.Enabled = false;
                    this.undoButton.Enabled = false;
                    this.revertButton.Enabled = false;
                    this.warningLabel.Visible = false;
                    this.EditsInProgress = false;
                    this.m_shaderSelector.AllowSelectionChanges = true;
                    this.m_sourceLevelComboBox.Enabled = false;
                    this.totalTimelabel.Visible = false;
                    this.labelMesaage.Text = "";
                    break;
                case ViewState.Normal:
                    this.profileButton.Enabled = !disableEdits;
                    this.fileButton.Enabled = !disableEdits;
                    this.settingsButton.Enabled = !disableEdits;
                    this.applyButton.Enabled = false;
                    this.undoButton.Enabled = false;
                    this.revertButton.Enabled = false;
                    this.warningLabel.Visible = false;
                    this.EditsInProgress = false;
                    this.m_shaderSelector.AllowSelectionChanges = true;
                    this.m_sourceLevelComboBox.Enabled = !disableEdits;
                    this.totalTimelabel.Visible = false;
                    this.labelMesaage.Text = "";
                    break;
                case ViewState.Profiled:
                    this.profileButton.Enabled = false;
                    this.fileButton.Enabled = true;
                    this.settingsButton.Enabled = true;
                    this.applyButton.Enabled = false;
                    this.undoButton.Enabled = false;
                    this.revertButton.Enabled = false;
                    this.warningLabel.Visible = false;
                    this.EditsInProgress = false;
                    this.m_shaderSelector.AllowSelectionChanges = true;
                    this.m_sourceLevelComboBox.Enabled = true;
                    this.totalTimelabel.Visible = true;
                    this.labelMesaage.Text = "";
                    break;
                case ViewState.Editing:
                    this.profileButton.Enabled = false;
                    this.fileButton.Enabled = !disableEdits;
                    this.settingsButton.Enabled = !disableEdits;
                    this.applyButton.Enabled = true;
                    this.undoButton.Enabled = true;
                    this.revertButton.Enabled = false;
                    this.warningLabel.Visible = true;
                    this.EditsInProgress = true;
                    // Shader selection is locked while edits are unapplied, so the user cannot
                    // switch shaders and lose them; Apply or Undo must leave this state first.
                    this.m_shaderSelector.AllowSelectionChanges = false;
                    this.m_sourceLevelComboBox.Enabled = false;
                    this.totalTimelabel.Visible = false;
                    this.labelMesaage.Text = "";
                    break;
                case ViewState.EditsApplied:
                    this.profileButton.Enabled = !disableEdits;
                    this.fileButton.Enabled = !disableEdits;
                    this.settingsButton.Enabled = !disableEdits;
                    this.applyButton.Enabled = false;
                    this.undoButton.Enabled = false;
                    this.revertButton.Enabled = true;
                    this.warningLabel.Visible = false;
                    this.EditsInProgress = false;
                    this.m_shaderSelector.AllowSelectionChanges = true;
                    this.m_sourceLevelComboBox.Enabled = !disableEdits;
                    this.totalTimelabel.Visible = false;
                    this.labelMesaage.Text = "";
                    break;
                case ViewState.EditsProfiled:
                    this.profileButton.Enabled = false;
                    this.fileButton.Enabled = true;
                    this.settingsButton.Enabled = true;
                    this.applyButton.Enabled = false;
                    this.undoButton.Enabled = false;
                    this.revertButton.Enabled = true;
                    this.warningLabel.Visible = false;
                    this.EditsInProgress = false;
                    this.m_shaderSelector.AllowSelectionChanges = true;
                    this.m_sourceLevelComboBox.Enabled = true;
                    this.totalTimelabel.Visible = true;
                    this.labelMesaage.Text = "";
                    break;
                case ViewState.OverrideApplied:
                    this.profileButton.Enabled = false;
                    this.fileButton.Enabled = false;
                    this.settingsButton.Enabled = false;
                    this.applyButton.Enabled = false;
                    this.undoButton.Enabled = false;
                    this.revertButton.Enabled = false;
                    this.warningLabel.Visible = false;
                    this.EditsInProgress = false;
                    this.m_shaderSelector.AllowSelectionChanges = true;
                    this.m_sourceLevelComboBox.Enabled = !disableEdits;
                    this.totalTimelabel.Visible = false;
                    // Only this state sets a message; every other state clears it.
                    this.labelMesaage.Text = "Experiments active; Editing disabled";
                    break;
            }
            this.m_previousViewState = this.m_viewState;
            this.m_viewState = viewState;
        }

        /// <summary>
        /// Steps back one transition, but never back into Editing; for example Editing then
        /// EditsApplied then UndoChangeState returns nothing, while Normal then Profiled returns to
        /// Normal.
        /// </summary>
        public void UndoChangeState() {
            if( this.m_previousViewState != ViewState.Editing ) {
                this.ChangeViewState( this.m_previousViewState );
            }
        }

        /// <summary>
        /// Also shows or hides the total-time label, so a later ChangeViewState may override its
        /// visibility.
        /// </summary>
        public void EnableShaderProfiling( bool enableShaderProfiling ) {
            this.labelTime.Visible = enableShaderProfiling;
            this.profileButton.Visible = enableShaderProfiling;
            this.totalTimelabel.Visible = enableShaderProfiling;
        }

        public void EnableIsaProfiling( bool isaProfiling ) {
            if( isaProfiling ) {
                // Each call with true appends another entry, and its list index becomes the
                // ShaderCodeFormat value passed on by SourceFormatChanged.
                this.m_sourceLevelComboBox.Items.Add( "Gen Asm" );
            }
        }

        public void ErgSelectionUpdate( IEnumerable<Stage> currentTree ) {
            if(InvokeRequired) 
            {
                BeginInvoke(new Action<IEnumerable<Stage>>(ErgSelectionUpdate), currentTree);
                return;
            }
            // An empty tree leaves the code view showing nothing by passing null code.
            this.m_shaderSelector.SetSelectionTree( currentTree );
            if( !currentTree.Any() ) {
                this.m_codeLeft.SetShaderCode( null );
            }
        }

        public void RefreshMetrics() {
            this.m_shaderSelector.RefreshMetrics();
        }

        public void RefreshShaderNames() {
            this.m_shaderSelector.RefreshShaderNames();
        }

        public void showTotalClocks(double totalClocks, double totalMs) {
            this.totalTimelabel.Visible = true;
            // Both values are concatenated with default number formatting, without rounding.
            this.totalTimelabel.Text = "Total shader time: " + totalMs + " μs (" + totalClocks + " Clocks)";
        }
        #region ShaderEdit Quit Handling
        public event EventHandler<ShaderEditStateChangeArgs> ShaderEditStateChange;
        void InvokeShaderEditStateChange( ShaderEditStateChangeArgs e ) {
            // Copying the delegate first keeps the null check and the call on the same handler
            // list.
            var handler = ShaderEditStateChange;
            if(handler != null)
                handler(this, e);
        }

        public bool EditsInProgress
        {
            get
            {
                return _editsInProgress;
            }
            private set
            {
                // The event fires only on a real change, so the repeated false assignments in
                // ChangeViewState raise nothing.
                if (_editsInProgress == value)
                    return;
                _editsInProgress = value;
                InvokeShaderEditStateChange( new ShaderEditStateChangeArgs( value ) );
            }
        }
        private bool _editsInProgress;
        #endregion

        private void CodeLeftTextChanged( object sender, ActiproSoftware.SyntaxEditor.DocumentModificationEventArgs e ) {
            Database.GRAPHICS_API graphicsApi = this.m_presenter.GraphicsApi;
            // && binds tighter than ||, so this is true for GLES, or for DX when the version is
            // D3D9 or the format is HLSL; for example, DX with a non-D3D9 version viewing assembly
            // gives false, and typing does not start an edit.
            bool isUncompiledFormat =
              graphicsApi == Database.GRAPHICS_API.GLES
              || graphicsApi == Database.GRAPHICS_API.DX && (
                this.m_presenter.DXAPIVersion == Database.GRAPHICS_DX_VERSION.D3D9 ||
                this.m_presenter.SourceFormat == ShaderCodeFormat.ShaderCodeFormat_HLSL );
            // Text set by ShowCode, PasteCode or revert is programmatic and ignored; only the
            // first user keystroke outside Editing and Empty asks the presenter to begin editing.
            if( !e.IsProgrammaticTextReplacement &&
                this.m_viewState != ViewState.Editing
                && this.m_viewState != ViewState.Empty ) {
                if( isUncompiledFormat )
                    this.m_presenter.EditShader();
            }
        }

        private void SourceFormatChanged( object sender, EventArgs e ) {
            // The combo index is cast straight to ShaderCodeFormat, so item order must match the
            // enum order.
            this.m_presenter.SourceFormat = (ShaderCodeFormat) this.m_sourceLevelComboBox.SelectedIndex;
            Settings.Default.ShaderCodeFormatType = this.m_sourceLevelComboBox.SelectedIndex;
            Settings.Default.Save();
        }

        #region Button Handlers

        /// <summary>
        /// Each button handler only forwards to the presenter, which decides the next view state
        /// through ChangeViewState.
        /// </summary>
        private void ProfileButtonClick( object sender, EventArgs e ) {
            this.m_presenter.Profile();
        }

        private void applyButton_Click( object sender, EventArgs e ) {
            this.m_presenter.Apply();
        }

        private void RevertShader( object sender, EventArgs e ) {
            this.m_presenter.RevertShader();
        }

        private void UndoEdits( object sender, EventArgs e ) {
            this.m_presenter.UndoEdits();
        }

        private void ReplaceFile( object sender, EventArgs e ) {
            this.m_presenter.ReplaceFile();
        }

        private void settingsButton_Click( object sender, EventArgs e ) {
            this.m_presenter.Settings();
        }

        #endregion
    }
}
