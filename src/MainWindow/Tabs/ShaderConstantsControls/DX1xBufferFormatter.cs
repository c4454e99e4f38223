/*
 * Shows one or more copies of a constant buffer in a hex viewer and marks the byte offsets where
 * they disagree. SetData displays the longest buffer and marks every offset where any buffer
 * differs from it, plus every offset past the end of the shortest one. A cancelled token instead
 * leaves an empty, hidden view. ShowData moves to the UI thread by BeginInvoke when needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using Database;

using Framealyzer.MainWindow.Controls;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    public class DX1xBufferFormatter : IBufferFormatter
    {
        private readonly IHexViewer _dataView;
        private HashSet<int> _hashSet;

        public DX1xBufferFormatter(IHexViewer dataView)
        {
            _dataView = dataView;
        }

        public void SetData(IEnumerable<byte[]> data, ConstantBufferType dataType, CancellationToken token)
        {
            if (data == null)
            {
                Clear();
                // Null data clears the view, while an empty list throws.
                return;
            }

            var dataSets = data.ToList();
            if (dataSets.Count == 0)
            {
                throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.Internal, GT.MANAGED_RETURN.FailedCheck, "Invalid data size");
            }

            var hashSet = new HashSet<int>();

            // Lengths 16, 32 and 24 give min 16, max 32 and maxIndex 1, so offsets 16 to 31 are
            // marked; among equally long buffers the first wins.
            int min = int.MaxValue;
            int max = 0;
            int maxIndex = 0;
            {
                for (int i = 0; i < dataSets.Count; i++)
                {
                    if (dataSets[i].Length > max)
                    {
                        maxIndex = i;
                        max = dataSets[i].Length;
                    }
                    if (dataSets[i].Length < min)
                    {
                        min = dataSets[i].Length;
                    }
                }
            }
            var dataToView = new byte[max];
            Array.Copy(dataSets[maxIndex], dataToView, max);
            try
            {
                foreach (var item in data)
                {
                    // Each buffer is compared over its own length, which never exceeds max.
                    for (int i = 0; i <= item.GetUpperBound(0); i++)
                    {
                        if (item[i] != dataToView[i])
                        {
                            hashSet.Add(i);
                        }
                    }
                    // ThrowIfCancellationRequested throws OperationCanceledException, which passes
                    // through the finally below before reaching the caller.
                    token.ThrowIfCancellationRequested();
                }

                for (int i = min; i < max; i++)
                {
                    hashSet.Add(i);
                    token.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                // A cancellation seen here, even one that comes after the loops finished, clears
                // the view instead of showing the result.
                if (token.IsCancellationRequested)
                {
                    Clear();
                }
                else
                {
                    _hashSet = hashSet;
                    ShowData(dataToView, true);
                }
            }
        }

        public void Clear()
        {
            ShowData(new byte[0], false);
        }

        private void ShowData(byte[] dataToView, bool visible)
        {
            var parentControl = _dataView as UserControl;
            if (parentControl != null && parentControl.TopLevelControl.InvokeRequired)
            {
                parentControl.BeginInvoke(new Action<byte[], bool>(ShowData),
                    new object[] { dataToView, visible });
                return;
            }
            // After Clear, this passes the set from the last shown data, or null if nothing was
            // shown yet, together with an empty array.
            _dataView.ShowNewData(dataToView, _hashSet);
            _dataView.Visible = visible;
        }
    }
}
