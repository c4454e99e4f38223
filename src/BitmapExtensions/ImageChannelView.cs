/*
 * Lists the ways an image's channels can be viewed, whole or one channel alone.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Interop;

namespace BitmapExtensions
{
    public enum ImageChannelView
    {
        Default = RGB,
        RGB = 0,
        RGBA,
        GrayScale,
        ChannelRed,
        ChannelGreen,
        ChannelBlue,
        ChannelAlpha,
        Count
    }
}
