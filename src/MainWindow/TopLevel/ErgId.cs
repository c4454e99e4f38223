/*
 * Holds a settable ID that starts at UInt32.MaxValue until a caller assigns a real one.
 */
using System;
using DBCommon;

namespace Framealyzer.MainWindow.TopLevel
{
    public class ErgId
    {
        public ErgId()
        {
            Id = (ID)(UInt32.MaxValue);
        }

        public ID Id
        {
            get;
            set;
        }
    }
}
