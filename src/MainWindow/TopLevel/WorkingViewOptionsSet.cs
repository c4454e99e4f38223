/*
 * Display options for a WorkingView, stored in application settings as XML. Fields marked
 * XmlIgnore are not stored and start from their initializers whenever the object is loaded. The
 * colour is stored through ColorAsArgb as a packed integer.
 */
using System.Drawing;
using System.Windows.Forms;

using System.Configuration;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

using DBCommon;
using Database;
using Framealyzer.Properties;
using Framealyzer.MainWindow.TopLevel;


namespace Framealyzer.MainWindow.TopLevel
{
    /// <summary>
    /// The settings provider serializes this class with XmlSerializer, so only public fields and
    /// properties without XmlIgnore are written.
    /// </summary>
    [System.Configuration.SettingsSerializeAs(System.Configuration.SettingsSerializeAs.Xml)]
    public class WorkingViewOptionsSet
    {
        public WorkingView.DisplayForeground    foreground = WorkingView.DisplayForeground.Highlighted;
        public WorkingView.DisplayBackground    background;
        public bool                             scrubMode;
        public bool                             showAllRTs;
        [XmlIgnore] public bool                 overdrawMode;
        /// <summary>
        /// The colour itself is ignored by the serializer. ColorAsArgb carries it instead. For
        /// example, Magenta is stored as 0xFFFF00FF.
        /// </summary>
        [XmlIgnore] public System.Drawing.Color color = System.Drawing.Color.Magenta;

        /// <summary>
        /// Converts between the colour and its 32-bit ARGB value. Setting it replaces the colour,
        /// so a loaded value overrides the Magenta default.
        /// </summary>
        public int                              ColorAsArgb
        {
            get
            {
                return color.ToArgb();
            }

            set
            {
                color = System.Drawing.Color.FromArgb(value);
            }
        }

        public Database.RENDER_TARGET_TYPE renderTargetType;
        
        [XmlIgnore] public bool    pixelHistory;
    
        /// <summary>
        /// The last selection is not stored and resets to 0 on each load.
        /// </summary>
        [XmlIgnore] public uint lastSelectedRT;
        [XmlIgnore] public uint lastSelectedErg;
        public WorkingView.DisplayForeground lastSelected = WorkingView.DisplayForeground.Highlighted;
        public WorkingView.DisplayBackground lastUnselected;
    }

}
