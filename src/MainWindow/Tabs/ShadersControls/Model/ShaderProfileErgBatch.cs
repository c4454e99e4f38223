/*
 * Profiles one shader stage across a list of ergs on a BackgroundWorker and sums the per-line
 * timings of every resulting profile. Run starts the worker, and Work submits one GetShaderProfile
 * request per erg, one at a time. After each request, Work blocks on two AutoResetEvents: the
 * playback progress callback sets one to drive ReportProgress, and the profile callback or Cancel
 * sets the other to move on to the next erg. Once all ergs are done, Work merges the IL and
 * generated-assembly line timings. WorkCompleted then raises BatchComplete with those sums and the
 * shader text from the first profile to arrive, or with all nulls if the batch was cancelled. The
 * in-flight request is shared between threads under a lock on the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DBCommon;
using Database;
using Database.Elements;
using Database.Playback;
using Database.Liaisons;
namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model
{
    public class ShaderProfileErgBatch : IShaderProfileErgBatch
    {
        private const uint FirstShaderInstructionOffset = 0u;
        private const uint NumShaderInstructionsToSample = 4u;

        /// <summary>
        /// Copied once in the constructor; its order sets the order of the requests in Work.
        /// </summary>
        private readonly List<ID> m_ergIDs;
        private string[] m_GenAsmShaderText;
        private string[] m_RawProfiledILShaderText;
        private string[] m_filteredProfiledILShaderText;
        private Dictionary<int, double> m_sumILTimingsDictionary;
        private Dictionary<int, double> m_sumGenAsmTimingsDictionary;
        private System.ComponentModel.BackgroundWorker m_backgroundWorker;
        // async execution
        private readonly AutoResetEvent m_phaseCompleteEvent = new AutoResetEvent(false);
        /// <summary>
        /// Work waits on this event (WaitAny index 1, set on each playback progress tick) together
        /// with m_phaseCompleteEvent (index 0, set when a profile arrives or on Cancel); because
        /// both are auto-reset, each Set wakes one wait.
        /// </summary>
        private readonly AutoResetEvent m_gotProgressUpdateEvent = new AutoResetEvent(false);
        /// <summary>
        /// The request in flight, kept so Cancel can abort it; null between requests, and read or
        /// written only under the lock on m_backgroundWorker.
        /// </summary>
        private ProfileResult m_lastSubmittedResult;
        /// <summary>
        /// One slot per requested erg, filled by GotShaderProfile at the index handed out through
        /// m_resultCount.
        /// </summary>
        private ProfileProcessor[] m_results;
        private int m_resultCount;
        /// <summary>
        /// Fraction 0..1 of the current erg's playback, written by the playback callback and read
        /// by Work.
        /// </summary>
        private float m_playbackProgress;
        private readonly ShaderStage m_shaderStage;

        public ShaderProfileErgBatch(IEnumerable<ID> ergIDs, ShaderStage stage)
        {
            m_ergIDs = ergIDs.ToList();
            m_shaderStage = stage;
            m_results = new ProfileProcessor[m_ergIDs.Count];
        }

        /// <summary>
        /// Runs on the worker thread. The next erg is submitted only after the phase event for the
        /// previous one fires.
        /// </summary>
        private void Work(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var worker = (System.ComponentModel.BackgroundWorker)sender;

            // List all ergs.
            var ergs = FrameDB.MrsCutie.GetErgs().Select(erg => erg.Id).ToList();

            // All shader profiles need the erg list and database version.
            for (int i = 0; i < m_ergIDs.Count; ++i)
            {
                ID id = m_ergIDs[i];
                m_playbackProgress = 0;
                // With 4 ergs each job spans 25 percent; at i = 1 and playback 0.5 the report is
                // (1 + 0.5) * 25 = 37.
                var percentPerJob = 100f / m_ergIDs.Count;
                // The request is stored under the lock so a concurrent Cancel can see it and
                // cancel it.
                lock (m_backgroundWorker)
                {
                    m_lastSubmittedResult = FrameDB.MrsCutie.GetShaderProfile(id, ergs, VERSION.V4_0, m_shaderStage, GotShaderProfile, ProgressUpdatedFromPlayback);
                }
                // Wait only for individual progress or phase completion.
                while (System.Threading.WaitHandle.WaitAny(new WaitHandle[] { m_phaseCompleteEvent, m_gotProgressUpdateEvent }) != 0)
                {
                    // Share up task progress
                    var thisProfileProgress = (i + m_playbackProgress) * percentPerJob;
                    // WaitAny returns 1 for a progress tick, which reports and waits again; index
                    // 0 (profile done or Cancel) ends the loop.
                    worker.ReportProgress((int)thisProfileProgress);
                }
                lock (m_backgroundWorker)
                {
                    // The request has finished, so Cancel must no longer target it.
                    m_lastSubmittedResult = null;
                }

                // Cancel sets the phase event to break the wait, and this check then stops before
                // the merge, while m_results may still be partly empty.
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // The sums are built in locals and assigned only at the end, so the fields stay null
            // when the work is cancelled.
            var tempILTimingsDictionary = new Dictionary<int, double>();
            var tempGenAsmTimingsDictionary = new Dictionary<int, double>();

            for (int i = 0; i < m_results.Length; ++i)
            {
                var profile = m_results[i];

                // accumulate IL Time
                var shaderTrace = profile.GetILLineTraces();
                foreach (var line in shaderTrace)
                {
                    var lineNumber = line.Key;
                    double count;

                    tempILTimingsDictionary.TryGetValue(lineNumber, out count);

                    tempILTimingsDictionary[lineNumber] = count + line.Value;
                }

                // accumulate GenAsm Time

                var shaderGenAsmTrace = profile.GetGenAsmLineTraces();
                foreach (var line in shaderGenAsmTrace)
                {
                    var lineNumber = line.Key;
                    double count;

                    // The generated-assembly lines are summed the same way.
                    tempGenAsmTimingsDictionary.TryGetValue(lineNumber, out count);

                    tempGenAsmTimingsDictionary[lineNumber] = count + line.Value;
                }
            }

            m_sumILTimingsDictionary = tempILTimingsDictionary;
            m_sumGenAsmTimingsDictionary = tempGenAsmTimingsDictionary;

        }

        /// <summary>
        /// Returns early once cancellation is pending and leaves the phase event to Cancel, which
        /// sets it itself.
        /// </summary>
        private void GotShaderProfile(ShaderProfile profile)
        {
            if (m_backgroundWorker == null
                || m_backgroundWorker.CancellationPending)
            {
                return;
            }

            lock (m_backgroundWorker)
            {
                m_lastSubmittedResult = null;
            }

            var new_profile = new ProfileProcessor(profile);
            new_profile.ComputeLineTimingInfo();
            // Interlocked hands out 0, 1, 2 and so on in arrival order, so m_results is indexed by
            // arrival, not by position in m_ergIDs.
            var index = Interlocked.Increment(ref m_resultCount) - 1;
          
            // Shader text comes only from the profile that arrives first; later profiles only add
            // timings.
            if(index == 0)
            {
                // Dropping \r and then splitting on \n turns a\r\nb into the two lines a and b.
                m_filteredProfiledILShaderText = new_profile.FilteredILShaderText.Replace("\r", string.Empty).Split('\n');
            
               m_GenAsmShaderText = null;
               // Stays null when the profile holds no generated-assembly block; only the first
               // block is kept.
               if (profile.GenASMCodeBlocks.Count > 0)
               {
                    var extracted_bytecode_block = profile.GenASMCodeBlocks.First();
                    m_GenAsmShaderText = extracted_bytecode_block.Value.Code.Replace("\r", string.Empty).Split('\n');
               }

               m_RawProfiledILShaderText = null;
               if(profile.ILCodeBlocks.Count > 0)
               {
                   var extracted_bytecode_block = profile.ILCodeBlocks.First();
                   m_RawProfiledILShaderText = extracted_bytecode_block.Value.Code.Replace("\r", string.Empty).Split('\n');
               }

             
            }
           
            m_results[index] = new_profile;
            // Releases Work to move on to the next erg.
            m_phaseCompleteEvent.Set();
        }

        private void ProgressUpdatedFromPlayback(uint ticks, uint total)
        {
            // Turns ticks into a 0..1 fraction, so 30 of 120 ticks gives 0.25; a total of 0 gives
            // infinity or NaN because the division is done in float.
            m_playbackProgress = (float)ticks / total;
            m_gotProgressUpdateEvent.Set();
        }

        #region Event Handler Helpers

        private EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProgressChangedEvent;
        private EventHandler<ShaderProfileBatchCompleteArguments> BatchCompleteEvent;

        /// <summary>
        /// BackgroundWorker raises ProgressChanged through the synchronization context captured by
        /// RunWorkerAsync; this re-raises it with the batch as sender.
        /// </summary>
        private void ProgressChangedInThread(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if(this.ProgressChangedEvent != null)
            {
                this.ProgressChangedEvent(this, e);
            }
        }

        /// <summary>
        /// e.Cancelled is true when Work set e.Cancel, and then every value passed on is null.
        /// </summary>
        private void WorkCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                this.InvokeBatchComplete(new ShaderProfileBatchCompleteArguments(m_sumILTimingsDictionary, m_filteredProfiledILShaderText, m_sumGenAsmTimingsDictionary, m_GenAsmShaderText, m_RawProfiledILShaderText));
            }
            else
            {
                this.InvokeBatchComplete(new ShaderProfileBatchCompleteArguments(null, null, null, null, null));
            }
        }

        /// <summary>
        /// These accessors forward to the private delegate, so only this class can raise the event.
        /// </summary>
        public event EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProgressUpdate
        {
            add { this.ProgressChangedEvent += value; }
            remove { this.ProgressChangedEvent -= value; }
        }

        public event EventHandler<ShaderProfileBatchCompleteArguments> BatchComplete
        {
            add { this.BatchCompleteEvent += value; }
            remove { this.BatchCompleteEvent -= value; }
        }

        /// <summary>
        /// Single-use: the worker field serves as the started flag and as the lock object for
        /// m_lastSubmittedResult.
        /// </summary>
        public void Run()
        {
            if (this.m_backgroundWorker != null)
            {
                throw new InvalidOperationException("Cannot call run twice.");
            }

            this.m_backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.m_backgroundWorker.WorkerSupportsCancellation = true;
            this.m_backgroundWorker.WorkerReportsProgress = true;
            this.m_backgroundWorker.DoWork += this.Work;
            this.m_backgroundWorker.ProgressChanged += this.ProgressChangedInThread;
            this.m_backgroundWorker.RunWorkerCompleted += this.WorkCompleted;

            this.m_backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Must follow Run, because the worker created there is both cancelled and locked on here.
        /// </summary>
        public void Cancel()
        {
            this.m_backgroundWorker.CancelAsync();
            lock (m_backgroundWorker)
            {
                if (m_lastSubmittedResult != null)
                {
                    m_lastSubmittedResult.Cancel();
                }
            }
            // Wakes Work's wait even when no profile will arrive, since GotShaderProfile ignores
            // results once cancellation is pending.
            m_phaseCompleteEvent.Set();
        }

        private void InvokeBatchComplete(ShaderProfileBatchCompleteArguments e)
        {
            // Copying the delegate first means the null check and the call see the same value,
            // even if a handler unsubscribes in between.
            var evt = BatchCompleteEvent;

            if (evt != null)
            {
                evt(this, e);
            }
        }

        #endregion
    }
}
