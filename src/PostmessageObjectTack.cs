using System;
using System.Threading;

using SoftwarePatterns;

namespace Quantification
{
    /// <summary>
    /// Use static method GetHandler to access event
    /// </summary>
    public class PostMessage_ObjectTrackChange : IPostMessage, IPostMessageFireControl
    {
        static ObjectTrackChange s_Timer = null;
        static readonly object s_Lock = new object();

        /// <summary>
        /// The first request starts the single background timer thread, which keeps firing while
        /// someone subscribes. The lock makes the started thread's own request wait until s_Timer
        /// is assigned, so it starts no second timer.
        /// </summary>
        public static PostMessageEvent GetHandler()
        {
            lock (s_Lock)
            {
                if (s_Timer == null)
                {
                    s_Timer = new ObjectTrackChange();
                }
            }
            return MessageDecoupler.GetHandler(typeof(PostMessage_ObjectTrackChange));
        }

        /// <summary>
        /// Blocks until the timer thread has left its loop.
        /// </summary>
        public static void SwitchTimerOff()
        {
            if (s_Timer != null)
            {
                s_Timer.Dispose();
            }
            s_Timer = null;
        }

        public void Fire()
        {
            MessageDecoupler.PostMessage(this);
        }

        /// <summary>
        /// Wakes the timer thread so that it does not wait out its 10 s timeout.
        /// </summary>
        public void OnEventFired()
        {
            if (s_Timer != null)
            {
                s_Timer.OnMessageFired();
            }
        }
    }

    /// <summary>
    /// Background loop: every 50 ms it posts a message while there are subscribers, and does not
    /// post again until the previous one is handled or 10 s pass.
    /// </summary>
    public class ObjectTrackChange : IDisposable
    {
        private PostMessage_ObjectTrackChange Message = new PostMessage_ObjectTrackChange();
        private ManualResetEvent m_Event = new ManualResetEvent(false);

        private bool m_bShutdown;
        private Thread m_Thread;

        public ObjectTrackChange()
        {
            m_Thread = new Thread(ThreadProc);
            m_Thread.Start();
        }

        ~ObjectTrackChange()
        {
            try
            {
                Dispose(false);
            }
            catch
            {
            }
        }

        public void OnMessageFired()
        {
            m_Event.Set();
        }

        void ThreadProc()
        {
            PostMessageEvent With = PostMessage_ObjectTrackChange.GetHandler();

            while (!m_bShutdown)
            {
                // The event is reset before posting, so only a completion signalled after this
                // point ends the wait.
                m_Event.Reset();
                Thread.Sleep(50);

                if (With.HasEventSubscribers())
                {
                    Message.Fire();
                    // The shutdown check skips the wait when disposal has already begun.
                    if (!m_bShutdown && !m_Event.WaitOne(10000, false))
                    {
                        DebugSystem.Trace("OTC Calculation Fire Timeout!");
                    }
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag is set before the event, so the woken thread sees the shutdown and ends
                // the loop. Join then waits for it to finish, after which the event is closed.
                m_bShutdown = true;

                m_Event.Set();
                m_Thread.Join();
                m_Event.Close();
            }
        }
    }
}
