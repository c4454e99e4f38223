/*
 * Holds the stage view models in an observable collection, which raises change events when stages
 * are added or removed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Framealyzer.MainWindow;
using AutomationLibrary;

namespace Framealyzer.MainWindow.Pipeline.FakeData
{
  public class StagesViewModel
  {
    /// <summary>
    /// Starts empty, so readers get a usable collection before any assignment.
    /// </summary>
    private ObservableCollection<StageViewModel> _stages = new ObservableCollection<StageViewModel>();
    public ObservableCollection<StageViewModel> Stages
    {
      get { return this._stages; }
      set { this._stages = value; }
    }

  }
}
