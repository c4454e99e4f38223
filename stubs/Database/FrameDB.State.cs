// Stand-in for the frame database's state-block, data-block and resource queries, and the hooks
// through which edits and experiments reach the rest of the library (metrics, images, revert).
using System;
using System.Collections.Generic;
using System.Linq;
using DBCommon;
using Database.Elements;
using Database.Liaisons;
using Database.Playback.Regions;

namespace Database
{
    /// <summary>What an edit or experiment changes about one erg (for the metric code).</summary>
    internal class ErgEdit
    {
        public bool DrawNothing, Scissor1x1, SimplePixelShader, Textures2x2;
        public Dictionary<uint, int> MaxMips;
        /// <summary>Per stage code (VS..CS): the length of the shader bound now, where it differs.</summary>
        public Dictionary<string, int> ShaderLength = new Dictionary<string, int>();
    }

    public partial class FrameDB
    {
        const uint StateBlockIdBase = 0x40000000;
        readonly object m_liaisonLock = new object();
        List<StateBlock> m_stateBlocks;
        Dictionary<uint, State> m_stateOfErg;
        List<KeyValuePair<string, List<string>>> m_stateGroups;
        readonly Dictionary<uint, Resource> m_resources = new Dictionary<uint, Resource>();

        /// <summary>One state block per erg, copies too (the program takes every erg to have one), in erg
        /// order, each with its own liaison.</summary>
        void BuildStateBlocks()
        {
            lock (m_liaisonLock)
            {
                if (m_stateBlocks != null)
                    return;
                var blocks = new List<StateBlock>();
                var map = new Dictionary<uint, State>();
                foreach (CaptureErg e in Capture.Ergs)
                {
                    var liaison = new State(this, e, false);
                    blocks.Add(new StateBlock((ID)(StateBlockIdBase + (uint)e.Index), liaison, new State(this, e, true)));
                    map[e.Id] = liaison;
                }
                m_stateOfErg = map;
                m_stateBlocks = blocks;
            }
        }

        public List<StateBlock> GetStateBlocks()
        {
            if (Capture == null)
                return new List<StateBlock>();
            BuildStateBlocks();
            return new List<StateBlock>(m_stateBlocks);
        }

        /// <summary>The ergs that have a state block, paired by position with GetStateBlocks().</summary>
        public List<Erg> GetErgsWithState()
        {
            if (Capture == null)
                return new List<Erg>();
            BuildStateBlocks();
            return GetErgs().Where(e => m_stateOfErg.ContainsKey((uint)e.Id)).ToList();
        }

        internal State StateOfErg(uint ergId)
        {
            BuildStateBlocks();
            State s;
            return m_stateOfErg.TryGetValue(ergId, out s) ? s : null;
        }

