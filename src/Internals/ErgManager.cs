/*
 * Keeps the set of active ergs, keyed by their value, and sends change notifications to registered
 * controls from a dedicated background thread. Mutators update the set under a lock on m_active,
 * bump a version counter and signal an auto-reset event. The thread waits for that event, then
 * waits until 100 ms pass with no further signal. It then snapshots the sorted set and pushes it
 * to every employee. Each ErgEmployee diffs the new sorted list against the one it last saw and
 * calls its control's ErgSelectionChanged, on the UI thread when invoking is needed. Exit stops
 * and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using DBCommon;

namespace Framealyzer.Internals
{
    public class ErgManager
    {
        /// <summary>
        /// Active ergs keyed by ID.value, so adding the same value twice keeps one entry (the later
        /// ID object); also the lock that guards the set and the version counter.
        /// </summary>
        private Dictionary<uint, ID> m_active = new Dictionary<uint, ID>();
        /// <summary>
        /// Auto-reset, so several changes signalled before the thread wakes collapse into one
        /// wake-up.
        /// </summary>
        private AutoResetEvent m_changedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once set it stays set; both Exiting and the notification thread read
        /// it.
        /// </summary>
        private ManualResetEvent m_threadShouldDie = new ManualResetEvent(false);
        /// <summary>
        /// Quiet period: the thread delivers only after this many milliseconds pass with no new
        /// change signal.
        /// </summary>
        private const int s_notificationDelayInMilliseconds = 100;
        private Thread m_notifyThread;
        /// <summary>
        /// Only the notification thread touches this list, folding in the hired and quit lists at
        /// each delivery, so registration from other threads never alters it during iteration.
        /// </summary>
        private List<ErgEmployee> m_employees = new List<ErgEmployee>();
        private List<ErgEmployee> m_employeesHired = new List<ErgEmployee>();
        /// <summary>
        /// Entries placed here are removed from m_employees on the next delivery pass.
        /// </summary>
        private List<ErgEmployee> m_employeesWhoQuit = new List<ErgEmployee>();
        /// <summary>
        /// Bumped on every successful add or remove; the thread copies it to
        /// m_lastVersionNotification after delivering, so the two are equal only once the latest
        /// snapshot has reached every employee. They start unequal, so a waiter blocks until at
        /// least one delivery pass has run.
        /// </summary>
        private volatile int m_selectionSetVersion = 1;
        private volatile int m_lastVersionNotification = 0;

        public ErgManager()
        {
            BlockSelection = false;
            // The thread starts at once and stays idle until a change or Exit is signalled.
            m_notifyThread = new Thread(ChangeNotificationsThread);
            m_notifyThread.Name = "Erg Manager Notifications";
            m_notifyThread.Start();
        }
        public bool BlockSelection { get; set;} // still do not notify employees about differences, but do not allow any changes to the selection either
        /// <summary>
        /// Returns true when changes may proceed; when blocked it shows a modal warning and returns
        /// false, so each mutator below does nothing while BlockSelection is set.
        /// </summary>
        public bool CheckIfBlockedAndNotify()
        {
            if (BlockSelection) // if blocked, put up a warning and disable changes
            {
                MessageBox.Show(LocalizationStrings.Shader_UnappliedEditsChangeSelection, LocalizationStrings.Shader_Warning);
            }
            return !BlockSelection;
        }

        public void Exit()
        {
            // Wakes the thread from either wait so it breaks its loop; Join then blocks until it
            // has ended, so no delivery pass starts after Exit returns.
            m_threadShouldDie.Set();
            m_notifyThread.Join();
        }

        public void RegisterControl(UserControl uc, IControl ic, NOTIFICATIONS notifications, GROUPSTOCALCULATE groups)
        {
            // New employees are staged here and first receive a list on the next delivery pass,
            // which the signal below triggers; since their last known list starts empty, that
            // first delivery reports every active erg as newly active.
            ErgEmployee newHire = new ErgEmployee(this, uc, ic, notifications, groups);

            lock (m_employeesHired)
                m_employeesHired.Add(newHire);

            ActiveListChanged();
        }
        public void SetActive(List<ID> ergs)
        {
            if (CheckIfBlockedAndNotify()) // don't allow blocked notifies
            {
                lock (m_active)
                {
                    // Clearing and refilling happen under one lock (Monitor locks are re-entrant,
                    // so AddActive can take it again), so other threads never see the empty
                    // intermediate set; AddActive re-checks the block flag, bumps the version and
                    // signals.
                    m_active.Clear();
                    AddActive(ergs);
                }
            }
        }

        public void AddActive(List<ID> ergs)
        {
            if (CheckIfBlockedAndNotify()) // don't allow blocked notifies
            {
                lock (m_active)
                {
                    foreach (ID erg in ergs)
                        m_active[erg.value] = erg;
                    // Incremented even when the list is empty or adds nothing new, which still
                    // triggers a delivery pass; employees whose diff finds no difference are then
                    // not called.
                    m_selectionSetVersion++;
                }
                ActiveListChanged();
            }
        }

        public void RemoveActive(List<ID> ergs)
        {
            if (CheckIfBlockedAndNotify()) // don't allow blocked notifies
            {
                lock (m_active)
                {
                    // Values not in the set are ignored by Dictionary.Remove.
                    foreach (ID erg in ergs)
                        m_active.Remove(erg.value);
                    m_selectionSetVersion++;
                }
                ActiveListChanged();
            }
        }
        public void WaitUntilNotificationsProcessed()
        {
            // Polls every millisecond until the thread has delivered the version it last
            // snapshotted; calls queued with BeginInvoke may still be pending on the UI thread.
            while (m_lastVersionNotification != m_selectionSetVersion)
                Thread.Sleep(1);
        }
        public List<ID> GetActive()
        {
            List<ID> retVal = new List<ID>(m_active.Count);
            lock (m_active)
            {
                foreach (KeyValuePair<uint, ID> data in m_active)
                {
                    retVal.Add(data.Value);
                }
                // Employees diff lists by walking ascending value, and rely on this sort to give
                // that order.
                retVal.Sort(); // and sort it just to be safe
            }
            return retVal;
        }

        public bool Exiting
        {
            // A zero-timeout wait just tests the manual-reset event, so this turns true at Exit
            // and stays true.
            get { return m_threadShouldDie.WaitOne(0); }
        }

        private void ActiveListChanged()
        {
            m_changedEvent.Set();
        }

        private void ChangeNotificationsThread()
        {
            WaitHandle[] blockers = new WaitHandle[] { m_changedEvent, m_threadShouldDie };
            int waitTime = System.Threading.Timeout.Infinite;

            while (true)
            {
                // WaitAny returns 0 for a change, 1 for exit, or WaitTimeout. A change switches
                // from an infinite wait to a 100 ms wait, and each further change restarts that
                // wait. A burst is therefore delivered once, 100 ms after its last change: changes
                // at 0, 60 and 120 ms give one delivery near 220 ms.
                int result = WaitHandle.WaitAny(blockers, waitTime, true); // wait infinitely until someone gives us a signal, or "Dead" is given

                if (result != WaitHandle.WaitTimeout)
                {
                    if (result == 0) // changed event waitable given
                        waitTime = s_notificationDelayInMilliseconds; // we have events to process, wait no more than 100ms...
                    else
                        break; // dead
                }
                else // our timeout has expired, don't wait anymore, and process
                {
                    int version;
                    List<ID> activeErgs;
                    lock (m_active)
                    {
                        // Version and list are read under one lock, so the recorded version
                        // matches exactly the set being delivered.
                        version = m_selectionSetVersion;
                        activeErgs = GetActive();
                    }
                    lock (m_employees)
                    {
                        lock (m_employeesHired)
                        {
                            // Hires and quits staged since the last pass take effect before this
                            // delivery.
                            foreach (ErgEmployee hired in m_employeesHired)
                                m_employees.Add(hired);
                            m_employeesHired.Clear();
                        }
                        lock (m_employeesWhoQuit)
                        {
                            foreach (ErgEmployee whoQuit in m_employeesWhoQuit)
                                m_employees.Remove(whoQuit);
                            m_employeesWhoQuit.Clear();
                        }
                        // Every employee gets the same list instance and keeps it as its last
                        // known list.
                        foreach (ErgEmployee employee in m_employees)
                            employee.NewActiveErgList(activeErgs);
                        // Set only after all employees have run NewActiveErgList, which releases
                        // WaitUntilNotificationsProcessed.
                        m_lastVersionNotification = version;
                    }
                    // Back to waiting indefinitely for the next change.
                    waitTime = System.Threading.Timeout.Infinite;
                }
            }
        }
    }

    /// <summary>
    /// One subscriber: its control, the callback interface, how to dispatch the call and which
    /// difference lists it wants.
    /// </summary>
    internal class ErgEmployee
    {
        private delegate void ErgSelectionChangedDelegate(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive);
        private delegate void AnnounceActiveErgList(List<ID> ergList);

        private ErgManager m_manager;
        private UserControl m_uc;
        private IControl m_ic;
        private NOTIFICATIONS m_notifications;
        private GROUPSTOCALCULATE m_groups;
        /// <summary>
        /// The list from the previous delivery, in ascending value order; empty before the first
        /// one.
        /// </summary>
        private List<ID> m_lastKnownActiveList;

        public ErgEmployee(ErgManager manager, UserControl uc, IControl ic, NOTIFICATIONS notifications, GROUPSTOCALCULATE groups)
        {
            m_manager = manager;
            m_uc = uc;
            m_ic = ic;
            m_notifications = notifications;
            m_groups = groups;
            m_lastKnownActiveList = new List<ID>();
        }


        public void NewActiveErgList(List<ID> currentlyActive)
        {
            // The groups setting picks which difference lists are built; a list not asked for is
            // passed to the callback as null.
            bool notifyActive = m_groups == GROUPSTOCALCULATE.NewlyActive || m_groups == GROUPSTOCALCULATE.NewlyActiveAndInactive;
            bool notifyInactive = m_groups == GROUPSTOCALCULATE.NewlyInactive || m_groups == GROUPSTOCALCULATE.NewlyActiveAndInactive;
            bool different = false;
            List<ID> newlyActive = null;
            List<ID> newlyInactive = null;

            if (notifyActive)
                newlyActive = new List<ID>();
            if (notifyInactive)
                newlyInactive = new List<ID>();

            lock (m_lastKnownActiveList)
            {
                int i = 0;
                int j = 0;
                // Two-pointer merge over lists sorted by value: a smaller value in currentlyActive
                // is newly active, a smaller last-known value is newly inactive, equal values
                // advance both. Example: current [2,5,7] vs last known [2,3,7] gives newly active
                // [5] and newly inactive [3].
                for (; ; )
                {
                    if (i >= currentlyActive.Count) // we ran out of current items
                    {
                        if (j < m_lastKnownActiveList.Count)
                            different = true;
                        if (notifyInactive) // add all the rest of our lastknowns to inactive
                        {
                            for (; j < m_lastKnownActiveList.Count; j++)
                                newlyInactive.Add(m_lastKnownActiveList[j]);
                        }
                        break;
                    }
                    else if (j >= m_lastKnownActiveList.Count)
                    {
                        if (i < currentlyActive.Count) // we ran out of lastknown items, or ergs to process
                            different = true;
                        if (notifyActive) // add all the rest of our currents to active
                        {
                            for (; i < currentlyActive.Count; i++)
                                newlyActive.Add(currentlyActive[i]);
                        }
                        break;
                    }
                    else // compare and advance
                    {
                        ID current = currentlyActive[i];
                        ID lastKnown = m_lastKnownActiveList[j];

                        if (current.value < lastKnown.value)
                        {
                            if (notifyActive)
                                newlyActive.Add(current);
                            different = true;
                            i++;
                        }
                        else if (current.value > lastKnown.value)
                        {
                            if (notifyInactive)
                                newlyInactive.Add(lastKnown);
                            different = true;
                            j++;
                        }
                        else
                        {
                            i++;
                            j++;
                        } // do nothing since these are the same
                    }
                }
                // The callback fires only when the sets differ and the manager is not exiting; a
                // new version with an unchanged set calls nothing.
                if (different && !m_manager.Exiting)
                {
                    // NeedsInvoke posts the call asynchronously to the control's UI thread;
                    // otherwise it runs directly on the notification thread.
                    if (m_notifications == NOTIFICATIONS.NeedsInvoke)
                        m_uc.BeginInvoke(new ErgSelectionChangedDelegate(m_ic.ErgSelectionChanged),
                            new object[] { currentlyActive, newlyActive, newlyInactive });
                    else
                        m_ic.ErgSelectionChanged(currentlyActive, newlyActive, newlyInactive);
                }
                // Stored even when no callback fired, so the next diff compares against this
                // delivery.
                m_lastKnownActiveList = currentlyActive;
            }
        }
    }
}
