using Database.Liaisons;
using Framealyzer.Internals;

namespace Framealyzer.MainWindow.Tabs {
    /// <summary>
    /// Call PipelineGeometryLoaded and SetOutputStage before Process, because Process works on the
    /// geometry already loaded and stops at the chosen stage.
    /// </summary>
    internal interface IGeometryPipelineProcessing {
        /// <summary>
        /// Signifies that new geometry has been loaded into the appropriate buffers
        /// </summary>
        void PipelineGeometryLoaded(PipelineGeometryLoader pipelineGeometryLoader);

        /// <summary>
        /// Sets the final output stage of the pipeline which will be rendered to the screen
        /// </summary>
        /// <param name="stage"> The selected stage </param>
        void SetOutputStage(GeometryPipelineStage stage);

        /// <summary>
        /// Runs the passed in geometry through the pipeline
        /// </summary>
        GeometryPipelineProcessingComplete Process();
    }
}
