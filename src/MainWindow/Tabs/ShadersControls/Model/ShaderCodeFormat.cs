/*
 * Shader code formats the shader views work with: HLSL, IL assembly, GenAsm.
 */
namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model {
   public enum ShaderCodeFormat {
      ShaderCodeFormat_HLSL,

      ShaderCodeFormat_ILAssembly,

      ShaderCodeFormat_GenAsm
   }
}
