/*
 * Manages one bar graph view and its shared toolbar for a subclass, wiring toolbar buttons and
 * axis menus to overridable handlers only while the graph is active. Activate subscribes all seven
 * toolbar events and shows the view before calling OnActivate. Deactivate unsubscribes them and
 * hides the view before calling OnDeactivate, so the two calls should alternate. SetShaderEditing
 * installs or clears a click handler that warns about unapplied shader edits. Initialize only
 * forwards to OnInitialize.
 */
using System;
using System.Windows.Forms;
using Framealyzer.MainWindow.Controls;
using gpaBarGraph;

namespace Framealyzer.MainWindow.TopLevel
{
    /// <summary>
    /// Shared interface of the FPS and Instructions bar graphs
    /// </summary>
    public abstract class BarGraphControllerBase : IErgBarGraphController
    {
        public abstract string Name { get; }
        public abstract void ResetMetricSelection();
        public abstract void MakeRenderTargetAware(ISideshowTest sideshow);

        /// <summary>
        /// Stops BarGraphClickHandler from opening a second warning while one is open; it is true
        /// only for the duration of the MessageBox call.
        /// </summary>
        private bool m_bMessageShown;
        protected readonly IBarGraphButtons m_toolBar;
        protected gpaBarGraph.IBarGraphView m_barGraph;

        protected BarGraphControllerBase(IBarGraphButtons mToolBar, gpaBarGraph.IBarGraphView barGraph)
        {
            m_toolBar = mToolBar;
            m_barGraph = barGraph;
        }

        private void RegisterButtons()
        {
            // The plus buttons go to the Decrease handlers and the minus buttons to the Increase
            // handlers, for both X and Y.
            m_toolBar.XPlusClick += XScaleDecrease;
            m_toolBar.XMinusClick += XScaleIncrease;
            m_toolBar.YPlusClick += YScaleDecrease;
            m_toolBar.YMinusClick += YScaleIncrease;
            m_toolBar.ZoomOutClick += ZoomOutButtonClicked;
            m_toolBar.XAxisSelectionChanged += XAxisMenuChanged;
            m_toolBar.YAxisSelectionChanged += YAxisMenuChanged;

        }
        private void UnRegisterButtons()
        {
            // Must remove exactly what RegisterButtons adds; any handler left out stays subscribed
            // after Deactivate and fires for a hidden graph.
            m_toolBar.XPlusClick -= XScaleDecrease;
            m_toolBar.XMinusClick -= XScaleIncrease;
            m_toolBar.YPlusClick -= YScaleDecrease;
            m_toolBar.YMinusClick -= YScaleIncrease;
            m_toolBar.ZoomOutClick -= ZoomOutButtonClicked;
            m_toolBar.XAxisSelectionChanged -= XAxisMenuChanged;
            m_toolBar.YAxisSelectionChanged -= YAxisMenuChanged;
        }

        /// <summary>
        /// Not abstract because the Frame Rate bar graph doesn't need these
        /// </summary>

        protected virtual void ZoomOutButtonClicked(object sender, EventArgs e)
        {
        }
        protected virtual void YScaleIncrease(object sender, EventArgs e)
        {
        }
        protected virtual void YScaleDecrease(object sender, EventArgs e)
        {
        }
        protected virtual void XScaleIncrease(object sender, EventArgs e)
        {
        }
        protected virtual void XScaleDecrease(object sender, EventArgs e)
        {
        }
        protected virtual void XAxisMenuChanged(object sender, EventArgs e)
        {
        }
        protected virtual void YAxisMenuChanged(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Passthrough virtual functions
        /// </summary>
        public void Initialize()
        {
            OnInitialize();
        }

        public void Activate()
        {
            // Each call adds the handlers again, so two Activate calls without a Deactivate
            // between them would run every handler twice per click.
            RegisterButtons();
            m_barGraph.Visible = true;
            OnActivate();
        }
        public void Deactivate()
        {
            UnRegisterButtons();
            m_barGraph.Visible = false;
            OnDeactivate();
        }
        /// <summary>
        /// When in shaderEditor mode, set click handler to detect clicks that attempt to change the erg selection
        /// </summary>

        public void SetShaderEditing(bool editingShaders)
        {
            // The cast gives null a delegate type so the call binds to the VoidCallback form,
            // which clears the handler when shader editing ends.
            if (editingShaders)
                m_barGraph.SetClickHandler(BarGraphClickHandler);
            else
                m_barGraph.SetClickHandler((VoidCallback)null);
        }

        /// <summary>
        /// Check to see if message is displayed already, in which case we don't want to display another
        /// </summary>

        void BarGraphClickHandler()
        {
            // A click that arrives while the modal box is still open does nothing, because the
            // flag is only reset after the box is dismissed.
            if (!m_bMessageShown)
            {
                m_bMessageShown = true;
                MessageBox.Show(LocalizationStrings.Shader_UnappliedEditsWhenSelectingErgs,
                                LocalizationStrings.Shader_Warning);
                m_bMessageShown = false;
            }
        }

        /// <summary>
        /// Virtual hooks -- these do nothing unless overridden.
        /// </summary>
        protected virtual void OnInitialize()
        {
        }

        /// <summary>
        /// OnActivate runs after the buttons are registered and the view is shown; OnDeactivate
        /// runs after they are removed and the view is hidden.
        /// </summary>
        protected virtual void OnActivate() { }
        protected virtual void OnDeactivate() { }
    }
}
