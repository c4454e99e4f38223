/*
 * Gives test code one object for driving the main window's tabs. The constructor looks up each tab
 * once from the layout and keeps a typed reference to it, and each public method forwards to the
 * matching tab. Tab selection goes through the layout itself. Geometry, experiment, pixel-history,
 * state and surface calls go straight to the stored tab objects. The layout must already hold its
 * tabs when this object is built, since the references are taken only once.
 */
using System.Collections.Generic;


namespace Framealyzer.Internals
{
    internal class TestTabInterface
    {
        /// <summary>
        /// Each field is filled once by the constructor; an as cast leaves a field null when the
        /// layout returns no tab or a tab of another type.
        /// </summary>
        private MainWindow.Tabs.ApiLog m_ApiLogTab;
        private MainWindow.Tabs.DeveloperConsole m_ConsoleTab;
        private MainWindow.Tabs.ErgDetails m_DetailsTab;
        private MainWindow.Tabs.ErgDetails m_FrameOverviewTab;
        private MainWindow.Tabs.Experiments m_ExperimentTab;
        /// <summary>
        /// Kept as a plain Control and cast to the geometry tab type at each call that uses it.
        /// </summary>
        private System.Windows.Forms.Control m_GeometryTab;
        private MainWindow.Tabs.PixelHistory m_PixelHistoryTab;
        private MainWindow.Tabs.ShaderConstantsView m_ShaderConstantsTab;
        private MainWindow.Tabs.Shaders2 m_ShadersTab;
        private MainWindow.Tabs.State m_StateTab;
        private MainWindow.Tabs.Texture m_TextureTab;
        private MainWindow.Tabs.NotADraw m_NotADrawTab;
        private MainWindow.MainLayout m_Layout;

        public TestTabInterface(MainWindow.MainLayout layout)
        {
            m_Layout = layout;
            m_ApiLogTab        = layout.GetTab(MainWindow.MainLayout.Tab.API_Log) as MainWindow.Tabs.ApiLog;
            m_ConsoleTab       = layout.GetTab(MainWindow.MainLayout.Tab.DeveloperConsole) as MainWindow.Tabs.DeveloperConsole;
            m_DetailsTab       = layout.GetTab(MainWindow.MainLayout.Tab.Details) as MainWindow.Tabs.ErgDetails;
            m_FrameOverviewTab = layout.GetTab(MainWindow.MainLayout.Tab.FrameOverview) as MainWindow.Tabs.ErgDetails;
            m_ExperimentTab    = layout.GetTab(MainWindow.MainLayout.Tab.Experiments) as MainWindow.Tabs.Experiments;
            m_GeometryTab      = layout.GetTab(MainWindow.MainLayout.Tab.Geometry);
            m_PixelHistoryTab  = layout.GetTab(MainWindow.MainLayout.Tab.PixelHistory) as MainWindow.Tabs.PixelHistory;
            m_StateTab         = layout.GetTab(MainWindow.MainLayout.Tab.State) as MainWindow.Tabs.State;
            m_ShaderConstantsTab = layout.GetTab(MainWindow.MainLayout.Tab.ShaderConstants) as MainWindow.Tabs.ShaderConstantsView;
            m_ShadersTab       = layout.GetTab(MainWindow.MainLayout.Tab.Shaders) as MainWindow.Tabs.Shaders2;
            m_TextureTab       = layout.GetTab(MainWindow.MainLayout.Tab.Texture) as MainWindow.Tabs.Texture;
            m_NotADrawTab      = layout.GetTab(MainWindow.MainLayout.Tab.NotADraw) as MainWindow.Tabs.NotADraw;
        }

        #region Geometry Tab

        /// <summary>
        /// Does nothing when the layout gave no geometry tab.
        /// </summary>
        public void WriteVisualizationImages(string basefilename)
        {
            if (m_GeometryTab != null)
            {
                ((MainWindow.Tabs.Geometry)m_GeometryTab).WriteVisualizationImages(basefilename);
            }
        }

        #endregion

        /// <summary>
        /// Selection is delegated to the layout rather than to any stored tab.
        /// </summary>
        public void SelectTab(MainWindow.MainLayout.Tab tab)
        {
            m_Layout.SelectTab(tab);
        }

        /// <summary>
        /// Maps each experiment kind to the string key handed to the experiment tab, so Scissor
        /// becomes "ScissorRect"; any kind not listed is ignored.
        /// </summary>
        public void ToggleExperimentCheckBox(ExperimentType type)
        {
            switch (type)
            {
            case ExperimentType.Texture:
                m_ExperimentTab.ChangeExperimentState("2x2Tex");
                break;
            case ExperimentType.Scissor:
                m_ExperimentTab.ChangeExperimentState("ScissorRect");
                break;
            case ExperimentType.SimplePixel:
                m_ExperimentTab.ChangeExperimentState("TrivialPixelShader");
                break;
            case ExperimentType.DisableErg:
                m_ExperimentTab.ChangeExperimentState("DontDraw");
                break;
            default:
                break;
            }
        }

        public void RotateGeometry(float x, float y, float z)
        {
            ((MainWindow.Tabs.Geometry)m_GeometryTab).RotateGeometry(x, y, z);
        }

        public void Screenshot(string filename)
        {
            ((MainWindow.Tabs.Geometry)m_GeometryTab).Screenshot(filename);
        }

        public void SwitchPipelineStage(GeometryPipelineStage stage)
        {
            ((MainWindow.Tabs.Geometry)m_GeometryTab).SwitchPipelineStage(stage);
        }

        public void Geometry_SetPositionIndex(int index)
        {
        }

        public void SwitchSurface(MainWindow.Tabs.NotADraw.CurrentSurface surface)
        {
            m_NotADrawTab.SetSurface(surface);
        }

        /// <summary>
        /// Uses Invoke to pass the point to the thread that owns the pixel history control, so that
        /// tab's callback runs there; the call is made only when InvokeRequired reports a different
        /// thread.
        /// </summary>
        public void GetPixelHistoryFromTab(int x, int y)
        {
            if (m_PixelHistoryTab.InvokeRequired)
            {
                m_PixelHistoryTab.Invoke(new System.Action<System.Drawing.Point>(m_PixelHistoryTab.PixelSelectCallback2), new System.Drawing.Point(x, y));
            }
        }

        /// <summary>
        /// Reads the displayed value of one named property on one page of the state tab.
        /// </summary>
        public string GetStateProperty(string page, string name)
        {
            return m_StateTab.GetPropertyValueDisplay(page, name);
        }

        internal bool AttemptPixelHistoryRefresh()
        {
            return m_PixelHistoryTab.AttemptPixelHistoryRefresh();
        }

        internal bool AttemptPixelHistorySelectErgs()
        {
            return m_PixelHistoryTab.AttemptPixelHistorySelectErgs();
        }

        /// <summary>
        /// Returns whatever list the pixel history tab's own property gives.
        /// </summary>
        internal List<int> ErgsAffectingPixel
        {
            get
            {
                return m_PixelHistoryTab.ErgsAffectingPixel;
            }
        }
    }
}
