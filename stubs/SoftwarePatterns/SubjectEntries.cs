// Working replacement of the host's SoftwarePatterns library (subjects and entries): a subject owns
// named entries; each entry holds a value, a process-unique ID and a change counter (Status) that
// grows with every accepted change. Notification of observers is deferred to SubjectManager.Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace SoftwarePatterns
{
    public interface ISubjectEntryReadOnly
    {
        ulong ID { get; }
        ulong Status { get; }
        bool IsValid { get; }
        object Get();
    }

    public interface ISubjectEntry : ISubjectEntryReadOnly
    {
        void Set(object value);
    }

    public interface ITSubjectEntryReadOnly<out T> : ISubjectEntryReadOnly
    {
        T Value { get; }
        T Reference { get; }
        new T Get();
    }

    public interface ITSubjectEntry<T> : ITSubjectEntryReadOnly<T>, ISubjectEntry
    {
        new T Value { get; set; }
        void Set(T value);
        bool TraceChangesInLogFile { get; set; }
    }

    public interface ISubject : IDisposable
    {
        ITSubjectEntry<T> CreateEntry<T>(string name, T initialValue);
        ITSubjectEntry<T> CreateEntryWithLogFileTrace<T>(string name, T initialValue);
    }

    /// <summary>
    /// Entry holding the assigned instance itself. A change is detected against a snapshot (a Clone
    /// for ICloneable values) of the last assigned value, so an instance changed in place and
    /// assigned back counts as a change, while an equal value does not.
    /// </summary>
    internal class SubjectEntry<T> : ITSubjectEntry<T>
    {
        private static long s_LastID;

        private readonly string m_Name;
        private T m_Value;
        private object m_Snapshot;
        private ulong m_Status = 2;     // 0 and 1 are markers of the callers
        private bool m_IsValid = true;

        public SubjectEntry(string name, T initialValue)
        {
            m_Name = name;
            m_Value = initialValue;
            m_Snapshot = Snapshot(initialValue);
            ID = (ulong)Interlocked.Increment(ref s_LastID);
        }

        public ulong ID { get; private set; }
        public ulong Status { get { return m_Status; } }
        public bool IsValid { get { return m_IsValid; } }
        public bool TraceChangesInLogFile { get; set; }

        public T Value
        {
            get { return m_Value; }
            set { Set(value); }
        }

        public T Reference
        {
            get { return m_Value; }
        }

        public T Get()
        {
            return m_Value;
        }

        object ISubjectEntryReadOnly.Get()
        {
            return m_Value;
        }

        public void Set(T value)
        {
            bool changed = !Equals(m_Snapshot, value) && !SameItems(m_Snapshot as IList, value as IList);
            m_Value = value;
            if (!changed)
            {
                return;
            }
            m_Snapshot = Snapshot(value);
            ++m_Status;
            if (TraceChangesInLogFile)
            {
                DebugSystem.Trace("Entry " + m_Name + " = " + value);
            }
        }

        void ISubjectEntry.Set(object value)
        {
            Set((T)value);
        }

        internal void Invalidate()
        {
            m_IsValid = false;
        }

        /// <summary>
        /// A list refilled with the same items is an equal value.
        /// </summary>
        private static bool SameItems(IList snapshot, IList list)
        {
            if (snapshot == null || list == null || snapshot.Count != list.Count || snapshot is Array)
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (!Equals(snapshot[i], list[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private static object Snapshot(T value)
        {
            ICloneable cloneable = value as ICloneable;
            return cloneable != null ? cloneable.Clone() : value;
        }
    }

    internal class Subject : ISubject
    {
        private readonly List<Action> m_Invalidators = new List<Action>();

        public ITSubjectEntry<T> CreateEntry<T>(string name, T initialValue)
        {
            SubjectEntry<T> entry = new SubjectEntry<T>(name, initialValue);
            m_Invalidators.Add(entry.Invalidate);
            return entry;
        }

        public ITSubjectEntry<T> CreateEntryWithLogFileTrace<T>(string name, T initialValue)
        {
            ITSubjectEntry<T> entry = CreateEntry(name, initialValue);
            entry.TraceChangesInLogFile = true;
            return entry;
        }

        /// <summary>
        /// Invalidates the entries created here (IsValid becomes false).
        /// </summary>
        public void Dispose()
        {
            foreach (Action invalidate in m_Invalidators)
            {
                invalidate();
            }
            m_Invalidators.Clear();
        }
    }

    /// <summary>
    /// Base of a named group of entries; derived classes create their entries on m_Subject.
    /// </summary>
    public abstract class SubjectNode
    {
        protected ISubject m_Subject;

        protected SubjectNode(string name)
        {
            m_Subject = SubjectManager.CreateSubject(name);
        }
    }
}