        /// <summary>The groups of named state values over the whole capture, in order of first use.</summary>
        internal List<KeyValuePair<string, List<string>>> StateGroups()
        {
            lock (m_liaisonLock)
            {
                if (m_stateGroups != null)
                    return m_stateGroups;
                var groups = new List<KeyValuePair<string, List<string>>>();
                foreach (CaptureState st in Capture.States.Values.OrderBy(s => s.Line))
                {
                    foreach (var kv in st.Values)
                    {
                        if (DataBlockLiaison.KindOf(kv.Key) != DataBlockLiaison.Kind.None)
                            continue;
                        int dot = kv.Key.IndexOf('.');
                        string group = dot < 0 ? "General" : kv.Key.Substring(0, dot);
                        int i = groups.FindIndex(g => g.Key == group);
                        if (i < 0)
                        {
                            groups.Add(new KeyValuePair<string, List<string>>(group, new List<string>()));
                            i = groups.Count - 1;
                        }
                        if (!groups[i].Value.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                            groups[i].Value.Add(kv.Key);
                    }
                }
                m_stateGroups = groups;
                return groups;
            }
        }

        /// <summary>Raises DirtyLiaisonsNotifications on a worker thread.</summary>
        internal void RaiseLiaisonsDirty()
        {
            LiaisonsBase.Later(() =>
            {
                var handler = DirtyLiaisonsNotifications;
                if (handler != null)
                    handler();
            });
        }

        /// <summary>Undoes every edit and experiment (called by RevertAllModifications).</summary>
        internal void RevertLiaisons()
        {
            lock (m_liaisonLock)
            {
                if (m_stateBlocks == null)
                    return;
                foreach (StateBlock sb in m_stateBlocks)
                    sb.MyLiaison.Reset();
                m_experimentErgs.Clear();
            }
        }

        /// <summary>The changes made to an erg, as seen by the given version; null when none.</summary>
        internal ErgEdit GetErgEdit(uint ergId, VERSION version)
        {
            if (version == VERSION.ORIGINAL || Capture == null)
                return null;
            State s = StateOfErg(ergId);
            if (s == null || !s.Modified)
                return null;
            var edit = new ErgEdit
            {
                DrawNothing = (s.Overrides & RENDERING_OVERRIDES.DRAW_NOTHING) != 0,
                Scissor1x1 = (s.Overrides & RENDERING_OVERRIDES.MODIFIED_SCISSOR) != 0,
                SimplePixelShader = (s.Overrides & RENDERING_OVERRIDES.REPLACED_PIXEL_SHADER) != 0,
                Textures2x2 = (s.Overrides & RENDERING_OVERRIDES.REPLACED_TEXTURE) != 0,
                MaxMips = new Dictionary<uint, int>(s.MaxMips),
            };
            List<string> codes = Stages.Codes(Capture);
            for (int i = 0; i < codes.Count; i++)
            {
                uint before;
                s.Erg.Shaders.TryGetValue(codes[i], out before);
                if (s.Shaders[i] != before)
                    edit.ShaderLength[codes[i]] = ShaderText(s.Shaders[i]) == null ? 0 : ShaderLength(s.Shaders[i]);
            }
            return edit;
        }

        public void GetDataBlocks(List<ID> ids, DataBlocksCallback done)
        {
            var list = new List<DataBlock>();
            foreach (ID id in ids)
            {
                int ergIndex;
                DataBlockLiaison.Kind kind;
                if (DataBlockLiaison.Decode(id, out ergIndex, out kind) && ergIndex < Capture.Ergs.Count)
                {
                    State s = StateOfErg(Capture.Ergs[ergIndex].Id);
                    if (s != null)
                        list.Add(new DataBlock(id, new DataBlockLiaison(s, kind)));
                }
            }
            LiaisonsBase.Later(() => done(list));
        }

        public void GetResources(List<ID> ids, ResourcesCallback done)
        {
            var list = ids.Where(id => Capture.Objects.ContainsKey(id)).Select(ResourceOf).ToList();
            LiaisonsBase.Later(() => done(list));
        }

        public Resource GetResourceElementByIdButNotNecessarilyTheContents(ID id)
        {
            return Capture.Objects.ContainsKey(id) ? ResourceOf(id) : null;
        }

        /// <summary>One object per resource, as the library hands out (callers compare them by reference).</summary>
        Resource ResourceOf(ID id)
        {
            lock (m_resources)
            {
                Resource r;
                if (!m_resources.TryGetValue(id, out r))
                    m_resources[id] = r = new Resource((int)(uint)id);
                return r;
            }
        }

        /// <summary>
        /// The byte size of a render target: four bytes a pixel.
        /// </summary>
        public uint GetElementSize(ID id)
        {
            CaptureTarget target;
            return Capture != null && Capture.Targets.TryGetValue(id, out target) ? (uint)(target.Width * target.Height * 4) : 0;
        }

        public bool CanSaveTextureAsDirectDrawSurface()
        {
            return Capture != null && !Capture.IsGL;
        }
    }
}
