/*
 * Represents one shader of a pipeline stage in the shaders presenter, as a list of Erg items with
 * original and modified shader IDs and timing figures. Selecting clears the presenter's shader and
 * then selects the modified ID. Revert points the modified ID back at the original. SelectErgs
 * makes every erg ID given at construction active.
 */
using System.Collections.Generic;
using System.Linq;
using DBCommon;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Presenter
{
    public class Shader : List<Erg>, IShaderMetrics, ISelectable
    {
        public ID OriginalShaderID { get; private set; }
        public ID ModifiedShaderID { get; set; }

        private readonly Stage _parent;
        private readonly ShadersPresenter _presenter;
        private readonly IEnumerable<ID> _allShaderErgs;

        public Shader(ID shaderID, ID modifiedShaderID, Stage parent, ShadersPresenter presenter, IEnumerable<ID> allShaderErgs)
        {
            _parent = parent;
            _presenter = presenter;
            _allShaderErgs = allShaderErgs;
            OriginalShaderID = shaderID;
            ModifiedShaderID = modifiedShaderID;
        }

        public double GPUTime { get; set; }
        public double GPUPercent { get; set; }
        public int NumErgs { get; set; }

        public void Select()
        {
            // A shader built without a presenter ignores both Select and Unselect.
            if (_presenter == null)
                return;

            _presenter.ClearShader();
            _presenter.SelectShader(ModifiedShaderID);
        }
        public void Unselect()
        {
            if (_presenter == null)
                return;

            _presenter.ClearShader();
        }

        public void SelectErgs()
        {
            // The ID sequence is materialized on each call, so a lazy query passed to the
            // constructor is run again here.
            Main.ErgManager.SetActive(_allShaderErgs.ToList());
        }

        /// <summary>
        /// The pipeline stage that this shader corresponds to.
        /// </summary>
        public string Stage
        {
            get { return _parent.Name; }
        }

        /// <summary>
        /// Returns this shader to its unmodified state.
        /// </summary>
        public void Revert()
        {
            // After this, Select picks the original shader again, because Select always uses
            // ModifiedShaderID.
            ModifiedShaderID = OriginalShaderID;
        }
    }
}
