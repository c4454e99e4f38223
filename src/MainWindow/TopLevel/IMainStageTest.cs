using Framealyzer.Internals;

namespace Framealyzer.MainWindow.TopLevel
{
    public interface IMainStageTest
    {
        /// <summary>
        /// SelectBuffer and GetBufferPlaybackRequestHashForBuffer take an index from zero to less
        /// than BufferCount.
        /// </summary>
        int BufferCount { get; }

        void SelectBuffer(int index);

        /// <summary>
        /// This is necessary because your form doesn't update state after handling the updated
        /// </summary>
        StageHand Settings { get; }

        int GetBufferPlaybackRequestHashForBuffer(int index);

        /// <summary>
        /// x and y are pixel coordinates in the render target shown.
        /// </summary>
        void GetPixelHistory(int x, int y);
    }
}
