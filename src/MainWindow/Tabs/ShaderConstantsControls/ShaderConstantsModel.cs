/*
 * Supplies shader stages to the shader constants UI: a map from each stage to its display name
 * built from LiaisonsBase.MisterOfficer, and a new StageModel for each requested stage.
 */
using System.Collections.Generic;
using Database.Liaisons;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    public class ShaderConstantsModel : IShaderConstantsModel
    {
        public Dictionary<ShaderStage, string> GetShaderStagesDictionary()
        {
            // Built on the first call and cached, so later calls return the same instance. A stage
            // listed twice would make Add throw.
            if (_dictionary == null)
            {
                List<ShaderStage> list = LiaisonsBase.MisterOfficer.GetShaderStageList();

                _dictionary = new Dictionary<ShaderStage, string>();

                foreach (ShaderStage stage in list)
                {
                    _dictionary.Add(stage, LiaisonsBase.MisterOfficer.GetShaderStageString(stage));
                }
            }

            return _dictionary;
        }

        public IStageModel GetStageModel(ShaderStage shaderStage)
        {
            return new StageModel(shaderStage);
        }

        private Dictionary<ShaderStage, string> _dictionary;
    }
}
