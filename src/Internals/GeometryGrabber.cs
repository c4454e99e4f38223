/*
 * Fetches a draw's vertex data as float arrays, either raw input-assembler geometry or geometry
 * after a chosen pipeline stage, and lists which stages a draw offers. The constructor snapshots
 * the draw lists and state blocks once. Each ergIndex is mapped by GetStateBlockIndex to a
 * position in the parallel with-state lists. Loads go through LiaisonsBase.MisterOfficer with a
 * callback while the calling thread waits on an AutoResetEvent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Database;
using Database.Liaisons;
using DBCommon;
using Database.Elements;
using Framealyzer.MainWindow.Tabs;

namespace Framealyzer.Internals
{
    class GeometryGrabber
    {
        List<Erg> m_ergs;
        /// <summary>
        /// Read at the same index as m_stateBlocks when building a load request.
        /// </summary>
        List<Erg> m_ergsWithState;
        List<StateBlock> m_stateBlocks;
        
        /// <summary>
        /// One processor reused by every post-transform request; each request supplies its geometry
        /// and output stage before Process runs.
        /// </summary>
        GeometryPostTransformProcessing m_processor;

        public GeometryGrabber()
        {
            
            m_ergs = Main.Cutie.GetErgs();
            m_ergsWithState = Main.Cutie.GetErgsWithState();
            m_processor = new GeometryPostTransformProcessing();
            m_stateBlocks = Main.Cutie.GetStateBlocks();
        }

        /// <summary>
        /// IA reinterprets the raw input buffer as floats, while any other stage runs the
        /// post-transform processor. A null result from either path becomes an empty array, so
        /// callers never receive null.
        /// </summary>
        public float [] GetGeometryVertexData(int ergIndex, GeometryPipelineStage stage)
        {
            if (stage != GeometryPipelineStage.IA)
            {                
                GeometryPipelineProcessingComplete complete = GetPostTransformGeometry(ergIndex, stage);
                if (complete == null)
                    return new float[0];
                else
                    return complete.TransformedData;
            }
            else
            {
                GeometryLoader input = GetInputGeometry(ergIndex);
                if (input == null)
                    return new float[0];
                else
                    return ConvertByteArrayToFloat(input.VertexData);
            }
        }

        GeometryPipelineProcessingComplete GetPostTransformGeometry(int ergIndex, GeometryPipelineStage stage)
        {
            m_processor.PipelineGeometryLoaded(GetPipelineLoader(ergIndex));
            m_processor.SetOutputStage(stage);
            return m_processor.Process();
        }
        

        GeometryLoader GetInputGeometry(int ergIndex)
        {
            GeometryLoader loader = null;
            int stateBlockIndex = GetStateBlockIndex(ergIndex);
            // WaitOne blocks until the callback signals. If the callback runs before WaitOne, the
            // event stays signalled and WaitOne returns at once; the event is disposed only after
            // the wait ends.
            using (AutoResetEvent resetEvent = new AutoResetEvent(false))
            {
                GeometryLoadingInfo loading = new GeometryLoadingInfo()
                {
                    ergId = m_ergsWithState[stateBlockIndex].Id,
                    stateBlock = m_stateBlocks[stateBlockIndex]
                };

                LiaisonsBase.MisterOfficer.SudoLoadMeGeometry(loading,
                    loaderObject =>
                        {
                            loader = loaderObject;                            
                            resetEvent.Set();
                        });
                resetEvent.WaitOne();
            }
            return loader;
        }

        /// <summary>
        /// Returns the first index i where m_ergsWithState[i] == m_ergs[ergIndex]. With no match it
        /// returns Count, one past the last index, so the draw must be in the with-state list
        /// before callers index with the result.
        /// </summary>
        int GetStateBlockIndex(int ergIndex)
        {
            for (int i = 0; i < m_ergsWithState.Count; i++)
            {
                if (m_ergs[ergIndex] == m_ergsWithState[i])
                    return i;
            }
            return m_ergsWithState.Count;
        }

        /// <summary>
        /// The result depends on the frame's graphics API and DX version and on which shader slots
        /// hold an ID other than ID.NOID. DX10 gives only IA; DX11 checks slots 0 (VS) and 1 (GS);
        /// DX12 checks slots 0 to 3, and HSDS needs both slots 1 and 2. Any other API yields an
        /// empty list. Example: DX12 with slots {vs, NOID, ds, gs} gives IA, VS, GS.
        /// </summary>
        public List<GeometryPipelineStage> GetAvailableStages(int ergIndex)
        {
            int stateBlockIndex = GetStateBlockIndex(ergIndex);
            StateBlock stateBlocks = m_stateBlocks[stateBlockIndex];
            List<GeometryPipelineStage> availableStages = new List<GeometryPipelineStage>();
            List<ID> shaders = stateBlocks.MyLiaison.GetShaders();

            if (FrameDB.MrsCutie.GraphicsApi == GRAPHICS_API.DX && FrameDB.MrsCutie.GraphicsDXVersion == GRAPHICS_DX_VERSION.DX10)
            {
                availableStages.Add(GeometryPipelineStage.IA);
            }
            else if (FrameDB.MrsCutie.GraphicsApi == GRAPHICS_API.DX && GRAPHICS_DX_VERSION.DX11 == FrameDB.MrsCutie.GraphicsDXVersion)
            {
                availableStages.Add(GeometryPipelineStage.IA);
                if (shaders[0] != ID.NOID)
                    availableStages.Add(GeometryPipelineStage.VS);
                if (shaders[1] != ID.NOID)
                    availableStages.Add(GeometryPipelineStage.GS);
            }
            else if (FrameDB.MrsCutie.GraphicsApi == GRAPHICS_API.DX && GRAPHICS_DX_VERSION.DX12 == FrameDB.MrsCutie.GraphicsDXVersion)
            {
                availableStages.Add(GeometryPipelineStage.IA);
                if (shaders[0] != ID.NOID)
                    availableStages.Add(GeometryPipelineStage.VS);
                if (shaders[1] != ID.NOID && shaders[2] != ID.NOID)
                    availableStages.Add(GeometryPipelineStage.HSDS);
                if (shaders[3] != ID.NOID)
                    availableStages.Add(GeometryPipelineStage.GS);
            }

            return availableStages;
        }

        /// <summary>
        /// Raw byte copy at four bytes per float in machine byte order, so 24 bytes give 6 floats.
        /// The length must be a multiple of four for the copy to fit the destination array.
        /// </summary>
        float[] ConvertByteArrayToFloat(byte[] vertexData)
        {
            float[] geometry = new float[vertexData.Length / 4];
            Buffer.BlockCopy(vertexData, 0, geometry, 0, vertexData.Length);
            return geometry;
        }

        /// <summary>
        /// Same blocking callback pattern as GetInputGeometry, but it fetches the pipeline loader
        /// that the post-transform processor consumes.
        /// </summary>
        PipelineGeometryLoader GetPipelineLoader(int ergIndex)
        {
            PipelineGeometryLoader loader = null;
            int stateBlockIndex = GetStateBlockIndex(ergIndex);
            using (AutoResetEvent resetEvent = new AutoResetEvent(false))
            {                
                GeometryLoadingInfo loading = new GeometryLoadingInfo()
                {
                    ergId = m_ergsWithState[stateBlockIndex].Id,
                    stateBlock = m_stateBlocks[stateBlockIndex]
                };

                LiaisonsBase.MisterOfficer.SudoLoadMePipelineGeometry(loading,
                    loaderObject =>
                    {
                        loader = loaderObject;
                        resetEvent.Set();
                    });
                resetEvent.WaitOne();
            }
            return loader;
        }
    }
}
