using System.Collections.Generic;
using System.Windows.Forms;

using DBCommon;
using DX10ShaderReflection;

namespace Framealyzer.Internals
{
    /// <summary>
    /// If you want to look something up in the database (or, do a lot of things, really),
    /// this interface must be implemented in your class so you can use the Cutie.
    /// </summary>
    public interface IControl
    {
        /// <summary>
        ///  Calls into the database to get information about the curently selected erg. 
        ///  Sets up your control class with the correct information. 
        ///  </summary>
        void InitializeContents();

        /// <summary>
        /// Clears up the memory allocated in initializeContents.
        /// </summary>
        void DeleteContents();

        /// <summary>
        /// Notifies a class that the erg selection has changed so it can do its job.
        /// </summary>
        /// <param name="newlyActive">The IDs of the ergs that became active.</param>
        void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive,
            List<ID> newlyInactive);
    }
}
