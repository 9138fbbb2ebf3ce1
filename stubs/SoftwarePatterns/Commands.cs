// Working replacement of the host's SoftwarePatterns library (command and demand flag): Command.Do
// runs the derived DoCommand; OperationRequired.IsRequired is true while at least one of its clients
// is alive (observers learn of it with the next SubjectManager.Update).
using System;

namespace SoftwarePatterns
{
    public abstract class Command
    {
        protected abstract bool DoCommand();

        public bool Do()
        {
            return DoCommand();
        }
    }

    public class OperationRequired : IDisposable
    {
        private readonly ISubject m_Subject = SubjectManager.CreateSubject("OperationRequired");
        private readonly ITSubjectEntry<bool> m_IsRequired;
        private int m_ClientCount;

        public OperationRequired()
        {
            m_IsRequired = m_Subject.CreateEntry("IsRequired", false);
        }

        public ITSubjectEntryReadOnly<bool> IsRequired
        {
            get { return m_IsRequired; }
        }

        /// <summary>
        /// The operation is required until the returned client is disposed.
        /// </summary>
        public OperationRequiredClient CreateClient()
        {
            ChangeClientCount(1);
            return new OperationRequiredClient(this);
        }

        internal void ChangeClientCount(int delta)
        {
            m_ClientCount += delta;
            m_IsRequired.Value = m_ClientCount > 0;
        }

        public void Dispose()
        {
            m_Subject.Dispose();
        }
    }

    public class OperationRequiredClient : IDisposable
    {
        private OperationRequired m_Owner;

        internal OperationRequiredClient(OperationRequired owner)
        {
            m_Owner = owner;
        }

        public void Dispose()
        {
            if (m_Owner != null)
            {
                m_Owner.ChangeClientCount(-1);
                m_Owner = null;
            }
        }
    }
}
