/*
 * Presenter-side contracts for items that can be selected and unselected, and read-only GPU time,
 * percent and erg-count metrics.
 */
using DBCommon;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
using Database.Liaisons;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Presenter {
   public interface ISelectable {
      void Select();

      void Unselect();
   }

   public interface IShaderMetrics {
      double GPUTime { get; }

      double GPUPercent { get; }

      int NumErgs { get; }
   }
}
