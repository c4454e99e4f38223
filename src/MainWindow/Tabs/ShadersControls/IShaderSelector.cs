using System.Collections.Generic;
using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;

namespace Framealyzer.MainWindow.Tabs.ShadersControls {
   public interface IShaderSelector {
      /// <summary>
      /// Initializes the selector with a selection tree with erg data
      /// </summary>
      void InitializeSelector();


      /// <summary>
      /// Updates the tree selection based on the enumerable of Stages
      /// </summary>
      void SetSelectionTree(IEnumerable<Stage> tree);

      /// <summary>
      /// Refresh the metrics for the selector
      /// </summary>
      void RefreshMetrics();

      /// <summary>
      /// Refresh the name of the shaeders currently present - or that would be present if a
      /// shader were clicked
      /// </summary>
      void RefreshShaderNames();

      /// <summary>
      /// Used for enabling or disabling user input changes to the selection
      /// mainly used when we apply edits and dont want to allow the user the option of clicking
      /// ergs and shaders
      /// </summary>
      bool AllowSelectionChanges {
         // Set to false while edits are applied so the selection cannot change under them.
         get;
         set;
      }
   }
}
