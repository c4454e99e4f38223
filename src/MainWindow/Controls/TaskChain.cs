/*
 * Keeps an ordered record of tasks that the caller chains together, and lets a final continuation
 * on the last one report any failure from any of them. Add only records a task and makes it the
 * tail; linking it to the previous task is up to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Framealyzer.MainWindow.Controls
{
    public class TaskChain
    {
        private Task m_currentTail;
        private List<Task> m_allTasks = new List<Task>();

        public TaskChain(Task head)
        {
            Add(head);
        }

        public void Add(Task t)
        {
            m_currentTail = t;
            m_allTasks.Add(t);
        }

        public Task Tail
        {
            get
            {
                return m_currentTail;
            }
        }

        /// <summary>
        /// The continuation waits on every recorded task, so the AggregateException from a faulted
        /// or cancelled task is wrapped and passed to Main.HandleError.
        /// </summary>
        public void AddFinalizer()
        {
            Tail.ContinueWith(t =>
            {
                try
                {
                    Task.WaitAll(m_allTasks.ToArray());
                }
                catch (Exception e)
                {
                    GT.ManagedException error = new GT.ManagedException(e);
                    Main.HandleError(ref error);
                }
            });
        }
    }
}
