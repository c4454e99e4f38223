namespace Framealyzer.MainWindow.Controls
{
    /// <summary>
    /// The toolbar above the bar graph: its view selector and its axis and zoom buttons.
    /// </summary>
    public interface IToolBar : IBarGraphSelector, IBarGraphButtons
    {
    }
}
