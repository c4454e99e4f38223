using DBCommon;
using Database;
using Database.Elements;

namespace Framealyzer.Internals
{
    /// <summary>
    /// An enumeration of each step of the graph calculation pipeline.
    /// </summary>
    public enum GeometryPipelineStage
    {
        /// <summary>
        /// The Description text is the label for each stage; HSDS is shown as "HS/DS".
        /// </summary>
        [System.ComponentModel.Description("None")]
        None,
        [System.ComponentModel.Description("IA")]
        IA,
        [System.ComponentModel.Description("VS")]
        VS,
        [System.ComponentModel.Description("HS/DS")]
        HSDS,
        [System.ComponentModel.Description("GS")]
        GS
    }
}
