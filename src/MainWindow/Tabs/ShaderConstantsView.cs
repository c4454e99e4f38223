using System.Windows.Forms;
using Framealyzer.MainWindow.Tabs.ShaderConstantsControls;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// The Shader Constants tab: one sub-tab per shader stage, each holding a StageView that the
    /// ShaderConstantsPresenter fills.
    /// </summary>
    public class ShaderConstantsView : UserControl, IShaderConstantsView
    {
        private TabControl m_stageTabs;

        public ShaderConstantsView()
        {
            m_stageTabs = new TabControl();
            m_stageTabs.Dock = DockStyle.Fill;
            Controls.Add(m_stageTabs);
        }

        /// <summary>
        /// Adds a tab page named after the stage and returns the view it holds.
        /// </summary>
        public IStageView AddTab(string name)
        {
            StageView stageView = new StageView();
            stageView.Name = name;
            stageView.Dock = DockStyle.Fill;

            TabPage page = new TabPage(name);
            page.Controls.Add(stageView);
            m_stageTabs.TabPages.Add(page);
            return stageView;
        }
    }
}
