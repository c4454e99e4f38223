using System;

using System.Collections.Generic;



using System.Windows.Forms;

using System.Threading;



using Framealyzer;



namespace Framealyzer.MainWindow.Controls

{
    /// <summary>

    /// This class watches for updates to a bunch of task completion trackers

    /// (by periodically taking a snapshot of the state) and updates the UI progress

    /// bar to give the user the impression that it's basically one big meta task.

    /// 

    /// All state updates are strictly one-way, by design.  They are NOT monitored

    /// and it is the responsibility of the tasks being updated to continue periodically

    /// checking in.

    /// 

    /// This class is to be created and destroyed regularly and divorced entirely

    /// from the database/renderer as we know it.

    /// 

    /// I have carefully NOT included locking because it is designed to work

    /// passively, without bothering the other threads' dance.

    /// </summary>

    public class ProgressTracker

    {

        private delegate void UpdateBarStateDelegate(int ticks, bool barVisible);



        private const int s_loopDelayInMS = 200;

        private const int s_timeToKeepCompletedBarVisible = 1200;        

        /// <summary>
        /// Fraction of completion: a drop of more than 0.1 between polls (e.g. 0.8 to 0.6) counts
        /// as a new batch and restarts the bar from 0.
        /// </summary>
        private const float s_resetCushion = 0.1f; // NEW task has started, if old one didn't quit



        private ToolStripProgressBar m_bar;



        /// <summary>
        /// One bit per client index, so at most 32 clients; CreateClient enforces that limit.
        /// </summary>
        private uint m_busyMask;



        /// <summary>
        /// m_dying and m_dead are shared with the tracking thread without a lock; StopTracking
        /// spins until the thread sets m_dead.
        /// </summary>
        private bool m_dying;

        private bool m_dead;



        private List<ComponentProgressTracker> m_clients = new List<ComponentProgressTracker>();



        public ProgressTracker(ToolStripProgressBar bar)  // The progress bar to be updated

        {

            m_bar = bar;

            m_bar.ProgressBar.Minimum = 0;

            m_bar.ProgressBar.Maximum = 100;

            m_bar.ProgressBar.Value = 0;

        }



        public void StartTracking()  // Asynchronously watches the progress of the bar

        {

            Thread t = new Thread(new ThreadStart(StateTrackingThread));

            t.Name = "Progress Bar Update Tracker";

            t.IsBackground = true;   // don't keep the app alive just for this. Gracefully stop when not needed.

            t.Start();

        }



        public void StopTracking()  // Gracefully terminates tracking

        {

            m_dying = true;

            // Only returns after the thread has exited its loop, which can take up to one 200 ms
            // sleep.
            while (!m_dead)  // I couldn't figure out how to properly join/sleep it :(

            {

                Thread.Sleep(0);

            }

        }



        public ComponentProgressTracker CreateClient()

        {

            lock (m_clients)

            {

                int index = m_clients.Count;



                // Index 32 would shift past the 32-bit mask, so the 33rd client is refused.
                if (index >= 32)  // force it in one uint

                {

                    throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.WIDGET_UI_MANAGER, GT.MANAGED_RETURN.LIST_TOO_BIG, "Too many progress tracking clients!");

                }



                ComponentProgressTracker tracker = new ComponentProgressTracker(this, index);



                m_clients.Add(tracker);

                return tracker;

            }

        }      



        public void ClientIsBusy(int index)

        {

            lock (m_clients)

            {

                // Setting an already set bit is harmless; the check only avoids a redundant write.
                uint mask = (uint)(1 << index);

                if ((m_busyMask & mask) == 0)  // this one was NOT busy already

                {

                    m_busyMask |= mask;

                }

            }

        }



        public void ClientWorkComplete(int index)

        {

            lock (m_clients)

            {

                uint mask = (uint)(1 << index);

                if ((m_busyMask & mask) != 0)  // this one WAS busy already

                {

                    // XOR with all ones inverts the mask, so the AND clears just this client's
                    // bit.
                    m_busyMask &= (mask ^ 0xFFFFFFFF);  // disable the bit

                }

            }

        }



        private void StateTrackingThread()

