/*
 * View contract exposing its erg bar-graph controllers through the DanceControllers property.
 */
using System.Collections.Generic;

namespace Framealyzer.MainWindow.TopLevel
{
    public interface IBarGraphView
    {
        IEnumerable<IErgBarGraphController> DanceControllers
        {
            get;
        }
    }
}
