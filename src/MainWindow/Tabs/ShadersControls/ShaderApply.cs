/*
 * Builds a replacement shader from edited text and sets it at one pipeline stage of a group of
 * state blocks. The constructor only captures its inputs. Apply either compiles source or
 * assembles text. When a compiled shader reports reassigned constant registers, the user is
 * offered a remapped version. On success the shader is set on every state block, unless the user
 * declined the remap. An ID of zero marks failure throughout.
 */
using System;
using System.Collections.Generic;
using Framealyzer.Internals;
using PipelineAnalyzer.Internals;
using melteRen.Helpers;
using Database.Elements;
using Microsoft.Scripting;
using DBCommon;
using Database.Liaisons;
using System.Windows.Forms;
using IronPython.Hosting;
using IronPython;

namespace Framealyzer.MainWindow.Tabs.ShadersControls
{
    public class ShaderApply
    {
        List<ID> m_ergs;
        List<StateBlock> m_stateBlocks;
        int m_stage;
        ShaderLoader m_shader;
        string m_textCode;
        string m_includePath;
        string m_defines;
        string m_entryPoint;
        bool m_sourceLevel;
        /// <summary>
        /// Passed by reference to DetectConstantRegisterReassignments, so
        /// RetrieveOriginalConstantRegisterMappings returns whatever that call left here.
        /// </summary>
        List<string> m_originalConstantRegisterMappings;
        /// <summary>
        /// Result of the last Apply; zero means no shader was produced.
        /// </summary>
        ID NewShaderId;

        public ShaderApply(List<ID> ergs, List<StateBlock> stateBlocks, int stage, ShaderLoader shader, string shaderCode, 
                           string includePath, string defines, string entryPoint, bool sourceLevel, 
                           List<string> originalConstantRegisterMappings)
        {
            m_ergs = ergs;
            m_stateBlocks = stateBlocks;
            m_stage = stage;
            m_shader = shader;
            m_sourceLevel = sourceLevel;
            m_includePath = includePath;
            m_defines = defines;
            m_entryPoint = entryPoint;
            m_originalConstantRegisterMappings = originalConstantRegisterMappings;
            NewShaderId = (ID)0;
            // String.Copy makes a separate string instance with the same text.
            m_textCode = String.Copy(shaderCode);
        }
        public ID Apply(out string error)
        {
            string errorStr = null;
            bool applyAssignmentChange = true;
            if (m_sourceLevel)
            {
                // Spaces are stripped from the defines and the entry point is trimmed only on the
                // compile path; the assemble path passes both as given.
                string defines = m_defines.Replace(" ", "");
                if(m_entryPoint != null)
                    m_entryPoint = m_entryPoint.Trim();
                NewShaderId = m_shader.CompileAndMakeShader(m_ergs, m_textCode, defines, m_includePath, m_entryPoint, ref errorStr);
                // Remapping is considered only when compilation produced a shader and the detector
                // reports reassigned constant registers.
                if (NewShaderId != (ID)0 && m_shader.DetectConstantRegisterReassignments(ref m_originalConstantRegisterMappings))
                {
                    ID remapped = m_shader.RemapConstants();
                    // If remapping returns zero, the user is told, and the unremapped compiled
                    // shader is still set on the state blocks.
                    if (remapped != (ID)0)
                    {
                        MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                        // The default button is No. Yes destroys the compiled shader's created
                        // resources and keeps the remapped one; No keeps the compiled shader but
                        // skips setting it on the state blocks.
                        DialogResult result = MessageBox.Show(LocalizationStrings.ShaderReplacer_Remap_Option, LocalizationStrings.ShaderReplacer_Remap_Title, buttons, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                        if (DialogResult.Yes == result)
                        {
                            Main.Cutie.DestroyCreatedResourceAndDataDependencies(NewShaderId);
                            NewShaderId = remapped;
                        }
                        else
                            applyAssignmentChange = false;
                    }
                    else
                        MessageBox.Show(LocalizationStrings.ShaderReplacer_Remap_Sorry, LocalizationStrings.ShaderReplacer_Remap_Title);
                }
            }
            else
                NewShaderId = m_shader.AssembleAndMakeShader(m_textCode, m_defines, m_entryPoint, ref errorStr);
            // On failure the compiler or assembler message is passed out; on success error is
            // null, even when the assignment was skipped.
            if (NewShaderId == (ID)0)
                error = errorStr;
            else
            {
                if (applyAssignmentChange)
                    foreach (StateBlock block in m_stateBlocks)
                        block.MyLiaison.SetShaderAtPipelineStage(NewShaderId, m_stage);
                error = null;
            }
            return NewShaderId;
        }
        public List<string> RetrieveOriginalConstantRegisterMappings()
        {
            return m_originalConstantRegisterMappings;
        }
    }
}
