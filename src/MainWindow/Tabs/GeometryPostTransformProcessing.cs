/*
 * Re-renders the loaded draw on a private device to recover post-transform vertex positions at a
 * chosen pipeline stage (vertex, hull/domain or geometry shader). Process picks the stage under a
 * lock, ProcessGeometryData builds a RigidObject from the loader's geometry and original shader
 * bytecode plus generated HLSL, and creates per-stage constant buffers and textures. Execute binds
 * those resources, renders into a stream-output buffer that is enlarged until the output fits, and
 * packs the positions into float, byte and index arrays. m_originalCall and the two resource maps
 * are rebuilt on every call and released by CleanupPreviousCall. m_currentRequest lets a newer
 * Process call make an older, still-running one return null. PipelineGeometryLoaded must supply a
 * loader before Process produces anything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Database.Liaisons;
using Framealyzer.Internals;
using GT;
using ThreeD;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// Holds one rendering device for its whole lifetime and rebuilds the per-draw render object
    /// and resources on each Process call; Dispose releases both.
    /// </summary>
    public class GeometryPostTransformProcessing : IGeometryPipelineProcessing, IDisposable
    {
        /// <summary>
        /// Created in the constructor and used for every resource; Dispose sets it to null, so the
        /// object can't be used again after disposal.
        /// </summary>
        private ThreeDDevice m_3dDevice;
        private PipelineGeometryLoader m_loader;
        /// <summary>
        /// Render object for the current call; created in ProcessGeometryData and released by
        /// CleanupPreviousCall at the start of the next call or in Dispose.
        /// </summary>
        private RigidObject m_originalCall;
        /// <summary>
        /// Filled through ref by BestGuessAtPositionOutputRegister and kept across calls;
        /// GenerateCustomShaders writes it into the generated position struct, and the
        /// geometry-shader path passes it to SetShaders.
        /// </summary>
        private String m_FinalPositionSemantic;

        /// <summary>
        /// Incremented atomically by each Process call; the running call compares its own ID with
        /// this value at several checkpoints and gives up when a newer call has started.
        /// </summary>
        private int m_currentRequest = 1;
        private object m_processingSynchronization = new object();

        /// <summary>
        /// Starts at IA, which Process has no case for, so Process returns null until
        /// SetOutputStage picks VS, HSDS or GS.
        /// </summary>
        private GeometryPipelineStage m_stage = GeometryPipelineStage.IA;

        /// <summary>
        /// Per pipeline stage, maps a register slot to its buffer; replaced by
        /// CreateConstantBuffers and disposed by CleanupPreviousCall.
        /// </summary>
        Dictionary<PipelineStage, Dictionary<uint, ShaderConstantBuffer>> m_constantBuffers = new Dictionary<PipelineStage, Dictionary<uint, ShaderConstantBuffer>>();
        /// <summary>
        /// Same layout as the constant buffer map: stage, then slot, then texture; Bind/Unbind walk
        /// it and CleanupPreviousCall releases it.
        /// </summary>
        Dictionary<PipelineStage, Dictionary<uint, ThreeD.Texture>> m_textures = new Dictionary<PipelineStage, Dictionary<uint, ThreeD.Texture>>();

        /// <summary>
        /// Four floats, the size of one position; written into each stream-output buffer before
        /// rendering and handed again to ReadData when reading back.
        /// </summary>
        private readonly float[] s_fillData = new[] { float.MinValue, float.PositiveInfinity, float.NegativeInfinity, float.MaxValue };

        public GeometryPostTransformProcessing()
        {
            // Requests feature level 11 and lets the device fall back to 10.1 and then 10.0.
            RenderingOptions renderingOptions = new RenderingOptions()
            {
                FeatureLevel = 11f,
                FeatureLevelFallback = new[] { 10.1f, 10.0f },
            };

            m_3dDevice = new ThreeDDevice(renderingOptions, IntPtr.Zero);
        }

        public void Dispose()
        {
            // Resources created on the device are released before the device itself is cleaned up.
            CleanupPreviousCall();
            m_3dDevice.Cleanup();
            m_3dDevice = null;
        }

        public void PipelineGeometryLoaded(PipelineGeometryLoader pipelineGeometryLoader)
        {
            m_loader = pipelineGeometryLoader;
        }

        public void SetOutputStage(GeometryPipelineStage stage)
        {
            m_stage = stage;
        }

        /// <summary>
        /// Returns null when no loader has been set, when the stage is IA, when the stage's
        /// required shaders are missing, or when a newer call has started meanwhile.
        /// </summary>
        public GeometryPipelineProcessingComplete Process()
        {
            if (m_loader == null)
            {
                return null;
            }

            // Incremented before taking the lock, so a caller waiting on the lock already marks
            // the running call as stale and makes it stop at its next checkpoint.
            var requestID = System.Threading.Interlocked.Increment(ref m_currentRequest);

            lock (m_processingSynchronization)
            {
                // Runs inside the lock so the previous call's buffers, textures and render object
                // are never freed while another call is still rendering with them.
                CleanupPreviousCall();

                GeometryPipelineProcessingComplete output = null;
                // HSDS maps to the domain shader stage; ProcessGeometryData can still lower the
                // requested stage when shaders are missing.
                switch (m_stage)
                {
                    case GeometryPipelineStage.VS:
                        {
                            output = ProcessGeometryData(m_loader, PipelineStage.VertexShader, requestID);
                        }
                        break;
                    case GeometryPipelineStage.HSDS:
                        {
                            output = ProcessGeometryData(m_loader, PipelineStage.DomainShader, requestID);
                        }
                        break;
                    case GeometryPipelineStage.GS:
                        {
                            output = ProcessGeometryData(m_loader, PipelineStage.GeometryShader, requestID);
                        }
                        break;
                }

                // Only return for the latest process call.
                if (requestID == m_currentRequest)
                {
                    return output;
                }

                return null;
            }
        }

        /// <summary>
        /// Disposes every constant buffer, cleans up every texture and the render object, then
        /// empties the maps; with empty maps and no render object it does nothing.
        /// </summary>
        private void CleanupPreviousCall()
        {
            foreach (var kvp in m_constantBuffers.Values)
            {
                foreach (var scb in kvp.Values)
                {
                    scb.Dispose();
                }
            }

            m_constantBuffers.Clear();

            foreach (var kvp in m_textures)
            {
                foreach (var tex in kvp.Value.Values)
                {
                    tex.Cleanup();
                }
            }

            m_textures.Clear();

            if (m_originalCall != null)
            {
                m_originalCall.Cleanup();
                m_originalCall = null;
            }
        }

        /// <summary>
        /// Builds the render object and shader set, narrows the requested stage to one the loaded
        /// shaders support, creates resources, then runs Execute; it checks the request ID between
        /// steps so a superseded call stops early.
        /// </summary>
        private GeometryPipelineProcessingComplete ProcessGeometryData(
            PipelineGeometryLoader pipelineGeometryLoader, PipelineStage stage, int requestID)
        {
            GeometryLoader pipelineGeometry = pipelineGeometryLoader.GeometryLoader;

            ShaderLoader vsLoader = pipelineGeometryLoader.VertexShaderLoader;
            ShaderLoader hsLoader = pipelineGeometryLoader.HullShaderLoader;
            ShaderLoader dsLoader = pipelineGeometryLoader.DomainShaderLoader;
            ShaderLoader gsLoader = pipelineGeometryLoader.GeometryShaderLoader;

            // The vertex shader bytecode is needed for both the input layout and the shader set,
            // so nothing can be drawn without it.
            if (vsLoader == null)
            {
                return null;
            }

            m_originalCall = new RigidObject(m_3dDevice.Manager);
            m_originalCall.SetTopology(pipelineGeometry.Topology);

            // Without vertex data the draw is issued by count only, taking the summary's index
            // count as the vertex count and setting no layout or indices.
            if (pipelineGeometry.VertexData == null || pipelineGeometry.VertexData.Length == 0)
            {
                uint vertexCount = pipelineGeometry.SummaryData.NumberOfIndices;
                m_originalCall.SetVertexCount((int)vertexCount);
            }
            else
            {
                // The input layout is generated against the vertex shader bytecode, then vertex
                // data, stride and indices go to the render object.
                VertexInputLayout inputLayout = pipelineGeometry.GenerateFlatInputLayout(m_3dDevice.Manager, vsLoader.ShaderData.ByteCode);
                m_originalCall.SetVertexData(pipelineGeometry.VertexData, inputLayout, (int)pipelineGeometry.VertexStride);
                m_originalCall.SetIndices(pipelineGeometry.IndexData);
            }

            // Tessellation output needs both hull and domain shaders; if either is missing the
            // domain stage can't be used.
            bool hasDSandHSorCanUsePassThrough = dsLoader != null && hsLoader != null;
            PipelineStage finalStage = stage;

            // The stage falls back in a chain: a geometry-shader request without a geometry shader
            // becomes domain, and a domain request without both hull and domain becomes vertex.
            // Example: GS requested, no GS and no HS ends at VertexShader.
            if (finalStage == PipelineStage.GeometryShader && gsLoader == null)
            {
                finalStage = PipelineStage.DomainShader;
            }

            if (finalStage == PipelineStage.DomainShader && !hasDSandHSorCanUsePassThrough)
            {
                finalStage = PipelineStage.VertexShader;
            }

            uint outputRegisterPosition = 0;
            Topology outputTopology = pipelineGeometry.Topology;
            // Starts as 0xF (all four components); the position guess may narrow it.
            uint positionComponentsMask = (uint)((1 << 0) | (1 << 1) | (1 << 2) | (1 << 3));
            if (finalStage == PipelineStage.VertexShader)
            {
                // Fills the position semantic, output register and component mask through ref;
                // when no guess is found the call returns null and the render object stays until
                // the next cleanup.
                if (!vsLoader.BestGuessAtPositionOutputRegister(ref m_FinalPositionSemantic, ref outputRegisterPosition, ref positionComponentsMask))
                {
                    return null;
                }
            }
            else if (finalStage == PipelineStage.DomainShader)
            {
                if (!dsLoader.BestGuessAtPositionOutputRegister(ref m_FinalPositionSemantic, ref outputRegisterPosition, ref positionComponentsMask))
                {
                    return null;
                }

                // Update the output topology from tesselation info when available.
                var hsTopology = hsLoader.DetectOutputTopology();
                if (hsTopology != Topology.InvalidOrUnspecified)
                {
                    outputTopology = hsTopology;
                }
            }

            Topology customGeneratedTopology;
            // GenerateCustomShaders also reports, through out, the list topology its generated
            // geometry shader emits; Execute later uses it to size primitives.
            ShaderSet shaderSet = new ShaderSet()
            {
                Code = GenerateCustomShaders(outputRegisterPosition, outputTopology, out customGeneratedTopology),
                bytecodeVS = vsLoader.ShaderData.ByteCode
            };

            // Relies on the enum order placing the domain and geometry stages after the vertex
            // stage, so the original hull and domain shaders are attached only when the final
            // stage is beyond the vertex stage.
            if (hasDSandHSorCanUsePassThrough && ((int)finalStage > (int)PipelineStage.VertexShader))
            {
                shaderSet.bytecodeHS = hsLoader.ShaderData.ByteCode;
                shaderSet.bytecodeDS = dsLoader.ShaderData.ByteCode;
            }

            // Check if we are drawing patches, in this case trivial patch tesselator is mandatory.
            if (finalStage == PipelineStage.VertexShader && pipelineGeometry.Topology >= Topology.Patch1)
            {
                // These names refer to functions that GenerateCustomShaders emits only for patch
                // topologies, where it computes a nonzero control point count.
                shaderSet.HS = "HSTrivial";
                shaderSet.DS = "DSTrivial";
            }

            // For the geometry-shader stage the original geometry shader streams out directly and
            // GSStreamPosition is not attached; its semantic, register and mask replace the
            // earlier values.
            if (finalStage == PipelineStage.GeometryShader)
            {
                shaderSet.bytecodeGS = gsLoader.ShaderData.ByteCode;

                if (!gsLoader.BestGuessAtPositionOutputRegister(ref m_FinalPositionSemantic, ref outputRegisterPosition, ref positionComponentsMask))
                {
                    return null;
                }

                // Strip outputs are streamed out as lists; any other output keeps the topology
                // reported by GenerateCustomShaders.
                switch (gsLoader.DetectOutputTopology())
                {
                    case Topology.PointList:
                        customGeneratedTopology = Topology.PointList;
                        break;
                    case Topology.LineStrip:
                        customGeneratedTopology = Topology.LineList;
                        break;
                    case Topology.TriangleStrip:
                        customGeneratedTopology = Topology.TriangleList;
                        break;
                }
            }
            else
            {
                shaderSet.GS = "GSStreamPosition";
            }

            if (finalStage == PipelineStage.GeometryShader)
            {
                // The original geometry shader's position semantic and mask select what is
                // streamed out; the other paths stream SV_Position from GSStreamPosition with all
                // four components.
                m_originalCall.SetShaders(shaderSet, m_FinalPositionSemantic, positionComponentsMask);
            }
            else
            {
                m_originalCall.SetShaders(shaderSet, "SV_Position", 0xFu);
            }

            // First checkpoint: a newer Process call has started, so skip creating resources.
            if (requestID != m_currentRequest)
            {
                return null;
            }

            // Now prepare resources.
            CreateConstantBuffers(PipelineStage.VertexShader, pipelineGeometryLoader.VertexShaderConstantBufferBindingList);
            CreateConstantBuffers(PipelineStage.HullShader, pipelineGeometryLoader.HullShaderConstantBufferBindingList);
            CreateConstantBuffers(PipelineStage.DomainShader, pipelineGeometryLoader.DomainShaderConstantBufferBindingList);
            CreateConstantBuffers(PipelineStage.GeometryShader, pipelineGeometryLoader.GeometryShaderConstantBufferBindingList);

            if (requestID != m_currentRequest)
            {
                return null;
            }

            // Create resources used by the shader stages.
            CreateTextures(PipelineStage.VertexShader, pipelineGeometryLoader);
            CreateTextures(PipelineStage.HullShader, pipelineGeometryLoader);
            CreateTextures(PipelineStage.DomainShader, pipelineGeometryLoader);
            CreateTextures(PipelineStage.GeometryShader, pipelineGeometryLoader);

            if (requestID != m_currentRequest)
            {
                return null;
            }

            // Our initial guess may be wrong, so we need to render until this representative vertex count goes above this value.
            uint initialGuessAtVertexCount = pipelineGeometry.SummaryData.InputPrimitiveCount * 3;

            // Example: 100 input primitives give a guess of 300 vertices, and Execute sizes its
            // first buffer from that.
            var executedValue = Execute(initialGuessAtVertexCount, customGeneratedTopology, requestID, positionComponentsMask);
            if (executedValue != null)
            {
                // The output register is recorded only when Execute produced a result.
                executedValue.Register = outputRegisterPosition;
            }

            return executedValue;
        }

        /// <summary>
        /// Binds every stage's resources, renders repeatedly into a stream-output buffer until the
        /// written vertices fit with room to spare, converts the positions, then unbinds
        /// everything, including when the request was superseded.
        /// </summary>
        private GeometryPipelineProcessingComplete Execute(uint initialGuessAtVertexCount, Topology generatedTopology,
                                                           int requestID,
                                                           uint componentMask)
        {
            GeometryPipelineProcessingComplete output = null;
            int primitiveSize = 0;
            // Vertices per primitive of the generated list topology; any other topology leaves 0,
            // so the loop only stops once the written count itself fits.
            switch (generatedTopology)
            {
                case Topology.PointList: primitiveSize = 1; break;
                case Topology.LineList: primitiveSize = 2; break;
                case Topology.TriangleList: primitiveSize = 3; break;
            }

            float[] transformed = null;
            int writtenVertexCount = 0;

            BindConstantBuffers(PipelineStage.VertexShader);
            BindConstantBuffers(PipelineStage.HullShader);
            BindConstantBuffers(PipelineStage.DomainShader);
            BindConstantBuffers(PipelineStage.GeometryShader);

            BindTextures(PipelineStage.VertexShader);
            BindTextures(PipelineStage.HullShader);
            BindTextures(PipelineStage.DomainShader);
            BindTextures(PipelineStage.GeometryShader);

            // Example: a guess of 300 with triangles starts with room for 303 vertices.
            var vertexCount = (int)initialGuessAtVertexCount + primitiveSize;
            for (;;)
            {
                // A newer request ends the loop; when that happens before any render, transformed
                // stays null and no output is built.
                if (requestID != m_currentRequest)
                {
                    break;
                }

                // Each streamed vertex is four floats, 16 bytes; 303 vertices need 4848 bytes.
                int sizeInBytes = 4 /* 4 x for float position */ * sizeof(float) * vertexCount;
                StreamOutputBuffer streamOut = m_3dDevice.Manager.CreateStreamOutputBuffer(sizeInBytes);

                streamOut.Fill(s_fillData);

                streamOut.BindToPipeline();
                m_originalCall.Render();
                transformed = streamOut.ReadData(s_fillData); // readback
                writtenVertexCount = transformed.Length / 4 /* 4 x for float position */;
                // The buffer is unbound before it is disposed, and a new one is created on each
                // pass.
                streamOut.ClearPipelineBindings(); // So we can destroy the stream output buffer.
                streamOut.Dispose();

                // Stops when at least one whole primitive would still have fit, meaning the output
                // was not cut off. Example: 303 slots and 300 written gives 303 <= 303, done; 303
                // written gives 306 > 303, so the buffer grows.
                if (writtenVertexCount + primitiveSize <= vertexCount)
                {
                    break;
                }

                // Grows by half with integer division: 303 becomes 909 / 2 = 454.
                vertexCount = (3 * vertexCount) / 2; // Make a bigger buffer and try again
            }

            if (requestID == m_currentRequest)
            {
                // Streamed vertices are already in draw order, so the indices are 0..n-1 and the
                // same array serves as the unique index list.
                var indices = new int[writtenVertexCount];
                var coordsRaw = new byte[writtenVertexCount * 16];

                for (var i = 0; i < writtenVertexCount; i++)
                {
                    indices[i] = i;

                    for (var s = 0; s < 4 /* 4 max components for vectors */; s++)
                    {
                        // Components outside the mask are zeroed in the transformed array itself,
                        // so TransformedData sees the zeros too.
                        if ((componentMask & (1 << s)) == 0)
                        {
                            transformed[i * 4 + s] = 0.0f;
                        }
                    }

                    // CoordsRaw holds the same floats as bytes, 16 per vertex; component s of
                    // vertex i starts at byte (i * 4 + s) * 4, in the machine's byte order from
                    // BitConverter.
                    var valueBytes = BitConverter.GetBytes(transformed[i * 4 + 0]);
                    valueBytes.CopyTo(coordsRaw, (i * 4 + 0) * 4);
                    valueBytes = BitConverter.GetBytes(transformed[i * 4 + 1]);
                    valueBytes.CopyTo(coordsRaw, (i * 4 + 1) * 4);
                    valueBytes = BitConverter.GetBytes(transformed[i * 4 + 2]);
                    valueBytes.CopyTo(coordsRaw, (i * 4 + 2) * 4);
                    valueBytes = BitConverter.GetBytes(transformed[i * 4 + 3]);
                    valueBytes.CopyTo(coordsRaw, (i * 4 + 3) * 4);
                }

                output = new GeometryPipelineProcessingComplete
                {
                    TransformedData = transformed,
                    CoordsRaw = coordsRaw,
                    Indices = indices,
                    UniqueIndices = indices,
                    Topology = generatedTopology,
                };
            }

            // Textures are unbound and then constant buffers, whether or not output was produced.
            UnbindTextures(PipelineStage.VertexShader);
            UnbindTextures(PipelineStage.HullShader);
            UnbindTextures(PipelineStage.DomainShader);
            UnbindTextures(PipelineStage.GeometryShader);

            // unbind constant buffers.
            UnbindConstantBuffers(PipelineStage.VertexShader);
            UnbindConstantBuffers(PipelineStage.HullShader);
            UnbindConstantBuffers(PipelineStage.DomainShader);
            UnbindConstantBuffers(PipelineStage.GeometryShader);

            return output;
        }

        /// <summary>
        /// Emits the HLSL used by this class: a position struct matching the captured output
        /// register, a geometry shader that streams only positions as a list topology, pass-through
        /// hull and domain shaders for patch inputs, and a white pixel shader.
        /// </summary>
        private string GenerateCustomShaders(uint positionRegister, Topology inputTopology, out Topology generatedTopology)
        {
            // Generate custom geometry shader to stream out the gl position data only and run topology.
            StringBuilder code = new StringBuilder();

            code.AppendLine("struct PositionIO {");
            // Filler float4 entries come before Pos so that Pos sits at the captured register.
            // Example: register 2 emits unknownStuff0 : COLOR0 and unknownStuff1 : COLOR1, then
            // Pos.
            for (uint i = 0; i < positionRegister; i++)
            {
                code.AppendFormat(" float4 unknownStuff{0} : COLOR{0};", i);
            }

            // Uses the semantic from the most recent position guess.
            code.AppendFormat(" float4 Pos : {0};", m_FinalPositionSemantic);
            code.AppendLine("};");
            code.AppendLine();

            uint numInputVertices, numOutputVertices;

            string inputPrimitive = "", outputPrimitive = "", outputTopology = "";
            // The shader reads Input[i * step + start]; adjacency inputs skip their neighbour
            // vertices. Line adjacency (start 1) reads 1 and 2; triangle adjacency (step 2) reads
            // 0, 2 and 4.
            uint inputStart = 0, inputStep = 1;
            uint controlPointCount = 0;

            switch (inputTopology)
            {
                case Topology.PointList:
                    numInputVertices = numOutputVertices = 1;
                    inputPrimitive = "point";
                    outputPrimitive = "PointStream";
                    generatedTopology = Topology.PointList;
                    break;
                case Topology.LineList:
                case Topology.LineStrip:
                    numInputVertices = numOutputVertices = 2;
                    inputPrimitive = "line";
                    outputPrimitive = "LineStream";
                    generatedTopology = Topology.LineList;
                    break;
                case Topology.TriangleList:
                case Topology.TriangleStrip:
                // Quad lists go through the same triangle path as triangle lists.
                case Topology.QuadList:
                    numInputVertices = numOutputVertices = 3;
                    inputPrimitive = "triangle";
                    outputPrimitive = "TriangleStream";
                    generatedTopology = Topology.TriangleList;
                    break;
                case Topology.LineListAdjacency:
                case Topology.LineStripAdjacency:
                    numInputVertices = 4;
                    numOutputVertices = 2;
                    inputPrimitive = "lineadj";
                    outputPrimitive = "LineStream";
                    inputStart = 1;
                    generatedTopology = Topology.LineList;
                    break;
                case Topology.TriangleListAdjacency:
                case Topology.TriangleStripAdjacency:
                    numInputVertices = 6;
                    numOutputVertices = 3;
                    inputPrimitive = "triangleadj";
                    outputPrimitive = "TriangleStream";
                    inputStep = 2;
                    generatedTopology = Topology.TriangleList;
                    break;
                default:
                    // This looks like a patch topology.
                    controlPointCount = ((uint)inputTopology) - (uint)Topology.Patch1 + 1;
                    if (controlPointCount == 1)
                    {
                        numInputVertices = numOutputVertices = 1;
                        inputPrimitive = "point";
                        outputPrimitive = "PointStream";
                        outputTopology = "point";
                        generatedTopology = Topology.PointList;
                    }
                    else if (controlPointCount == 2)
                    {
                        numInputVertices = numOutputVertices = 2;
                        inputPrimitive = "line";
                        outputPrimitive = "LineStream";
                        outputTopology = "line";
                        generatedTopology = Topology.LineList;
                    }
                    else
                    {
                        numInputVertices = numOutputVertices = 3;
                        inputPrimitive = "triangle";
                        outputPrimitive = "TriangleStream";
                        outputTopology = "triangle_ccw";
                        generatedTopology = Topology.TriangleList;
                    }
                    break;
            }

            code.AppendLine("struct FinalOutput {");
            code.AppendLine(" float4 Pos : SV_Position;");
            code.AppendLine("};");
            code.AppendLine();

            // maxvertexcount uses the input count, which is never below the number of vertices
            // appended.
            code.AppendFormat("[maxvertexcount({0})] void GSStreamPosition(", numInputVertices);
            code.AppendFormat("{0} PositionIO Input[{1}], inout {2}<FinalOutput> Output)", inputPrimitive, numInputVertices, outputPrimitive);
            code.AppendLine(Environment.NewLine + @"{");
            code.AppendLine(@"  FinalOutput vert;");
            code.AppendFormat("  for (int i = 0; i < {0}; ++i)", numOutputVertices);
            code.AppendLine(@" {");
            code.AppendFormat(@"    vert.Pos = Input[i * {0} + {1}].Pos;", inputStep, inputStart);
            code.AppendLine();
            code.AppendLine(@"    Output.Append(vert);");
            code.AppendLine(@"  }");
            code.AppendLine(@"}");
            code.AppendLine();

            // Hull and domain shaders are emitted only for patch topologies, which are the only
            // case where HSTrivial and DSTrivial get attached.
            if (controlPointCount != 0)
            {
                // Write out the hull shader constant struct.
                code.AppendLine("struct HS_CONST {");
                code.AppendLine("  float Edges[3] : SV_TessFactor;");
                code.AppendLine("  float Inside : SV_InsideTessFactor;");
                code.AppendLine("};");
                code.AppendLine();

                // From the DX spec, Inside amount needs to be no less than 2 if the control patch count is greater than 3 otherwise 1.
                var insideTessellationLevel = 1u;
                // Example: 4 control points give 2 and 16 give 14; three or fewer keep 1. The
                // value goes into Edges[2] and also scales the domain shader's index.
                if (controlPointCount > 3)
                {
                    insideTessellationLevel = controlPointCount - 2;
                }

                var hsPatchString = string.Format("InputPatch< PositionIO, {0} > ip", controlPointCount);

                // Standard pass through constant evaluator.
                code.AppendFormat("HS_CONST TrivialTessellation({0})", hsPatchString);
                code.AppendLine("{");
                code.AppendLine("  HS_CONST output;");
                code.AppendLine("  output.Edges[0] = output.Edges[1] = 1;");
                code.AppendFormat("  output.Edges[2] = {0};", insideTessellationLevel);
                code.AppendLine("  output.Inside = 1;");
                code.AppendLine("  return output;");
                code.AppendLine("}");
                code.AppendLine();

                // Standard pass through hull shader.
                code.AppendLine(@"[domain(""tri"")]");
                code.AppendLine(@"[partitioning(""integer"")]");
                code.AppendFormat("[outputtopology(\"{0}\")]", outputTopology);
                code.AppendLine();
                code.AppendFormat(@"[outputcontrolpoints({0})]", controlPointCount);
                code.AppendLine();
                code.AppendLine("[patchconstantfunc(\"TrivialTessellation\")]");

                code.AppendFormat("PositionIO HSTrivial({0}, uint i : SV_OutputControlPointID)", hsPatchString);
                code.AppendLine("{");
                code.AppendLine("  return ip[i];");
                code.AppendLine("}");
                code.AppendLine();

                // SV_Domain location is UVW for triangular tesselators.
                code.AppendLine(@"[domain(""tri"")]");
                // Picks one control point's position from the domain location instead of
                // interpolating: index stays 0 unless bary.z is below 0.01.
                code.AppendFormat("PositionIO DSTrivial(HS_CONST params, float3 bary: SV_DomainLocation, const OutputPatch< PositionIO, {0} > pts)", controlPointCount);
                code.AppendLine("{");
                code.AppendLine("  int index = 0;");
                code.AppendLine("  if (bary.z < 0.01)");

                // Multiply the weighted coordinate by an appropriate value to go back from 0 - 1 to 0 - controlPointCount - 1
                // Add on one to have the value mean the corresponding control point.
                code.AppendFormat("    index = 1 + bary.x * {0};", (float)insideTessellationLevel + 0.5f);
                code.AppendLine();

                // Use pass 0 as an initial configuration to guarantee the rest of the interpolants get passed though
                code.AppendLine("  PositionIO result = pts[0];");
                code.AppendLine("  result.Pos = pts[index].Pos;");
                code.AppendLine("  return result;");
                code.AppendLine("}");

                code.AppendLine();
            }

            // Trivial pixel shader included in the generated source.
            code.AppendLine("float4 PSThatReturnsWhite(FinalOutput input) : SV_Target {return float4(1,1,1,1);}");

            return code.ToString();
        }

        /// <summary>
        /// Replaces the stage's map with a fresh one; null bindings still store an empty map, so
        /// the Bind/Unbind lookups for that stage find an entry. A later binding for the same slot
        /// replaces the earlier one in the map.
        /// </summary>
        private void CreateConstantBuffers(PipelineStage stage, List<ConstantBufferBindings> bindings)
        {
            var container = new Dictionary<uint, ShaderConstantBuffer>();
            if (bindings != null)
            {
                foreach (var binding in bindings)
                {
                    // Each buffer is sized to its captured contents and filled from them straight
                    // away.
                    var constantBuffer = m_3dDevice.Manager.CreateConstantBuffer(binding.constantBuffer.Length);
                    constantBuffer.UpdateBuffer(binding.constantBuffer);

                    container[binding.slot] = constantBuffer;
                }
            }

            m_constantBuffers[stage] = container;
        }

        /// <summary>
        /// The dictionary lookup throws if CreateConstantBuffers has not run for this stage, so
        /// creation must come first.
        /// </summary>
        private void BindConstantBuffers(PipelineStage stage)
        {
            var container = m_constantBuffers[stage];
            foreach (var kvp in container)
            {
                ShaderConstantBuffer cb = kvp.Value;
                cb.BindToPipeline(stage, (int)kvp.Key);
            }
        }

        /// <summary>
        /// Unbinds from the same stage and slots used when binding.
        /// </summary>
        private void UnbindConstantBuffers(PipelineStage stage)
        {
            var container = m_constantBuffers[stage];
            foreach (var kvp in container)
            {
                ShaderConstantBuffer cb = kvp.Value;
                cb.Unbind(stage, (int)kvp.Key);
            }
        }

        /// <summary>
        /// Loads each stage's textures into a fresh slot map; null loaders, null textures and a
        /// null loader list are skipped, and stages other than the four shader stages throw.
        /// </summary>
        private void CreateTextures(PipelineStage stage, PipelineGeometryLoader pipelineGeometryLoader)
        {
            var container = new Dictionary<uint, ThreeD.Texture>();

            // Determine stage.
            List<TextureLoader> loaders = null;
            ShaderStage shaderStage = ShaderStage.Vertex;
            switch (stage)
            {
                case PipelineStage.VertexShader:
                    loaders = pipelineGeometryLoader.VertexShaderTextureLoaders;
                    shaderStage = ShaderStage.Vertex;
                    break;
                case PipelineStage.HullShader:
                    loaders = pipelineGeometryLoader.HullShaderTextureLoaders;
                    shaderStage = ShaderStage.Hull;
                    break;
                case PipelineStage.DomainShader:
                    loaders = pipelineGeometryLoader.DomainShaderTextureLoaders;
                    shaderStage = ShaderStage.Domain;
                    break;
                case PipelineStage.GeometryShader:
                    loaders = pipelineGeometryLoader.GeometryShaderTextureLoaders;
                    shaderStage = ShaderStage.Geometry;
                    break;
                default:
                    throw new ManagedException(MANAGED_ERROR_CLASS.CLASS_WIRING, MANAGED_RETURN.RETURN_INVALIDATE, "Pipeline stage is not supported.");
            }

            if (loaders != null)
            {
                foreach (TextureLoader loader in loaders)
                {
                    if (loader != null)
                    {
                        // The slot comes from the loader's element ID for this shader stage and
                        // keys the map, so two textures resolving to one slot leave only the later
                        // in the map.
                        int slot = pipelineGeometryLoader.GetTextureSlot(loader.m_elementId, shaderStage);
                        var texture = loader.CreateTexture(m_3dDevice);
                        if (texture != null)
                        {
                            container[(uint)slot] = texture;
                        }
                    }
                }
            }

            m_textures[stage] = container;
        }

        /// <summary>
        /// Like the constant buffers, this expects CreateTextures to have stored a map for the
        /// stage.
        /// </summary>
        private void BindTextures(PipelineStage stage)
        {
            foreach (var kvp in m_textures[stage])
            {
                ThreeD.Texture texture = kvp.Value;
                texture.BindToPipeline(stage, (int)kvp.Key);
            }
        }

        /// <summary>
        /// Releases the bindings made by BindTextures at the same slots.
        /// </summary>
        private void UnbindTextures(PipelineStage stage)
        {
            foreach (var kvp in m_textures[stage])
            {
                ThreeD.Texture texture = kvp.Value;
                texture.Unbind(stage, (int)kvp.Key);
            }
        }
    }
}
