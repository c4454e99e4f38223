using System;

namespace Framealyzer.MainWindow.Tabs.ShadersControls {
   public interface IShaderEdits {
      /// <summary>
      /// Notifies when the shader editing state change and provides information
      /// </summary>
      event EventHandler<ShaderEditStateChangeArgs> ShaderEditStateChange;

      /// <summary>
      /// When edits are current being applied or consumed
      /// </summary>
      bool EditsInProgress {
         // While true, shader selection should stay locked; see
         // IShaderSelector.AllowSelectionChanges.
         get;
      }
   }
}
