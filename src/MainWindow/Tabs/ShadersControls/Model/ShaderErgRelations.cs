using System;
using System.Collections.Generic;
using System.Linq;
using Database;
using Database.Elements;
using Database.Liaisons;
using DBCommon;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model
{
    public class ShaderErgRelations : IShaderErgRelations
    {
        private bool _dirty = true;
        private object _dataLock = new object();
        private IEnumerable<ID> _selectedErgs;
        public IEnumerable<ID> SelectedErgs
        {
            get
            {
                return _selectedErgs;
            }
            set
            {
                // This is a reference comparison. Assigning the same collection object again does
                // not mark the maps for rebuild, even if its contents changed.
                if (value == _selectedErgs) return;
                lock (_dataLock)
                {
                    _selectedErgs = value;
                    _dirty = true;
                }
            }
        }
        private Dictionary<ID, List<ShaderChangePair>> _ergShaderDictionary;
        private Dictionary<ID, List<ID>> _shaderErgDictionary;
        private Dictionary<ID, ShaderStage> _shaderStageDictionary;
        private Dictionary<ID, StateBlock> _ergStateblockDictionary;
        private Dictionary<ID, List<ID>> _shaderAllErgDictionary;


        public IEnumerable<Tuple<ShaderStage, String>> GetStages()
        {
            lock (_dataLock)
            {
                if (_dirty) BuildRelationships();
                return _shaderStageDictionary.Values.Distinct().Select(stage =>
                {
                    return Tuple.Create(stage, Database.Liaisons.LiaisonsBase.MisterOfficer.GetShaderStageString(stage));
                });
            }
        }


        public IEnumerable<ShaderChangePair> GetShaders(ShaderStage stage)
        {
            lock (_dataLock)
            {
                if (_dirty) BuildRelationships();
                return _ergShaderDictionary.Values.
                    SelectMany((List<ShaderChangePair> list) => list).
                    Distinct().
                    Where((ShaderChangePair tuple) => tuple.Stage == stage);
            }
        }


        public IEnumerable<Tuple<ID, int>> GetErgs(ID shader)
        {
            lock (_dataLock)
            {
                if (_dirty) BuildRelationships();
                if (_shaderErgDictionary.ContainsKey(shader))
                {
                    // Each result pairs an erg ID with its index in the frame.
                    return _shaderErgDictionary[shader].Select((ID ergID) => { return new Tuple<ID, int>(ergID, FrameDB.MrsCutie.GetErgIndexById(ergID)); }); 
                }
                // An unknown shader yields an empty sequence, not an error.
                return Enumerable.Empty<Tuple<ID, int>>();
            }
        }

        public IEnumerable<ID> GetAllErgs(ID shaderID)
        {
            lock(_dataLock)
            {
                if (_dirty) BuildRelationships();
                // Throws KeyNotFoundException for a shader that is bound in no erg.
                return _shaderAllErgDictionary[shaderID];
            }
        }

        public IShaderData GetShaderData(ID shaderID)
        {
            lock(_dataLock)
            {
                if (_dirty) BuildRelationships();
                // Returns null when the shader is not bound in any selected erg.
                ShaderData data = null;
                ShaderStage stage;
                if(_shaderStageDictionary.TryGetValue(shaderID, out stage))
                {
                    data = new ShaderData(shaderID, stage);
                }
                return data;
            }
        }

        public IShaderMetrics GetShaderMetrics()
        {
            return new ShaderMetrics(SelectedErgs);
        }

        public ShaderProfileErgBatch GetProfileBatchManager(ID shaderID)
        {
            lock (_dataLock)
            {
                // GetErgs takes the same lock again. Monitor locks are re-entrant on the same
                // thread, so this does not deadlock.
                IEnumerable<ID> ergs = GetErgs(shaderID).Select((Tuple<ID, int> tuple) => { return tuple.Item1; });
                ShaderStage stage = _shaderStageDictionary[shaderID];
                return new ShaderProfileErgBatch(ergs, stage);
            }
        }

        public Database.Elements.StateBlock GetStateBlockForErg(ID erg)
        {
            lock(_dataLock)
            {
                if (_dirty) BuildRelationships();
                // Only selected ergs are mapped, so other ergs throw KeyNotFoundException.
                return _ergStateblockDictionary[erg];
            }
        }

        public ShaderStage GetShaderStage(ID shaderID)
        {
            lock(_dataLock)
            {
                if (_dirty) BuildRelationships();
                return _shaderStageDictionary[shaderID];
            }
        }

        public Database.GRAPHICS_API GetGraphicsAPI()
        {
            return FrameDB.MrsCutie.GraphicsApi;
        }

        public Database.GRAPHICS_DX_VERSION GetDXVersion()
        {
            return FrameDB.MrsCutie.GraphicsDXVersion;
        }

        public Database.GRAPHICS_OGL_VERSION GetOGLVersion()
        {
            return FrameDB.MrsCutie.GraphicsOGLVersion;
        }

        public bool IsShaderModified(ID shaderID)
        {
            lock(_dataLock)
            {
                if (_dirty) BuildRelationships();
                Boolean isModified = false;
                List<ID> ergs = null;
                if (_shaderErgDictionary.TryGetValue(shaderID, out ergs))
                {
                    // Any erg bound to this shader carries the same original/edited pair for its
                    // stage, so the first one is enough.
                    List<ShaderChangePair> changes = _ergShaderDictionary[ergs.First()]; // Any erg; erg is irrelevant to this request.
                    ShaderStage stage = _shaderStageDictionary[shaderID];
                    // First throws if no pair matches the stage. The stage map and the erg map are
                    // filled from the same pairs, so a match is expected.
                    ShaderChangePair littleShader = changes.First((ShaderChangePair candidate) => { return candidate.Stage == stage; }); // Get the changes for the current stage
                    isModified = littleShader.IsModified;
                }

                return isModified;
            }
        }

        /// <summary>
        /// This only marks the maps stale. The rebuild happens inside the next query that checks
        /// the flag.
        /// </summary>
        public void RefreshRelations()
        {
            _dirty = true;
        }

        public void RevertShader(ID shaderID)
        {
            lock(_dataLock)
            {
                if (_dirty) BuildRelationships();
                List<ID> ergs = _shaderErgDictionary[shaderID];
                IEnumerable<StateBlock> blocks = ergs.Select((ID ergID) => { return _ergStateblockDictionary[ergID]; });
                // All ergs recorded for one edited shader share its stage, so one stage index
                // serves every block.
                int stage = Database.Liaisons.LiaisonsBase.MisterOfficer.GetShaderStage(_shaderStageDictionary[shaderID]); // For all shaders modified, they have the same shader stage. Pick the first one as an example.
                // The original shader is read from the first block only and then written into
                // every block that binds the edited shader.
                List<ID> originalShaders = blocks.First().MyOriginalLiaison.GetShaders();
                ID originalShaderAtStage = originalShaders[stage];
                foreach (StateBlock block in blocks)
                {
                    block.MyLiaison.SetShaderAtPipelineStage(originalShaderAtStage, stage);
                }

                // Binding changes make the maps stale, so the next query rebuilds them.
                _dirty = true;
            }
        }

        /// <summary>
        /// Rebuilds all maps from the frame database. Ergs and state blocks are paired by position:
        /// blocks[i] is taken as the state block of ergIDs[i], so both lists must have the same
        /// order and count.
        /// </summary>
        private void BuildRelationships()
        {
            lock (_dataLock)
            {
                List<Erg> ergs = FrameDB.MrsCutie.GetErgsWithState();
                List<ID> ergIDs = ergs.Select((Erg erg) => { return erg.Id; }).ToList();
                List<StateBlock> blocks = FrameDB.MrsCutie.GetStateBlocks();
                List<ShaderStage> stages = Database.Liaisons.LiaisonsBase.MisterOfficer.GetShaderStageList();

                _shaderAllErgDictionary = new Dictionary<ID, List<ID>>();
                _ergShaderDictionary = new Dictionary<ID, List<ShaderChangePair>>();
                _shaderErgDictionary = new Dictionary<ID, List<ID>>();
                _shaderStageDictionary = new Dictionary<ID, ShaderStage>();
                _ergStateblockDictionary = new Dictionary<ID, StateBlock>();


                for (int i = 0; i < ergIDs.Count; i++)
                {
                    ID ergID = ergIDs[i];

                    Boolean isComputeShader = Main.Cutie.GetErgById(ergID).MyLiaison.GetCallSubType() == CALL_SUB_TYPE.CALL_SUB_COMPUTE;
                    ID computeShader = blocks[i].MyLiaison.GetComputeShader();

                    List<ID> shaders = blocks[i].MyLiaison.GetShaders();
                    List<ID> originalBlockShaders = blocks[i].MyOriginalLiaison.GetShaders();

                    IEnumerable<ID> shadersInBlock = shaders.Where((ID shader) => { return shader.value != 0; }); // Only 'work' on shaders that are in use in the block. Shaders with values (ID)0 are unused/unbound.
                    foreach (ID shaderID in shadersInBlock)
                    {
                        List<ID> allErgs = null;
                        if (!_shaderAllErgDictionary.TryGetValue(shaderID, out allErgs))
                        {
                            allErgs = new List<ID>();
                            _shaderAllErgDictionary.Add(shaderID, allErgs);
                        }

                        // Only add the compute ID to the dictionary if it actually corresponds to a compute erg.
                        if ((isComputeShader && shaderID == computeShader) || shaderID != computeShader)
                        {
                            allErgs.Add(ergID);
                        }
                    }

                    // Only perform these operations on ergs that are part of the currently selected events.
                    if (SelectedErgs.Contains(ergID))
                    {
                        List<ShaderChangePair> changePairs = new List<ShaderChangePair>();
                        for (int j = 0; j < stages.Count; j++)
                        {

                            // A compute stage entry is kept only for compute ergs. All other
                            // stages are kept for every erg, so a draw call never reports a
                            // compute shader.
                            if ((isComputeShader && stages[j] == ShaderStage.STAGE_CS) || stages[j] != ShaderStage.STAGE_CS) // Only let compute shaders modify the compute stage
                            {
                                // Each block's shader list is indexed by stage position, so j must
                                // follow the same order as the list from GetShaderStageList.
                                if (originalBlockShaders[j] != ((ID)0)) // Instead of checking for modifications, check if the original is null - which in FrameAnalyzer World means unbound/does not exist.
                                {
                                    ShaderChangePair change = new ShaderChangePair(originalBlockShaders[j], shaders[j], stages[j]);

                                    changePairs.Add(change);
                                }
                            }
                        }

                        // Ergs with no bound original shader get no entry here, so callers that
                        // index this map by erg must only use ergs taken from the shader lists.
                        if (changePairs.Count > 0)
                        {
                            _ergShaderDictionary.Add(ergID, changePairs); // Record our changes FOR THIS STATEBLOCK!
                        }

                        foreach (ShaderChangePair pair in changePairs)
                        {
                            List<ID> ergList = null;
                            // This map is keyed by the edited (current) shader ID, not the
                            // original. Lookups by ID therefore find the ergs where that shader is
                            // bound now.
                            if (!_shaderErgDictionary.TryGetValue(pair.ModifiedID, out ergList)) // Get the erg list for a shader, or create it if it doesn't exist.
                            {
                                ergList = new List<ID>();
                                _shaderErgDictionary.Add(pair.ModifiedID, ergList);
                            }

                            ergList.Add(ergID); // All shaders get the erg they're bound in added to the erg dictionary.
                        }

                        _ergStateblockDictionary.Add(ergID, blocks[i]); // Map the ID for the state block of this ID.

                        // Reset the shader state map for each erg we visit
                        foreach (ShaderChangePair pair in changePairs)
                        {
                            // Later ergs overwrite earlier entries, so if an ID appears at several
                            // stages, the last selected erg visited decides its stage.
                            _shaderStageDictionary[pair.OriginalID] = pair.Stage;
                            _shaderStageDictionary[pair.ModifiedID] = pair.Stage;
                        }
                    }
                }

                _dirty = false;
            }
        }

        /// <summary>
        /// Reports true as soon as one erg bound to the shader has an override that the shader
        /// editor cannot handle. If no erg uses the shader, it reports false.
        /// </summary>
        public bool AreShaderOverridesApplied(ID shaderId)
        {
            lock (_dataLock)
            {
                var ergsUsingShader = GetErgs(shaderId);
                // If an erg is modified in a way that is incompatible with the shader, then it cannot be opened in the shader editor.
                // Also, we can allow this erg to be changed as it may not use the shader, or may be only an analysis erg, or it could be a
                // vertex shader overridden to a geometry shader but not used in a draw call, etc.
                // Look for settings that the shader editor is not programmed to work around.
                foreach (var ergInfo in ergsUsingShader)
                {
                    var ergId = ergInfo.Item1;
                    var stateblock = GetStateBlockForErg(ergId);
                    uint flags_override_domain_ds = ((uint)FLAGS_OVERRIDE.FLAGS_OVERRIDE_DOMAIN_DS);
                    uint flags_override_valid_for_gs_only = ((uint)FLAGS_OVERRIDE.FLAGS_OVERRIDE_INSTANCE_GS);
                    uint stateblock_overrides = stateblock.MyLiaison.GetOverrideFlags();
                    // If DOMAIN_DS override is applied, it is likely to break shader editing.
                    if ((stateblock_overrides & flags_override_domain_ds) != 0)
                    {
                        return true;
                    }
                    // If INSTANCE_GS is applied and the shader is GS, it is likely to break shader editing.
                    if (((stateblock_overrides & flags_override_valid_for_gs_only) != 0) && (GetShaderStage(shaderId) == ShaderStage.STAGE_GS))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }


    /// <summary>
    /// Links the shader that was originally captured at a stage to the shader bound there now. Both
    /// are the same ID when nothing was edited.
    /// </summary>
    public class ShaderChangePair : IEquatable<ShaderChangePair>
    {
        public ID OriginalID { get; private set; }
        public ID ModifiedID { get; private set; }
        public ShaderStage Stage { get; private set; }
        public Boolean IsModified { get { return OriginalID != ModifiedID; } }


        public ShaderChangePair(ID originalID, ID modifiedID, ShaderStage stage)
        {
            OriginalID = originalID;
            ModifiedID = modifiedID;
            Stage = stage;
        }

        /// <summary>
        /// Equality compares only the two IDs and ignores Stage. Distinct in GetShaders therefore
        /// merges pairs that have the same IDs at different stages.
        /// </summary>
        public bool Equals(ShaderChangePair other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.OriginalID.Equals(OriginalID) && other.ModifiedID.Equals(ModifiedID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(ShaderChangePair)) return false;
            return Equals((ShaderChangePair)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the two ID hashes. For example, hashes 2 and 5 give 2*397 ^ 5 = 794 ^ 5 =
                // 799. Overflow wraps instead of throwing.
                return (OriginalID.GetHashCode() * 397) ^ ModifiedID.GetHashCode();
            }
        }

        public static bool operator ==(ShaderChangePair left, ShaderChangePair right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ShaderChangePair left, ShaderChangePair right)
        {
            return !Equals(left, right);
        }
    }
}
