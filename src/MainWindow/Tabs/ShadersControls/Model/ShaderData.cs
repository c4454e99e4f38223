using Database.Liaisons;
using DBCommon;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model
{
    /// <summary>
    /// The code of one shader of the frame database, read through its shader loader. The loader is
    /// made on first use and then kept, so the text and the loader stay those of this shader ID.
    /// </summary>
    public class ShaderData : IShaderData
    {
        private readonly ID m_shaderID;
        private ShaderLoader m_loader;

        /// <summary>
        /// The stage is the one the shader is bound at; the loader finds the shader by its ID alone.
        /// </summary>
        public ShaderData(ID shaderID, ShaderStage stage)
        {
            m_shaderID = shaderID;
        }

        /// <summary>
        /// The IL text is never null (empty when the capture has none); the HLSL text is null when
        /// the capture has no source for this shader.
        /// </summary>
        public void GetShaderILAndHLSLTextFromCaptureFile(out string[] out_HLSLText, out string[] out_ILText)
        {
            GetShaderLoader().GetShaderILAndHLSLText(out out_HLSLText, out out_ILText);
            if (out_ILText == null)
            {
                out_ILText = new string[0];
            }
        }

        public ShaderLoader GetShaderLoader()
        {
            if (m_loader == null)
            {
                m_loader = new ShaderLoader(m_shaderID);
            }
            return m_loader;
        }
    }
}
