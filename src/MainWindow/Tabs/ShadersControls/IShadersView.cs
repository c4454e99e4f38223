using System.Collections.Generic;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;
using ActiproSoftware.SyntaxEditor;

namespace Framealyzer.MainWindow.Tabs.ShadersControls {
   /// <summary>
   /// Shader tab view; its state follows ViewState, and UndoChangeState returns it to the last
   /// valid state.
   /// </summary>
   public interface IShadersView {
      ShaderCodeFormat SourceFormat { get; set; }

      /// <summary>
      /// Name of the current capture file
      /// </summary>
      string Filename { get; set; }

      /// <summary>
      /// Returns the text of the code displayed in the shader editor
      /// </summary>
      string GetCode();

      /// <summary>
      /// Shows code that replaces the editor contents, leaving edit state unchanged.
      /// </summary>
      void ShowCode(ShaderCodeBody code);

      /// <summary>
      /// Paste the shader code that was pushed to the database
      /// </summary>
      void PasteCode(ShaderCodeBody code);

      /// <summary>
      /// Drops unapplied editor changes.
      /// </summary>
      void RevertEdits();

      /// <summary>
      /// The state chosen sets which actions the view allows, such as editing only in Editing.
      /// </summary>
      void ChangeViewState(ViewState viewState);

      /// <summary>
      /// currentTree is the full stage tree for the new erg selection.
      /// </summary>
      void ErgSelectionUpdate(IEnumerable<Stage> currentTree);

      void RefreshMetrics();

      void RefreshShaderNames();

      void Initialize();

      /// <summary>
      /// Reverts the change of state back to a valid state
      /// </summary>
      void UndoChangeState();

      /// <summary>
      /// Shader profiling and ISA profiling are switched separately.
      /// </summary>
      void EnableShaderProfiling(bool enableShaderProfiling);

      void EnableIsaProfiling(bool isaProfiling);

      /// <summary>
      /// totalClocks and totalMs give one total in two units, clocks and milliseconds.
      /// </summary>
      void showTotalClocks( double totalClocks, double totalMs );
   }

   /// <summary>
   /// The order moves from loaded, to profiled, to edited, to applied edits.
   /// </summary>
   public enum ViewState {
      /// <summary>
      /// State when nothing is yet been loaded
      /// </summary>
      Empty,

      /// <summary>
      /// Normal browsing state
      /// </summary>
      Normal,

      /// <summary>
      /// Normal state + profiling data shown
      /// </summary>
      Profiled,

      /// <summary>
      /// Editing in progress
      /// </summary>
      Editing,

      /// <summary>
      /// Edits applied but not profiled
      /// </summary>
      EditsApplied,

      /// <summary>
      /// Edits Applied and profiled
      /// </summary>
      EditsProfiled,

      /// <summary>
      /// Currently in a sort of edit mode - but can't edit since edits are currently being applied
      /// </summary>
      OverrideApplied
   }
}
