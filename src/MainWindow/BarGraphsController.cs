/*
 * Connects the bar graph view's dance controllers to the toolbar's view selector and keeps one of
 * them active at a time, with the choice remembered in settings. The work waits for the main
 * instance's Initializing event. At that point each controller is initialized, given the sideshow
 * if one was set earlier, and added as a toolbar option. Then the saved selection, or failing that
 * the first controller, is activated. Later toolbar changes swap the active controller and record
 * its name, and settings are saved on CleaningUp.
 */
using System;
using System.Linq;
using Database;
using static Database.FrameDB;
using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.TopLevel;
using Framealyzer.Properties;
using Settings = Framealyzer.Properties.Settings;

namespace Framealyzer.MainWindow
{
    /// <summary> Handles all bar graph-related operations. </summary>
    public class BarGraphsController
    {
        #region Fields

        private readonly IBarGraphView m_barGraphView;
        private readonly IToolBar m_toolBar;

        /// <summary>
        /// The single controller that is currently active. It is kept equal to the toolbar's
        /// CurrentSelection by the change handler.
        /// </summary>
        private IErgBarGraphController m_selectedDancer;
        /// <summary>
        /// Set by MakeRenderTargetAware and read only in MainInitializing.
        /// </summary>
        private ISideshowTest m_sideShow;

        #endregion //Fields

        public BarGraphsController(IToolBar toolBar, IBarGraphView barGraphView)
        {
            m_toolBar = toolBar;
            m_barGraphView = barGraphView;

            Main.Instance.Initializing += MainInitializing;
            Main.Instance.CleaningUp += CleaningUp;
        }

        private void MainInitializing(object sender, EventArgs e)
        {
            foreach (var c in m_barGraphView.DanceControllers)
            {
                c.Initialize();
                if (m_sideShow != null)
                    c.MakeRenderTargetAware(m_sideShow);
                m_toolBar.AddViewOption(c.Name, c);
            }

            // Matches the saved selection by controller Name. When no controller matches, the next
            // line falls back to the first one.
            m_selectedDancer = m_barGraphView.DanceControllers.FirstOrDefault(dc => dc.Name == Settings.Default.DanceSelection);
            m_selectedDancer = m_selectedDancer ?? m_barGraphView.DanceControllers.First();

            m_toolBar.CurrentSelection = m_selectedDancer;
            if (m_selectedDancer!=null)
                m_selectedDancer.Activate();

            // The handler is attached only after CurrentSelection has been assigned above, so that
            // initial assignment cannot reach it.
            m_toolBar.SelectedViewChanged += DanceSelectorSelectedViewChanged;
        }

        private void CleaningUp(object sender, EventArgs e)
        {
            Settings.Default.Save();
        }

        private void DanceSelectorSelectedViewChanged(object sender, EventArgs e)
        {
            // Ignores a cleared selection and a reselection of the active controller, so no
            // controller is activated twice in a row.
            if (m_toolBar.CurrentSelection != null && m_toolBar.CurrentSelection != m_selectedDancer)
            {
                m_selectedDancer.Deactivate();
                m_selectedDancer = m_toolBar.CurrentSelection;
                m_selectedDancer.Activate();

                // Changes only the in-memory setting. CleaningUp writes it out with Save.
                Settings.Default.DanceSelection = m_selectedDancer.Name;
            }
        }

        public void ResetMetricSelection()
        {
            foreach (var c in m_barGraphView.DanceControllers) c.ResetMetricSelection();
        }

        public void SetShaderEditing(bool editingShaders)
        {
            foreach (var c in m_barGraphView.DanceControllers) c.SetShaderEditing(editingShaders);
        }

        public void MakeRenderTargetAware(ISideshowTest sideshow)
        {
            // Only stores the sideshow. Controllers receive it in MainInitializing, so a call made
            // after Initializing has fired reaches none of them.
            m_sideShow = sideshow;
        }
    }
}
