/*
 * Maps a constant buffer type to a formatter and the view it writes into, and returns the view
 * through the out parameter so the caller can host it. Vertex, pixel and interpolant buffers get a
 * BufferView driven by a DX9BufferFormatter. Compute buffers get a HexViewer driven by a
 * DX1xBufferFormatter, and any other type throws ArgumentException.
 */
using DBCommon;
using Database;
using Framealyzer.MainWindow.Controls;
using System;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    class BufferFormatterFactory : IBufferFormatterFactory
    {
        public IBufferFormatter CreateFormatterAndView(ConstantBufferType bufferType, out Object dataView)
        {
            IBufferFormatter formatter = null;
            switch (bufferType)
            {
                case ConstantBufferType.VERTEX:
                case ConstantBufferType.PIXEL:
                case ConstantBufferType.INTERPOLANT:
                    dataView = new BufferView();
                    formatter = new DX9BufferFormatter((IBufferView)dataView);
                    break;
                case ConstantBufferType.COMPUTE:
                    dataView = new HexViewer(true);
                    formatter = new DX1xBufferFormatter((IHexViewer)dataView);
                    break;
                default:
                    throw new ArgumentException("Unknown buffer type encountered.", "sampleBufferInfos");
            }
            return formatter;
        }
    }
}
