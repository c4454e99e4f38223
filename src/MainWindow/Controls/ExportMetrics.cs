/*
 * Gathers the user's chosen metrics for the active ergs, for the regions or render targets that
 * contain them, or for the frame, and turns them into delimited text. That text goes to the
 * clipboard, to a CSV file, or to a caller's callback. DoExport builds the form, and its
 * constructor starts a task chain at once. Status updates and the final copy or write run on the
 * UI thread through a scheduler taken from its synchronization context, while the wait for metric
 * work and ProcessData run off it. ProcessData blocks on Main.Cutie callbacks and fills the shared
 * m_result through AddItem and EndLine. Cancel or Escape cancels the shared token and closes the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Database;
using Database.Elements;
using Database.Playback;
using Database.Playback.Metrics;
using DBCommon;

namespace Framealyzer.MainWindow.Controls
{
    public partial class ExportMetrics : Form
    {
        /// <summary>
        /// Milliseconds the last status message stays visible before the form closes itself; it is
        /// passed straight to Thread.Sleep.
        /// </summary>
        static int s_timeToShowFinalMessage = 1000;
        static string s_startMessage = "Initializing...";
        static string s_waitForMetricsMessage = "Waiting until metric gathering is complete...";
        static string s_processingMessage = "Exporting metrics...";
        /// <summary>
        /// Returned by ProcessData when no erg, region or frame ID ends up requested, and then
        /// shown as the final status.
        /// </summary>
        static string s_emptySelectionMessage = "No ergs were selected; nothing to export.";
        static string s_finishedMessage = "Data copied to clipboard.";
        static string s_finishedMessageCSV = "Data exported to CSV.";

        #region Called From UI Thread

        /// <summary>
        /// Selects both what is requested and where the text goes: SelectedErgsCSV appends to a CSV
        /// file, SelectedErgsString shows no dialog and hands the text to the callback, and every
        /// other value goes to the clipboard.
        /// </summary>
        public enum DataSelection
        {
            SelectedErgsCSV,
            SelectedErgsString,
            SelectedErgs,
            SelectedRenderTargets,
            SelectedRegions,
            ErgDetails,
            FrameOverview
        }

        /// <summary>
        /// Receives the whole exported text; StartProcessing calls it only in SelectedErgsString
        /// mode, and only when it is not null.
        /// </summary>
        public delegate void FinalFunctionDelegate(string data);
        
        private DataSelection m_exportType;
        private FinalFunctionDelegate m_finalFunc;

        /// <summary>
        /// Copies performance metrics relevant to the current context to the clipboard.
        /// </summary>
        /// <remarks>Must be called from UI thread.</remarks>
        public static void DoExport(DataSelection selection, FinalFunctionDelegate func = null)
        {
            // The constructor already starts the background chain, so the work begins before the
            // dialog is shown.
            ExportMetrics export = new ExportMetrics(selection, func);
            // In SelectedErgsString mode no window is shown and this returns at once while the
            // chain keeps running; in the other modes ShowDialog blocks until the chain or a
            // cancel closes the form.
            if (selection != DataSelection.SelectedErgsString)
            {
                export.CenterToParent();
                export.ShowDialog();
            }
        }

        private ExportMetrics(DataSelection selection, FinalFunctionDelegate func = null)
        {
            m_finalFunc = func;
            m_exportType = selection;

            InitializeComponent();
            buttonCancel.Click += CancelRequested;
            // Called after InitializeComponent because the chain writes to tbMessage and schedules
            // work on this thread's synchronization context.
            StartProcessing();
        }

        #endregion

        #region Called From Export Thread

        /// <summary>
        /// An instance field despite its prefix; ProcessData resets it to a tab on every run, and
        /// the CSV modes switch it to a comma.
        /// </summary>
        string s_clipbpardValueDelimiter = "\t";
        System.Threading.CancellationTokenSource m_cancellationSource =
            new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Built on the worker thread by ProcessData and read by the later UI continuations, which
        /// run only after ProcessData has finished.
        /// </summary>
        StringBuilder m_result = new StringBuilder();
        /// <summary>
        /// True once the current line holds an item, so the next item is preceded by the delimiter.
        /// </summary>
        bool m_needItemSpacer;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape cancels exactly as the Cancel button does, and the key is still passed to the
            // base handler.
            if (Keys.Escape == keyData)
            {
                CancelRequested(this, null);
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        void CancelRequested(object sender, EventArgs e)
        {
            // The token is cancelled before closing, so continuations not yet started are skipped
            // and the metric wait loop exits.
            m_cancellationSource.Cancel();
            Close();
        }

        void SetStatusMessage(string msg)
        {
            tbMessage.Text = msg;
            // Puts the caret at the start with no text selected, so the read-only box does not
            // show the message highlighted.
            tbMessage.Select(0, 0);
        }

        void StartProcessing()
        {
            if (m_exportType != DataSelection.SelectedErgsString)
            {
                SetStatusMessage(s_startMessage);
            }
            System.Threading.CancellationToken cancelToken = m_cancellationSource.Token;
            // UI-side steps are queued on this scheduler; continuations given no scheduler take
            // the scheduler current at this point.
            var scheduler = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();

            // An empty task, created unstarted so the whole chain can be attached before it is
            // started.
            var thread = new System.Threading.Tasks.Task(() =>
                {
                }, cancelToken);

            var promise = thread;

            if (m_exportType != DataSelection.SelectedErgsString)
            {
                // The status steps exist only when a dialog is shown; OnlyOnRanToCompletion skips
                // them if an earlier step failed or was cancelled.
                promise = promise.ContinueWith(t =>
                {
                    SetStatusMessage(s_waitForMetricsMessage);
                },
                cancelToken, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
                scheduler);
            }
            promise = promise.ContinueWith(t =>
            {
                // Polls every 50 ms until no metric work is left or the token is cancelled, so
                // ProcessData reads finished metrics.
                while (Main.Cutie.GetMetricWorkRemaining() != 0 &&
                        !cancelToken.IsCancellationRequested)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }, cancelToken);

            // Captured local written by the ProcessData step and read by the final UI step; the
            // chain order makes the write happen first.
            string processingResult = null;

            if (m_exportType != DataSelection.SelectedErgsString)
            {
                promise = promise.ContinueWith(t =>
                {
                    SetStatusMessage(s_processingMessage);
                },
                cancelToken, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
                scheduler);
            }
            promise = promise.ContinueWith(t =>
            {
                processingResult = ProcessData(cancelToken);
            }, cancelToken);

            if (m_exportType == DataSelection.SelectedErgsCSV)
            {
                // CSV mode: the file is written only when the text is non-empty, and the true
                // argument makes StreamWriter append to an existing file.
                promise = promise.ContinueWith(t =>
                {
                    if (m_result.Length > 0)
                    {
                        string metricsPath = GT.Utility.GetIGPADocsPath();

                        string metricsPathName = GT.Utility.CreateCaptureFileName(metricsPath,
                            "fa_metrics", true, "csv");

                        var log = new System.IO.StreamWriter(metricsPathName, true);
                        log.Write(m_result.ToString());
                        log.Close();
                    }

                    // Shows whatever ProcessData returned, which is the empty-selection message
                    // when nothing was requested.
                    SetStatusMessage(processingResult);
                },
                cancelToken, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
                scheduler);
            }
            else if (m_exportType == DataSelection.SelectedErgsString)
            {
                // No scheduler is given, so the callback does not run on the UI scheduler, and it
                // runs even if ProcessData did not complete.
                promise = promise.ContinueWith(t =>
                {
                    if (m_finalFunc != null)
                    {
                        m_finalFunc.Invoke(m_result.ToString());
                    }
                },
                cancelToken);
            }
            else
            {
                promise = promise.ContinueWith(t =>
                {
                    // Runs on the UI scheduler; the clipboard text is whatever m_result holds.
                    System.Windows.Clipboard.SetText(m_result.ToString());
                    SetStatusMessage(processingResult);
                },
                cancelToken, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
                scheduler);
            }

            // Have a small delay until close so the user sees the final message
            promise = promise.ContinueWith(t =>
            {
                // Runs off the UI thread, so the form stays responsive during the delay.
                System.Threading.Thread.Sleep(s_timeToShowFinalMessage);
            },
            cancelToken);

            // Close the window when we're done
            promise = promise.ContinueWith(t =>
            {
                // The chain closes the form itself after the delay, with no user action.
                Close();
            },
            cancelToken, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
            scheduler);

            // Starting the head sets off every attached continuation in order.
            thread.Start();
        }

        /// <summary>
        /// Puts the delimiter before every item except the first on a line; for example
        /// AddItem("a"), AddItem("b") and EndLine with a tab delimiter give a, tab, b and a
        /// newline.
        /// </summary>
        void AddItem(string content)
        {
            if (m_needItemSpacer)
            {
                m_result.Append(s_clipbpardValueDelimiter);
            }
            m_needItemSpacer = true;
            m_result.Append(content);
        }

        void EndLine()
        {
            m_result.AppendLine();
            m_needItemSpacer = false;
        }

        /// <summary>
        /// Holds the IDs being requested and the metric values the asynchronous callback returns
        /// for them.
        /// </summary>
        class RequestData
        {
            public List<ID> ergOrRegionIds = null;
            public MetricValueSet mvs = null;
        }

        /// <summary>
        /// Runs on the worker thread. It picks the IDs to request and their display names by mode,
        /// blocks until Main.Cutie returns values for all user metrics, then writes rows into
        /// m_result. Its return value is the status message to show.
        /// </summary>
        private string ProcessData(System.Threading.CancellationToken cancelToken)
        {
            List<MetricInfo> metricInfo = Main.Cutie.MetricInfoUser;

            List<ID> metrics = metricInfo.Select(m => m.Id).ToList();
            // Which VERSION is asked for follows Main.Cutie.EverythingIsTheOriginalVersion.
            VERSION version = Main.Cutie.EverythingIsTheOriginalVersion ?
                VERSION.ORIGINAL_VERSION : VERSION.MODIFIED_VERSION;
            Dictionary<ID, string> ergOrRegionIdsToName = new Dictionary<ID, string>();
            RequestData requestData = new RequestData();
            requestData.ergOrRegionIds = new List<ID>();

            // Which ID do we need to request data?
            List<ID> activeErgIds = Main.ErgManager.GetActive();
            bool areErgIdsRequested = false;
            // First cell of the header row; later it also names the row-label column.
            string indexString = "";
            s_clipbpardValueDelimiter = "\t";

            switch (m_exportType)
            {
                // Erg modes name each erg by its position in GetErgs(); for example the fourth erg
                // is named "3". The active ergs are then requested directly.
                case DataSelection.ErgDetails:
                case DataSelection.SelectedErgs:
                    List<Erg> metricErgs = Main.Cutie.GetErgs();
                    for (int i = 0; i < metricErgs.Count; ++i)
                        ergOrRegionIdsToName[metricErgs[i].Id] = i.ToString();

                    requestData.ergOrRegionIds = activeErgIds;
                    areErgIdsRequested = true;
                    indexString = "Erg";
                    break;

                case DataSelection.SelectedErgsCSV:
                case DataSelection.SelectedErgsString:
                    List<Erg> metricErgsCSV = Main.Cutie.GetErgs();
                    for (int i = 0; i < metricErgsCSV.Count; ++i)
                        ergOrRegionIdsToName[metricErgsCSV[i].Id] = i.ToString();

                    requestData.ergOrRegionIds = activeErgIds;
                    areErgIdsRequested = true;
                    indexString = "Event,EventType";
                    // Here the header cell holds a comma, so with the comma delimiter it fills the
                    // two label columns that each data row starts with.
                    s_clipbpardValueDelimiter = ",";
                    break;


                case DataSelection.SelectedRenderTargets:
                    List<Region> renderTargets = Main.Cutie.GetRenderTargetRegions();
                    for (int i = 0; i < renderTargets.Count; ++i)
                        ergOrRegionIdsToName[renderTargets[i].Id] = i.ToString();

                    // Only render targets that hold at least one active erg are requested.
                    requestData.ergOrRegionIds = GetRegionsContainingErgSet(activeErgIds, renderTargets);
                    indexString = "Render Target";
                    break;

                case DataSelection.SelectedRegions:
                    List<Region> regions = GetAllRegions(DataSelection.SelectedRegions);
                    for (int i = 0; i < regions.Count; ++i)
                    {
                        Region region = regions[i];
                        string regionName = region.MyLiaison.GetNameIfAvailable();
                        // Unnamed regions are named by their erg indices, for example "Erg 4" for
                        // a single erg or "Ergs 2-7" for a span.
                        if (regionName == null || regionName.Length == 0)
                        {
                            if (region.ErgCount == 1)
                            {
                                regionName = string.Format("Erg {0}",
                                    Main.Cutie.GetErgIndexById(region.ErgStart));
                            }
                            else
                            {
                                regionName = string.Format("Ergs {0}-{1}",
                                    Main.Cutie.GetErgIndexById(regions[i].ErgStart),
                                    Main.Cutie.GetErgIndexById(regions[i].ErgEnd));
                            }
                        }
                        ergOrRegionIdsToName[regions[i].Id] = regionName;
                    }

                    requestData.ergOrRegionIds = GetRegionsContainingErgSet(activeErgIds, regions);
                    indexString = "Region";
                    break;

                case DataSelection.FrameOverview:
                    using (System.Threading.ManualResetEvent done =
                        new System.Threading.ManualResetEvent(false))
                    {
                        // Only the first ID the callback receives is kept; WaitOne blocks this
                        // worker thread until the callback has run.
                        Main.Cutie.GetRegionIDList((ids) =>
                        {
                            requestData.ergOrRegionIds.Add(ids[0]);
                            done.Set();
                        },
                        REGION_TYPE.ALL);
                        done.WaitOne();
                    }
                    indexString = "Frame";
                    break;
            }

            if (requestData.ergOrRegionIds.Count == 0)
            {
                return s_emptySelectionMessage;
            }

            // Request the data
            requestData.mvs = null;
            using (System.Threading.AutoResetEvent done = new System.Threading.AutoResetEvent(false))
            {
                // Erg modes ask for erg metrics and all other modes ask for region metrics; either
                // way this thread waits for the callback, and a null result throws.
                if (areErgIdsRequested)
                {
                    Main.Cutie.GetErgMetrics(requestData.ergOrRegionIds, metrics,
                        (values) =>
                        {
                            requestData.mvs = values;
                            done.Set();
                        },
                        version, false);
                }
                else
                {
                    Main.Cutie.GetRegionMetrics(requestData.ergOrRegionIds, metrics,
                        (values) =>
                        {
                            requestData.mvs = values;
                            done.Set();
                        },
                        version, false);
                }

                done.WaitOne();
                if (requestData.mvs == null)
                {
                    throw new GT.ManagedException();
                }
            }

            // Throws if cancelled during the wait, so no output is built after a cancel.
            cancelToken.ThrowIfCancellationRequested();

            double[] hackForDetailsTab = null;
            if (m_exportType == DataSelection.ErgDetails)
            {
                // In ErgDetails mode each metric becomes one combined value, and the name map is
                // cleared so the header row shows only "Details".
                hackForDetailsTab = CombineMetricsLikeTheDetailsTabDoes(requestData.mvs, metricInfo);
                indexString = "Details";
                ergOrRegionIdsToName.Clear();
            }

            // Build return string for clipboard

            AddItem(indexString);
            // CSV layout: one header row of SymbolicNames, then one row per requested ID with that
            // ID's metric values across the columns.
            if (m_exportType == DataSelection.SelectedErgsCSV ||
                m_exportType == DataSelection.SelectedErgsString)
            {
                // Output in CSV transpose
                for (int i = 0; i < metricInfo.Count; ++i)
                {
                    AddItem(metricInfo[i].SymbolicName);
                }
                EndLine();

                for (int i = 0; i < requestData.ergOrRegionIds.Count; ++i)
                {
                    string ergIdx = "";
                    // A missing ID leaves ergIdx null, so the label becomes "0."; otherwise an erg
                    // named "3" is written as "0.3", followed by an empty second column.
                    ergOrRegionIdsToName.TryGetValue(requestData.ergOrRegionIds[i], out ergIdx);
                    AddItem("0." + ergIdx);
                    AddItem("");

                    for (int metric_i = 0; metric_i < metricInfo.Count; ++metric_i)
                    {
                        // Relies on ValueList being in the order of metricInfo and each Values
                        // list being in the order of the requested IDs. Values use
                        // InvariantCulture so decimal commas cannot split CSV fields.
                        AddItem(requestData.mvs.ValueList[metric_i].Values[i].value.ToString(
                            System.Globalization.CultureInfo.InvariantCulture));
                    }

                    EndLine();
                }
            }
            else
            {
                // Output in regular way as seen in the details tab

                // Put the column titles in
                foreach (ID id in requestData.ergOrRegionIds)
                {
                    string ergOrRegionName = "";
                    if (ergOrRegionIdsToName.TryGetValue(id, out ergOrRegionName))
                    {
                        AddItem(ergOrRegionName);
                    }
                }
                EndLine();

                for (int metric_i = 0; metric_i < metricInfo.Count; ++metric_i)
                {
                    AddItem(metricInfo[metric_i].Name);

                    if (hackForDetailsTab != null)
                    {
                        // Only the single combined value is written here, and the number is
                        // formatted with the current culture.
                        AddItem(hackForDetailsTab[metric_i].ToString());
                    }
                    else
                    {
                        foreach (MetricValue value in requestData.mvs.ValueList[metric_i].Values)
                        {
                            AddItem(value.value.ToString());
                        }
                    }

                    EndLine();
                }
            }

            if (m_exportType == DataSelection.SelectedErgsCSV)
            {
                return s_finishedMessageCSV;
            }
            return s_finishedMessage;
        }

        /// <summary>
        /// Returns each region holding at least one erg of the sorted list ergs. When the region's
        /// ErgStart is not in the list, the complement of BinarySearch is the first later active
        /// erg, and the region is kept if that erg is not past ErgEnd. For example, with active
        /// ergs 5 and 9, a region spanning 6 to 8 is skipped, while one spanning 6 to 10 is kept.
        /// </summary>
        static List<ID> GetRegionsContainingErgSet(List<ID> ergs, List<Region> renderTargets)
        {
            List<ID> ret = new List<ID>();

            foreach (Region region in renderTargets)
            {
                ID ergStart = region.ErgStart;

                int indexInErgs = ergs.BinarySearch(ergStart);
                if (indexInErgs < 0)
                {
                    int inverse = ~indexInErgs;
                    if (inverse == ergs.Count || (uint)ergs[inverse] > (uint)region.ErgEnd)
                    {
                        continue; // active ergs are not in this render target. skip to next
                    }
                }

                ret.Add(region.Id);
            }

            return ret;
        }

        /// <summary>
        /// Blocks until Main.Cutie hands back every region, throws if none come back, and drops the
        /// first entry.
        /// </summary>
        static List<Region> GetAllRegions(DataSelection request)
        {
            List<Region> allRegions = null;
            using (System.Threading.ManualResetEvent done =
                new System.Threading.ManualResetEvent(false))
            {
                Main.Cutie.GetRegions((List<Region> regions) =>
                {
                    allRegions = regions;
                    done.Set();
                },
                REGION_TYPE.ALL);
                done.WaitOne();
                if (allRegions == null)
                {
                    throw new GT.ManagedException();
                }
            }

            // Sift out the frame
            if (allRegions.Count > 0)
                allRegions.RemoveAt(0);

            return allRegions;
        }

        /// <summary>
        /// Folds each metric's per-item values into one number. Rate and percent metrics are
        /// averaged, weighted by each item's share of the total timing metric; all other metrics
        /// are summed. For example, durations 1 and 3 give weights 0.25 and 0.75, so percents 40
        /// and 80 combine to 70, while counts 2 and 5 combine to 7.
        /// </summary>
        private double[] CombineMetricsLikeTheDetailsTabDoes(MetricValueSet separate,
            List<MetricInfo> metricInfo)
        {
            // The number of items is taken from the first metric's value list.
            int count = separate.ValueList[0].Values.Count;
            int metricCount = metricInfo.Count;

            ID timeID = Main.Cutie.TimingMetricID;
            int indexTime = separate.Metrics.FindIndex(id => id == timeID);


            // Calculate weight (how important each erg or bloc is)
            // The way we do this is by building a percentage composed of
            // each selected bloc's duration

            double totalDuration = 0;
            double[] weights = new double[count];

            // Without the timing metric the total stays 0, so no weights are computed.
            if (indexTime >= 0)
            {
                foreach (var value in separate.ValueList[indexTime].Values)
                {
                    totalDuration += value.value;
                }
            }

            // When the total is zero the weights stay zero, so rate and percent metrics combine to
            // 0.
            if (totalDuration != 0)
            {
                double reciprocal = 1 / totalDuration;
                for (int i = 0; i < count; ++i)
                {
                    weights[i] = separate.ValueList[indexTime].Values[i].value * reciprocal;
                }
            }


            // Combine
            double[] combined = new double[metricCount];
            for (int metric_i = 0; metric_i < metricCount; ++metric_i)
            {
                switch (metricInfo[metric_i].Type)
                {
                    case GT_METRIC_TYPE.METRIC_TYPE_RATE:
                    case GT_METRIC_TYPE.METRIC_TYPE_PERCENT:
                        for (int i = 0; i < count; ++i)
                        {
                            combined[metric_i] += separate.ValueList[metric_i].Values[i].value * weights[i];
                        }
                        break;
                    default:
                        for (int i = 0; i < count; ++i)
                        {
                            combined[metric_i] += separate.ValueList[metric_i].Values[i].value;
                        }
                        break;
                }
            }

            return combined;
        }

        #endregion
    }
}
