/*
 * Declares what a bar graph's controls offer their owner: events for stepping either axis up or
 * down, zooming out and changing either axis metric, and methods that fill each axis menu with
 * metric names and preselect one by index.
 */
using System;
using System.Collections.Generic;
using Database;
using Framealyzer.Internals;


namespace Framealyzer.MainWindow.Controls
{
    /// <summary>
    /// Buttons and axis menus of a bar graph.
    /// </summary>
    public interface IBarGraphButtons
    {
        event EventHandler XPlusClick;
        event EventHandler XMinusClick;
        event EventHandler YPlusClick;
        event EventHandler YMinusClick;
        event EventHandler ZoomOutClick;
        event EventHandler XAxisSelectionChanged;
        event EventHandler YAxisSelectionChanged; 
        
        void PopulateAxisMenuX(List<string> metricNames, int selectedIndex);
        void PopulateAxisMenuY(List<string> metricNames, int selectedIndex);
    }
}
