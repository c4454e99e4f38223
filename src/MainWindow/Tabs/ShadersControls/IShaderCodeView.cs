using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;
using ActiproSoftware.SyntaxEditor;

namespace Framealyzer.MainWindow.Tabs.ShadersControls {
   /// <summary>
   /// The same view shows HLSL, IL assembly and generated assembly, depending on Format.
   /// </summary>
   public interface IShaderCodeView {
      /// <summary>
      /// Initialize with the asm highlighting rules and the hlsl highlighting rules
      /// </summary>
      /// <param name="asmHighlighting">asm highlighting rules</param>
      /// <param name="slHighlighting">hlsl highlighting rules</param>
      void Initialize(byte[] asmHighlighting, byte[] slHighlighting);

      /// <summary>
      /// Changing Format decides which highlighting rules from Initialize apply.
      /// </summary>
      ShaderCodeFormat Format { get; set; }

      /// <summary>
      /// Replaces the shown code, while PasteShaderCode inserts code already pushed to the
      /// database.
      /// </summary>
      void SetShaderCode(ShaderCodeBody value);

      void PasteShaderCode(ShaderCodeBody value);

      /// <summary>
      /// Discards edits typed in the editor.
      /// </summary>
      void RevertShaderEdits();

      string GetShaderCode();

      /// <summary>
      /// profilingSupported lets the view hide profiling controls even in the profiled states.
      /// </summary>
      void ChangeShaderCodeViewState(ViewState viewState, bool profilingSupported);

      /// <summary>
      /// Forwards to backing store
      /// </summary>
      event DocumentModificationEventHandler TextChanged;
   }
}
