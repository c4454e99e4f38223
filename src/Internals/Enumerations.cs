/*
 * Holds shared option values: experiment kinds, which erg groups to recompute, notification modes,
 * how selected and unselected ergs are drawn, and what kind of item to show.
 */
namespace Framealyzer.Internals
{
    public enum ExperimentType
    {
        Texture = 0,
        Scissor,
        SimplePixel,
        DisableErg
    }

    public enum GROUPSTOCALCULATE
    {
        Nothing = 0,
        NewlyActive,
        NewlyInactive,
        NewlyActiveAndInactive
    }

    public enum NOTIFICATIONS
    {
        Normal = 0,
        NeedsInvoke
    }

    public delegate void OptionsChangedHandler(object sender, OptionsChangedEventArgs e);

    public enum SelectedErgOption
    {
        Normal = 0,
        Highlighted,
        Wireframe,
        HighlightedWireframe,
        /// <summary>
        /// Default is an alias of Highlighted, value 1.
        /// </summary>
        Default = Highlighted
    }

    public enum ShowType
    {
        Erg = 0,
        File,
        Metric
    }

    public enum UnselectedErgOption
    {
        Normal = 0,
        Hidden,
        Wireframe,
        Default = Normal
    }
}
