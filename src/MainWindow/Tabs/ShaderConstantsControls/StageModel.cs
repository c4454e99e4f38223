/*
 * Supplies the shader-constants view with data for one shader stage. ConstantsList pairs each erg
 * with the state block at the same position. It yields the erg ID with that stage's constant
 * buffer info and skips ergs that have none. GetConstantData loads buffers one at a time, waiting
 * for each loader's completion callback before yielding its bytes. It throws once the token is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Framealyzer.MainWindow.Tabs.ShaderConstantsControls;
using DBCommon;
using Database;
using Database.Elements;
using Database.Liaisons;
using static Database.Liaisons.State;
using Database.Liaisons.XmlDataFormats;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls 
{
    // The Model for a single shader stage (Pixel Shader, for example)
    public class StageModel : IStageModel
    {
        private readonly ShaderStage _shaderStage;

        public StageModel(ShaderStage shaderStage)
        {
            _shaderStage = shaderStage;
        }

        #region Implementation of IStageModel
        public string ConstantsName
        {
            get { return LiaisonsBase.MisterOfficer.GetShaderConstantsName(); }
        }

        public IEnumerable<Tuple<ID, List<ConstantBufferInfo>>> ConstantsList
        {
            get
            {
                var ergs = FrameDB.MrsCutie.GetErgsWithState();
                var stateBlocks = FrameDB.MrsCutie.GetStateBlocks();
                // Both lists are fetched when enumeration begins and read by the same index, so
                // stateBlocks must be at least as long as ergs.
                for (int i = 0; i < ergs.Count; ++i)
                {
                    var constantBufferInfo = stateBlocks[i].MyLiaison.GetConstantBufferInfo(_shaderStage);
                    if(constantBufferInfo == null || constantBufferInfo.Count == 0)
                        continue;
                    yield return new Tuple<ID, List<ConstantBufferInfo>>(ergs[i].Id, constantBufferInfo);
                }
            }
        }

        /// <summary>
        /// The two ID sequences are matched by position, and ergIDList must be at least as long.
        /// Nothing runs until enumeration. A pair whose loader is null yields nothing, so results
        /// can be fewer than the IDs and lose their positional match.
        /// </summary>
        public IEnumerable<byte[]> GetConstantData(IEnumerable<ID> currentConstantID, IEnumerable<ID> ergIDList, ConstantBufferType bufferType, CancellationToken token)
        {
            ConstantBufferLoader loader = null;
            using (var auto = new AutoResetEvent(false))
            {
                var constantIDList = currentConstantID.ToList();
                var ergIDList1 = ergIDList.ToList();
                for(int j = 0; j < constantIDList.Count; ++j)
                {
                    token.ThrowIfCancellationRequested();

                    var currentID = constantIDList[j];
                    var currentErgID = ergIDList1[j];
                    loader = LiaisonsBase.MisterOfficer.SudoLoadMeAConstantBuffer(currentErgID, currentID, bufferType, o => auto.Set());
                    if (loader == null)
                    {
                        // This clears any signal, so it cannot release the next pair's wait early.
                        auto.Reset();
                        continue;
                    }
                    // While waiting, cancelling the token calls loader.Cancel, and the
                    // registration ends once the wait returns.
                    using (token.Register(loader.Cancel))
                    {
                        auto.WaitOne();
                    }
                    yield return loader.BinaryData;
                }
            }
        }
        #endregion
    }
}
