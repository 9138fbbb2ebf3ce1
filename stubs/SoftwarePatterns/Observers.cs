// Working replacement of the host's SoftwarePatterns library (observers and update dispatch):
// observers and validators remember the Status of each registered entry; SubjectManager.Update
// delivers pending changes in rounds (validators by descending Priority, then observers) until
// nothing is pending.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SoftwarePatterns
{
    public delegate void ObserverUpdateHandler(object sender, EventArgs e);

    public interface IObserver : IDisposable
    {
        event ObserverUpdateHandler UpdateEvent;
        void Register(ISubjectEntryReadOnly entry);
        void UnRegister(ISubjectEntryReadOnly entry);
        bool HasEntryChanged(ISubjectEntryReadOnly entry);
        void Update();
    }

    public interface IValidator : IObserver
    {
        int Priority { get; set; }
    }

    internal class Observer : IValidator
    {
        // Registered entries with the Status seen at the last notification (or at Register).
        private readonly Dictionary<ISubjectEntryReadOnly, ulong> m_LastSeen = new Dictionary<ISubjectEntryReadOnly, ulong>();
        // Entries that had changed when the running notification started.
        private HashSet<ISubjectEntryReadOnly> m_Changed = new HashSet<ISubjectEntryReadOnly>();
        private bool m_InHandler;

        public Observer(bool isValidator)
        {
            IsValidator = isValidator;
        }

        public event ObserverUpdateHandler UpdateEvent;

        public bool IsValidator { get; private set; }
        public bool IsDisposed { get; private set; }
        public int Priority { get; set; }

        public void Register(ISubjectEntryReadOnly entry)
        {
            if (entry != null && !IsDisposed && !m_LastSeen.ContainsKey(entry))
            {
                m_LastSeen.Add(entry, entry.Status);
            }
        }

        public void UnRegister(ISubjectEntryReadOnly entry)
        {
            if (entry != null)
            {
                m_LastSeen.Remove(entry);
            }
        }

        /// <summary>
        /// Inside a notification: whether the entry had changed when it started (asking does not
        /// consume the change). Outside: whether it changed since the last notification.
        /// </summary>
        public bool HasEntryChanged(ISubjectEntryReadOnly entry)
        {
            if (entry == null)
            {
                return false;
            }
            if (m_InHandler)
            {
                return m_Changed.Contains(entry);
            }
            ulong lastSeen;
            return m_LastSeen.TryGetValue(entry, out lastSeen) && lastSeen != entry.Status;
        }

        public void Update()
        {
            SubjectManager.Update(this);
        }

        public void Dispose()
        {
            IsDisposed = true;
            m_LastSeen.Clear();
            UpdateEvent = null;
            SubjectManager.Remove(this);
        }

        internal bool HasPendingChanges()
        {
            return m_LastSeen.Any(pair => pair.Key.Status != pair.Value);
        }

        /// <summary>
        /// Takes the current Status of every registered entry as seen.
        /// </summary>
        internal void Acknowledge()
        {
            foreach (ISubjectEntryReadOnly entry in m_LastSeen.Keys.ToList())
            {
                m_LastSeen[entry] = entry.Status;
            }
        }

        /// <summary>
        /// Computes the changed set, acknowledges it and raises UpdateEvent.
        /// </summary>
        internal void Fire()
        {
            HashSet<ISubjectEntryReadOnly> changed = new HashSet<ISubjectEntryReadOnly>(
                m_LastSeen.Where(pair => pair.Key.Status != pair.Value).Select(pair => pair.Key));
            Acknowledge();

            m_Changed = changed;
            m_InHandler = true;
            try
            {
                ObserverUpdateHandler handler = UpdateEvent;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            finally
            {
                m_InHandler = false;
            }
        }
    }

    public static class SubjectManager
    {
        private const int MaxRounds = 100;

        // Creation order; validators are sorted by Priority (stable) at each round.
        private static readonly List<Observer> s_Observers = new List<Observer>();
        private static bool s_Running;

        public static ISubject CreateSubject(string name)
        {
            return new Subject();
        }

        public static IObserver CreateObserver(string name)
        {
            Observer observer = new Observer(false);
            s_Observers.Add(observer);
            return observer;
        }

        public static IValidator CreateValidator(string name)
        {
            Observer validator = new Observer(true);
            s_Observers.Add(validator);
            return validator;
        }

        /// <summary>
        /// Delivers all pending changes. Called while an update runs (from a handler), it only
        /// leaves the running pass to do another round.
        /// </summary>
        public static void Update()
        {
            if (s_Running)
            {
                return;
            }
            s_Running = true;
            try
            {
                for (int round = 0; round < MaxRounds; ++round)
                {
                    List<Observer> order = s_Observers.Where(o => o.IsValidator).OrderByDescending(o => o.Priority)
                        .Concat(s_Observers.Where(o => !o.IsValidator)).ToList();
                    bool fired = false;
                    foreach (Observer observer in order)
                    {
                        if (!observer.IsDisposed && observer.HasPendingChanges())
                        {
                            observer.Fire();
                            fired = true;
                        }
                    }
                    if (!fired)
                    {
                        return;
                    }
                }
                DebugSystem.Trace("SubjectManager.Update: changes still pending after " + MaxRounds + " rounds");
            }
            finally
            {
                s_Running = false;
            }
        }

        /// <summary>
        /// The caller first takes its own pending changes as seen, then the others are notified.
        /// </summary>
        public static void Update(IObserver caller)
        {
            Observer observer = caller as Observer;
            if (observer != null)
            {
                observer.Acknowledge();
            }
            Update();
        }

        internal static void Remove(Observer observer)
        {
            s_Observers.Remove(observer);
        }
    }

    /// <summary>
    /// Keeps a varying list of entries registered on one observer.
    /// </summary>
    public class SubjectEntryListHelper
    {
        private readonly IObserver m_Observer;
        private List<ISubjectEntryReadOnly> m_Entries = new List<ISubjectEntryReadOnly>();

        public SubjectEntryListHelper(IObserver observer)
        {
            m_Observer = observer;
        }

        /// <summary>
        /// Unregisters entries no longer listed, registers new ones; kept entries keep their
        /// change state.
        /// </summary>
        public void UpdateEntryList(ArrayList entries)
        {
            List<ISubjectEntryReadOnly> newEntries = entries.Cast<ISubjectEntryReadOnly>().ToList();
            foreach (ISubjectEntryReadOnly entry in m_Entries)
            {
                if (!newEntries.Contains(entry))
                {
                    m_Observer.UnRegister(entry);
                }
            }
            foreach (ISubjectEntryReadOnly entry in newEntries)
            {
                m_Observer.Register(entry);
            }
            m_Entries = newEntries;
        }

        public bool HasOneEntryChanged()
        {
            return m_Entries.Any(m_Observer.HasEntryChanged);
        }
    }
}
