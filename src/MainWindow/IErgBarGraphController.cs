namespace Framealyzer.MainWindow
{
    /// <summary>
    /// Controls one kind of erg bar graph.
    /// </summary>
    public interface IErgBarGraphController
    {
        void Initialize();

        void Activate();

        void Deactivate();

        string Name { get; }

        void SetShaderEditing(bool editingShaders);

        void ResetMetricSelection();

        /// <summary>
        /// Takes an ISideshowTest to make the controller aware of render targets.
        /// </summary>
        void MakeRenderTargetAware(Framealyzer.MainWindow.TopLevel.ISideshowTest sideshow);
    }
}