        {

            float completionStatePreviousFrame = 0.0f;

            int statePreviousFrame = 0;

            int timeRemaining = s_timeToKeepCompletedBarVisible;

            bool wasBusy = false;

            int i = 0;



            while (true)

            {

                Thread.Sleep(s_loopDelayInMS);



                // Okay first, we get the total state of the task:

                float completionState = 0.0f;

                lock (m_clients)

                {

                    if (m_clients.Count != 0)  // Only valid when we've got something to do!!

                    {

                        // Now find out how many clients are currently busy, using a clever

                        // bit count trick: repeatedly shift right, adding up the LSB each time.

                        // We do this utilizing a copy of the mask, while we still hold the lock,

                        // so no updates can sneak in between the bit shifting.

                        uint count = 0;

                        for (uint mask = m_busyMask; mask != 0; mask >>= 1)

                        {

                            count += mask & 1;

                        }



                        // Completion is the idle fraction: e.g. 4 clients with 1 busy gives 1 -
                        // 1/4 = 0.75, shown as 75.
                        completionState = 1.0f - (((float)count) / m_clients.Count);



                        // Once any client has been busy the bar keeps being refreshed; wasBusy is
                        // never reset.
                        if (count != 0)

                        {

                            wasBusy = true;

                        }

                    }

                }



                int thisFrame = 0;

                bool reset = false;



                // We detect there are more tasks to be done NOW by whether the previous round had completed,

                // or if we found lots of new tasks to be done that weren't in the current one.



                if (statePreviousFrame == 100 && completionState < completionStatePreviousFrame)

                {

                    reset = true;

                }

                else if (completionState + s_resetCushion < completionStatePreviousFrame)

                {

                    reset = true;

                }



                if (reset)

                {

                    thisFrame = 0;

                    statePreviousFrame = 0;



                    completionStatePreviousFrame = 0.0f;

                    timeRemaining = s_timeToKeepCompletedBarVisible;

                }

                else

                {

                    // Once the previous frame was complete we just call it 100%

                    if (completionStatePreviousFrame >= 1.0f)

                    {

                        thisFrame = 100;



                        // We're all done here, (and the bar is already set correctly to 100% / complete)

                        // but let's keep it visible for a couple seconds to be polite

                        if (timeRemaining > 0)

                        {

                            timeRemaining -= s_loopDelayInMS;

                        }

                    }

                    else

                    {

                        thisFrame = (int)(completionState * 100.0f);



                        // Within one batch the bar only moves forward; small dips below the
                        // cushion are held at the last value.
                        if (thisFrame < statePreviousFrame)

                        {

                            thisFrame = statePreviousFrame; // never decrement

                        }

                    }



                    completionStatePreviousFrame = completionState;

                    statePreviousFrame = thisFrame;

                }



                // Checked after computing, so the last computed frame is dropped and the bar is
                // left as it was.
                if (m_dying)

                {

                    break;

                }



                if (wasBusy)  // Don't bother updating when the bar just sits there, since subclassed rendering is a bit slow.

                {

                    // Still busy or just completed, nothing new so update the progress bar

                    bool visible = timeRemaining > 0;



                    // Posted to the bar's UI thread; the tracking thread never touches the control
                    // directly.
                    m_bar.ProgressBar.BeginInvoke(new UpdateBarStateDelegate(UpdateBarState), new object[] { thisFrame, visible });

                }



                i++;

            }



            m_dead = true;

        }



        private void UpdateBarState(int ticks, bool barVisible)

        {

            m_bar.ProgressBar.Value = ticks;

            m_bar.ProgressBar.Visible = barVisible;

        }

    }



    /// <summary>
    /// Per-task handle: toggling Busy sets or clears this task's bit in the owning ProgressTracker.
    /// </summary>
    public class ComponentProgressTracker

    {

        private ProgressTracker m_manager;

        private int m_index;

        private bool m_busy;



        public ComponentProgressTracker(ProgressTracker manager, int index)

        {

            m_manager = manager;

            m_index = index;

            m_busy = false;

        }



        public bool Busy

        {

            get { return m_busy; }

            set

            {

                // Only transitions reach the manager, so repeated writes of the same value make no
                // call.
                if (value)  // Busy now

                {

                    if (!m_busy)  // Was NOT Busy

                    {

                        m_manager.ClientIsBusy(m_index);
                    }

                }

                else  // Not busy now

                {

                    if (m_busy)  // Was Busy

                    {

                        m_manager.ClientWorkComplete(m_index);

                    }

                }



                m_busy = value;

            }

        }

    }

}
