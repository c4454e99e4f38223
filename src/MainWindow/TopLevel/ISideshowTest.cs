/*
 * Lists render target states, selects one by index, and raises RendertargetSelected with a
 * RendertargetState through its own delegate type.
 */
using System.Collections.Generic;

namespace Framealyzer.MainWindow.TopLevel
{
    public delegate void RendertargetSelectedHandler(object sender, RendertargetState rts);
    public interface ISideshowTest
    {
        IEnumerable<RendertargetState> GetRenderTargetState();

        void SelectRenderTarget(int index);

        event RendertargetSelectedHandler RendertargetSelected;
    }
}
