using System;

namespace Framealyzer.MainWindow.Controls
{
    /// <summary>
    /// Selects which bar graph view is shown.
    /// </summary>
    public interface IBarGraphSelector
    {
        /// <summary>
        /// Add a new option to the selector
        /// </summary>
        /// <param name="name">Name of the option to add</param>
        /// <param name="ergBarGraphController">The controller for this type of bar graph.</param>
        void AddViewOption(string name, IErgBarGraphController ergBarGraphController);

        /// <summary>
        /// The current bar graph control that is selected.
        /// </summary>
        IErgBarGraphController CurrentSelection { get; set; }

        /// <summary>
        /// Event raised when the selected view has changed.
        /// </summary>
        event EventHandler SelectedViewChanged;
    }
}
