using System.Collections.Generic;
using Database.Liaisons;
using Database;
using System.Windows;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Presenter
{
    /// <summary>
    /// A shader stage as a list of its shaders, carrying the stage's totals for the metrics view.
    /// </summary>
    public class Stage : List<Shader>, IShaderMetrics, ISelectable
    {
        private readonly ShaderStage _stage;
        private readonly string _name;
        private readonly ShadersPresenter _presenter;

        public Stage(ShaderStage stage, string name, ShadersPresenter presenter)
        {
            _stage = stage;
            _name = name;
            _presenter = presenter;
        }
        #region Properties
        /// <summary>
        /// Get the underlying shader stage this class represents.
        /// </summary>
        public ShaderStage ShaderStage { get { return _stage; } }

        /// <summary>
        /// The name of the shader stage.
        /// </summary>
        public string Name { get { return _name; } }

        /// <summary>
        /// The cumulative GPU time of all shaders in the stage.
        /// </summary>
        public double GPUTime { get; set; }

        /// <summary>
        /// The relative percentage of GPU time of this stage to all shader stages.
        /// </summary>        
        public double GPUPercent { get; set; }

        /// <summary>
        /// The cumulative draw count in the loaded frame
        /// </summary>
        public int NumErgs { get; set; }
        #endregion

        #region Public Methods        
        /// <summary>
        /// Triggered when the shader stage is selected. Clears the rest of the selction.
        /// </summary>
        public void Select()
        {
            // The presenter may be null, and then selecting does nothing.
            if (_presenter != null)
            {
                _presenter.ClearShader();
            }
        }

        public void Unselect()
        {
            // not used.
        }
        #endregion Public Methods
    }
}
