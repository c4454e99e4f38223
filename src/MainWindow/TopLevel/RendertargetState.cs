/*
 * Holds the state of one render target view: the region it represents, its data loader, buffer
 * counts and selection flags.
 */
namespace Framealyzer.MainWindow.TopLevel
{
    public class RendertargetState
    {
        public Database.Elements.Region RegionRepresented { get; set; }
        public Database.Liaisons.Roustabout DataLoader { get; set; }
        /// <summary>
        /// Read live from DataLoader, which must be set first.
        /// </summary>
        public uint ColorBufferCount { get { return DataLoader.NumColorBuffers; } }
        public int DepthBufferCount { get; set; }
        public int StencilBufferCount { get; set; }

        /// <summary>
        /// True only when there is at least one colour buffer and the graphics API is not D3D12.
        /// </summary>
        public bool OverdrawVisualizationAvailable { get { return ColorBufferCount != 0 && Database.FrameDB.MrsCutie.GraphicsApi != Database.GRAPHICS_API.D3D12; } }
        public bool UserSelected { get; set; }
        public int SelectedErgCount { get; set; }
    }
}
