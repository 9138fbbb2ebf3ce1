// Working replacement of the host's LAS.UI.ElementState.Core.Common.TaskStack: queued actions run one
// after the other, on a background worker thread when ExecuteTasked is true (the caller posts its
// results back itself), otherwise at once on the calling thread.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace LAS.UI.ElementState.Core.Common
{
    public class TaskStack
    {
        private readonly Queue<Action> m_Actions = new Queue<Action>();
        private Thread m_Worker;

        public TaskStack(DispatcherPriority priority)
        {
        }

        public bool ExecuteTasked { get; set; }

        /// <summary>
        /// Accepted but not used: AddAction wakes the worker at once.
        /// </summary>
        public TimeSpan TimerInterval { get; set; }

        public void AddAction(Action action)
        {
            if (!ExecuteTasked)
            {
                action();
                return;
            }
            lock (m_Actions)
            {
                m_Actions.Enqueue(action);
                if (m_Worker == null)
                {
                    m_Worker = new Thread(Work) { IsBackground = true, Name = "TaskStack" };
                    m_Worker.Start();
                }
                Monitor.Pulse(m_Actions);
            }
        }

        private void Work()
        {
            while (true)
            {
                Action action;
                lock (m_Actions)
                {
                    while (m_Actions.Count == 0)
                    {
                        Monitor.Wait(m_Actions);
                    }
                    action = m_Actions.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    SoftwarePatterns.LMSTrace.Exception(e);
                }
            }
        }
    }
}
