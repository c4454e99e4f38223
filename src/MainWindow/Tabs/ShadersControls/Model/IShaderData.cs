using Database.Liaisons;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model {
   public interface IShaderData {
      /// <summary>
      /// Get the IL and HLSL text from the capture file - intended as a fall back if the
      /// shader was stripped by gperftools
      /// </summary>
      /// <param name="out_HLSLText"></param>
      /// <param name="out_ILText"></param>
      void GetShaderILAndHLSLTextFromCaptureFile(out string[] out_HLSLText, out string[] out_ILText);

      /// <summary>
      /// Returns the shader loader that contains the shader assembly - primarily used
      /// to get the exact ISA text of the shader
      /// </summary>
      ShaderLoader GetShaderLoader();
   }
}
