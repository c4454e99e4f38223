using System;
using Database.Liaisons;
using DBCommon;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model {
   /// <summary>
   /// Callers should wait for MetricsAreReady before trusting GetMetricValue.
   /// </summary>
   public interface IShaderMetrics {
      /// <summary>
      /// Gets the metric value and the metric percentage w.r.t. gpu time or 'NA' for a specified stage and erg
      /// </summary>
      /// <param name="stage">Shader Stage</param>
      /// <param name="ergID">Erg ID</param>
      /// <param name="metricValue">GPU time of the shader in ms or 'NA' if the time is not available or unknown</param>
      /// <param name="metricPercent">GPU % of the shader out of the total GPU time for the frame or 'NA' if the value is not available or unknown</param>
      /// <returns>True iff the GPU time or GPU % were successfully retrieved</returns>
      bool GetMetricValue(ShaderStage stage, ID ergID, out double metricValue, out double metricPercent);

      /// <summary>
      /// Notifies that the metrics have been generated and is ready to be consumed
      /// </summary>
      event EventHandler MetricsAreReady;
   }
}
