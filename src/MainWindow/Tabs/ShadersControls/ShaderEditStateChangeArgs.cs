/*
 * Event arguments carrying one read-only flag that says whether shader edits are in progress.
 */
namespace Framealyzer.MainWindow.Tabs.ShadersControls
{
    using System;

    public class ShaderEditStateChangeArgs : EventArgs
    {
      public ShaderEditStateChangeArgs(bool editsInProgress) { EditsInProgress = editsInProgress; }
      public bool EditsInProgress { get; private set; }
    }
}
