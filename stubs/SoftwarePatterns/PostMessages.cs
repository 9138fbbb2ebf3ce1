// Working replacement of the host's SoftwarePatterns library (decoupled messages): a message posted
// from any thread is delivered on the module thread (the thread of the first subscription to any
// message type), through that thread's Windows Forms message loop (Application.Run or
// Application.DoEvents), by way of a hidden control created there.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SoftwarePatterns
{
    public interface IPostMessage
    {
        void OnEventFired();
    }

    public interface IPostMessageFireControl
    {
        void Fire();
    }

    public class PostMessageArgs : EventArgs
    {
        public PostMessageArgs(object information)
        {
            Information = information;
        }

        /// <summary>
        /// The posted message.
        /// </summary>
        public object Information { get; private set; }
    }

    public delegate void PostMessageChangeHandler(object source, PostMessageArgs Args);

    /// <summary>
    /// Event hub of one message type.
    /// </summary>
    public class PostMessageEvent
    {
        private volatile PostMessageChangeHandler m_Event;

        public event PostMessageChangeHandler Event
        {
            add
            {
                MessageDecoupler.CreateTargetOnThisThread();
                lock (this)
                {
                    m_Event += value;
                }
            }
            remove
            {
                lock (this)
                {
                    m_Event -= value;
                }
            }
        }

        public bool HasEventSubscribers()
        {
            return m_Event != null;
        }

        internal void Raise(IPostMessage message)
        {
            PostMessageChangeHandler handler = m_Event;
            if (handler != null)
            {
                handler(message, new PostMessageArgs(message));
            }
        }
    }

    public static class MessageDecoupler
    {
        private static readonly Dictionary<Type, PostMessageEvent> s_Handlers = new Dictionary<Type, PostMessageEvent>();
        private static Control s_Target;

        public static PostMessageEvent GetHandler(Type messageType)
        {
            lock (s_Handlers)
            {
                PostMessageEvent handler;
                if (!s_Handlers.TryGetValue(messageType, out handler))
                {
                    handler = new PostMessageEvent();
                    s_Handlers.Add(messageType, handler);
                }
                return handler;
            }
        }

        /// <summary>
        /// Queues the message for the module thread; there the subscribers of its type are called,
        /// then message.OnEventFired.
        /// </summary>
        public static void PostMessage(IPostMessage message)
        {
            PostMessageEvent handler = GetHandler(message.GetType());
            Control target = s_Target;
            if (target == null)
            {
                DebugSystem.Trace("MessageDecoupler: no subscriber thread, message " + message.GetType() + " dropped");
                message.OnEventFired();
                return;
            }
            target.BeginInvoke(new Action(() => Deliver(handler, message)));
        }

        /// <summary>
        /// The first subscription fixes the delivering thread (the module thread).
        /// </summary>
        internal static void CreateTargetOnThisThread()
        {
            if (s_Target == null)
            {
                Control target = new Control();
                target.CreateControl();
                IntPtr handle = target.Handle;  // BeginInvoke needs the window handle
                s_Target = target;
            }
        }

        private static void Deliver(PostMessageEvent handler, IPostMessage message)
        {
            try
            {
                handler.Raise(message);
            }
            catch (Exception e)
            {
                LMSTrace.Exception(e);
            }
            finally
            {
                message.OnEventFired();
            }
        }
    }
}
