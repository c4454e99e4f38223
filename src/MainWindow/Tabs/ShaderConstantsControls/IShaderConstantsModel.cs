using System;
using System.Collections.Generic;
using System.Threading;
using Database;
using DBCommon;
using Database.Liaisons;
using static Database.Liaisons.State;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    /// <summary>
    /// Provides shader constant list (model) for stage tabs and pipeline, and provides individual buffer information for individual
    /// buffers shown in the table
    /// </summary>
    public interface IShaderConstantsModel
    {
        /// <summary>
        /// Returns the shader stages and their corresponding name in this capture file
        /// </summary>
        Dictionary<ShaderStage, string> GetShaderStagesDictionary();

        /// <summary>
        /// Returns the specified model for a stage tab
        /// </summary>
        /// <param name="shaderStage">Specified shader stage</param>
        /// <returns>Stage model</returns>
        IStageModel GetStageModel(ShaderStage shaderStage);
    }

    /// <summary>
    /// View for the shader constant view control
    /// </summary>
    public interface IShaderConstantsView
    {
        /// <summary>
        /// Adds a tab 
        /// </summary>
        /// <param name="name">Header tab name</param>
        /// <returns>Tab view generated</returns>
        IStageView AddTab(string name);
    }

    /// <summary>
    /// Model to populate list of constants and the table of the constants for a specified stage in the view controls
    /// </summary>
    public interface IStageModel
    {
        /// <summary>
        /// Shows number name of Constants Buffers immediately after the tab name for this stage
        /// e.g. "VS (4)" - 4 Constant Buffers in the VS of this capture file
        /// </summary>
        string ConstantsName { get; }

        /// <summary>
        /// Returns a list of buffer IDs and the ergs that they apply to
        /// </summary>
        IEnumerable<Tuple<ID, List<ConstantBufferInfo>>> ConstantsList { get; }

        /// <summary>
        /// Gets the data for the buffers with the specified IDs
        /// </summary>
        /// <param name="currentConstantID">Buffer ID</param>
        /// <param name="ergID">Erg ID</param>
        /// <param name="bufferType">Type of buffer</param>
        /// <returns>Raw data of the buffer</returns>
        IEnumerable<byte[]> GetConstantData(IEnumerable<ID> currentConstantID, IEnumerable<ID> ergID, ConstantBufferType bufferType, CancellationToken token);
    }

    /// <summary>
    /// Provides the stage tab view to display a single buffer
    /// </summary>
    public interface IStageView
    {
        /// <summary>
        /// Text representation of the constant name
        /// e.g. "VS (4)"
        /// </summary>
        string ConstantsName { get; set; }

        /// <summary>
        /// List of buffers predented in a DropDownButton
        /// </summary>
        IEnumerable<string> ConstantsList { get; set; }

        /// <summary>
        /// Show the Raw data of the buffer
        /// </summary>
        string CurrentConstantID { get; set; }

        /// <summary>
        /// Displays the data formatted by the Buffer formatter
        /// </summary>
        /// <param name="view">Object that holds the data</param>
        void SetDataView(object view);

        /// <summary>
        /// Name of View - used for when the tab is inserted within the pipeline visualizer
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Event notifies that a new buffer has been selected and provides data
        /// </summary>
        event EventHandler<EventArgs> BufferSelected;
    }
}
