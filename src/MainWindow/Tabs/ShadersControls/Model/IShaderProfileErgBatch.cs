using System;
using System.ComponentModel;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model {
   /// <summary>
   /// Run returns at once; results arrive through BatchComplete and progress through
   /// ProgressUpdate.
   /// </summary>
   public interface IShaderProfileErgBatch {
      /// <summary>
      /// Notifies the progress status of the batch
      /// </summary>
      event EventHandler<ProgressChangedEventArgs> ProgressUpdate;

      /// <summary>
      /// When work is done notifies the completion of this batch operation and provides results
      /// </summary>
      event EventHandler<ShaderProfileBatchCompleteArguments> BatchComplete;

      /// <summary>
      /// Run the batch operation asynchronously
      /// </summary>
      void Run();


      /// <summary>
      /// Cancel all operations that for the batch operation - regardless of whether they have been completed
      /// </summary>
      void Cancel();
   }
}
