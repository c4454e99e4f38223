/*
 * Turns one or more DX9 constant buffers into a grid of strings for an IBufferView, showing a
 * value only where every buffer agrees on it. SetData sizes the grid from the buffers' row counts
 * and fills it from the first buffer. It then marks rows missing from any buffer with hash marks
 * and replaces each cell that differs between buffers with hash marks. The grid, or a clear, is
 * handed to the view on its UI thread through BeginInvoke, so SetData can run on a worker thread
 * under a cancellation token.
 */
namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    internal class DX9BufferFormatter: IBufferFormatter
    {
      protected const string HASH_MARKS = "####";
      private readonly IBufferView _bufferView;

      public DX9BufferFormatter(IBufferView bufferView) { _bufferView = bufferView; }

      /// <summary>
      /// Four values per row for float and int constants, one for bool; any other type throws.
      /// </summary>
      protected int GetNumColumns(Database.ConstantBufferType dataType)
      {
        switch (dataType)
        {
          case Database.ConstantBufferType.ConstantF:
            return 4;
          case Database.ConstantBufferType.ConstantI:
            return 4;
          case Database.ConstantBufferType.ConstantB:
            return 1;
        }
        throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.APP_PARAMETER_ERROR, GT.MANAGED_RETURN.INVALID_PARAMETER, "Invalid constant buffer type");
      }

      /// <summary>
      /// Bytes per value; times GetNumColumns this gives the row size, e.g. 4 × 4 = 16 bytes for a
      /// float row.
      /// </summary>
      protected int GetDataElementSize(Database.ConstantBufferType dataType)
      {
        switch (dataType)
        {
          case Database.ConstantBufferType.ConstantF:
            return 4;
          case Database.ConstantBufferType.ConstantI:
            return 4;
          case Database.ConstantBufferType.ConstantB:
            return 1;
        }
        throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.APP_PARAMETER_ERROR, GT.MANAGED_RETURN.INVALID_PARAMETER, "Invalid constant buffer type");
      }

      public void SetData(IEnumerable<byte[]> data, Database.ConstantBufferType dataType, CancellationToken token)
      {
        // Null data clears the view, while an empty sequence throws below.
        if (data == null)
        {
          Clear();
          return;
        }

        // Materialized once because the buffers are enumerated twice and indexed.
        var buffers = data.ToList();
        if (buffers.Count == 0) { throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.APP_PARAMETER_ERROR, GT.MANAGED_RETURN.INVALID_PARAMETER, "Invalid data size"); }

        var numColumns = GetNumColumns(dataType);
        var dataSize = GetDataElementSize(dataType);

        string[][] formattedData = null;
        try
        {
          var minNumRows = int.MaxValue;
          var maxNumRows = 0;
          foreach (var bufferData in buffers)
          {
            token.ThrowIfCancellationRequested();
            var rowSize = numColumns * dataSize;
            // Example: a 40-byte float buffer has row size 16, giving 2 rows with remainder 8,
            // which throws.
            var numRows = bufferData.Length / rowSize;
            var numRowsRemainder = bufferData.Length % rowSize;
            if (numRowsRemainder > 0) { throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.APP_PARAMETER_ERROR, GT.MANAGED_RETURN.INVALID_PARAMETER, "Invalid constant buffer size"); }
            if (numRows > maxNumRows) maxNumRows = numRows;
            if (numRows < minNumRows) minNumRows = numRows;
          }
          formattedData = new string[maxNumRows][];
          for (int row = 0; row < maxNumRows; row++)
          {
            token.ThrowIfCancellationRequested();
            formattedData[row] = new string[numColumns];
          }

          // The first buffer seeds the grid. Rows it lacks are at or beyond minNumRows, so the
          // hash-mark pass below fills them.
          var baseData = buffers[0];
          var numElements = baseData.Length / dataSize;
          for (int i = 0; i < numElements; i++)
          {
            token.ThrowIfCancellationRequested();
            var row = i / numColumns;
            var column = i % numColumns;
            formattedData[row][column] = ConvertDataToString(baseData, i * dataSize, dataType);
          }

          // Rows beyond the shortest buffer can't be compared across all buffers. Example: buffers
          // of 2 and 3 rows leave row 2 as hash marks.
          for (var i = minNumRows; i < maxNumRows; i++)
          {
            token.ThrowIfCancellationRequested();
            for (var j = 0; j < numColumns; j++) { formattedData[i][j] = HASH_MARKS; }
          }

          foreach (var bufferData in buffers)
          {
            numElements = bufferData.Length / dataSize;
            for (var i = 0; i < numElements; i++)
            {
              var row = i / numColumns;
              var column = i % numColumns;

              // Cells already hashed stay hashed; the rest are compared as formatted strings, so
              // floats that print alike count as equal. The first buffer is compared with itself
              // and never changes a cell.
              if (!formattedData[row][column].Equals(HASH_MARKS))
              {
                var str = ConvertDataToString(bufferData, i * dataSize, dataType);
                if (!formattedData[row][column].Equals(str)) formattedData[row][column] = HASH_MARKS;
              }
            }
            token.ThrowIfCancellationRequested();
          }
        }
        finally
        {
          // The finally block also runs on an exception: with cancellation the view is cleared,
          // otherwise the grid built so far (null if the failure came before allocation) is sent
          // and the exception then propagates.
          if (!token.IsCancellationRequested) SetData(formattedData);
          else Clear();
        }
      }

      private void SetData(string[][] formattedData)
      {
        var control = _bufferView as UserControl;
        if (control != null && control.InvokeRequired)
        {
          // Re-enters this method on the control's thread; BeginInvoke returns without waiting for
          // the view to update.
          control.BeginInvoke(new Action<string[][]>(SetData), new object[] { formattedData });
          return;
        }
        _bufferView.SetData(formattedData);
      }

      protected string ConvertDataToString(byte[] data, int offset, Database.ConstantBufferType dataType)
      {
        string str;
        switch (dataType)
        {
          case Database.ConstantBufferType.ConstantF:
            var flt = BitConverter.ToSingle(data, offset);
            // Uses the current culture, which the display and the cross-buffer comparison both
            // follow.
            str = flt.ToString();
            break;
          case Database.ConstantBufferType.ConstantI:
            var integer = BitConverter.ToInt32(data, offset);
            str = integer.ToString();
            break;
          case Database.ConstantBufferType.ConstantB:
            // Reads one byte, and any nonzero byte is True.
            var boolean = BitConverter.ToBoolean(data, offset);
            str = boolean ? "True" : "False";
            break;
          default:
            str = "";
            throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.APP_PARAMETER_ERROR, GT.MANAGED_RETURN.INVALID_PARAMETER, "Invalid constant buffer type");
        }
        return str;
      }

      public void Clear()
      {
        var control = _bufferView as Control;
        if (control != null && control.InvokeRequired)
        {
          // Queues the call on the control's thread and returns without waiting, in the same way
          // as the private SetData.
          control.BeginInvoke(new Action(Clear));
          return;
        }
        _bufferView.Clear();
      }
    }
}
