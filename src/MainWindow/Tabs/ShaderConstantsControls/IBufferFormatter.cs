using System;
using Database;
using System.Threading;
using System.Collections.Generic;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    /// <summary>
    /// Knows how to format raw data using a specific formatter
    /// </summary>
    public interface IBufferFormatter
    {
        /// <summary>
        /// Formats the data to be displayed in a table
        /// </summary>
        /// <param name="data">Raw data to format</param>
        /// <param name="dataType">Type of data associated with the raw data</param>
        /// <param name="token">Cancellation token</param>
        void SetData(IEnumerable<byte[]> data, ConstantBufferType dataType, CancellationToken token);

        /// <summary>
        /// Clears the view controller
        /// </summary>
        void Clear();
    }

    /// <summary>
    /// Builds a formatter together with the view object it fills; the view comes back through
    /// dataView, typed as object, so it can be passed straight to IStageView.SetDataView.
    /// </summary>
    public interface IBufferFormatterFactory
    {
        /// <summary>
        /// dataView is always assigned as an out parameter and should be shown with the returned
        /// formatter.
        /// </summary>
        IBufferFormatter CreateFormatterAndView(ConstantBufferType bufferType, out object dataView);
    }
}
