/*
 * Base for observers that follow one ResultObject. It owns an observer registered on the observed
 * object's entry and on the results' system of units, and forwards each update to the virtual
 * OnUpdateObserver. Replacing the observed object moves both registrations to the new object and
 * then calls UpdateAll; both hooks are empty here.
 */
using System;
using SoftwarePatterns;

namespace Quantification
{
    public class QuantificationResultObjectObserverBase : IDisposable
    {

        #region Fields ans properties

        protected IObserver m_Observer;
        protected ResultObject m_ObservedObject;
        protected QuantificationResults m_Results;

        #endregion
        #region Constructor

        /// <summary>
        /// With a null observed object nothing is registered until the property is set.
        /// </summary>
        public QuantificationResultObjectObserverBase(ResultObject ObservedObject,
                                                      IQuantificationResults QResult)
        {
            m_Results = QResult as QuantificationResults;
            m_ObservedObject = ObservedObject;

            m_Observer = SubjectManager.CreateObserver("QuantificationResultObjectObserver");
            m_Observer.UpdateEvent += OnUpdate;

            RegisterAllEntries();
        }
        #endregion

        public ResultObject ObservedObject
        {
            get { return m_ObservedObject; }
            set
            {
                // Setting the same object does nothing; otherwise the old entries are unregistered
                // before the new object's are registered, so the observer never follows two
                // objects at once.
                if (m_ObservedObject == value)
                {
                    return;
                }
                UnRegisterAllEntries();
                m_ObservedObject = value;
                RegisterAllEntries();

                UpdateAll();
            }
        }

        #region Register/UnRegister
        private void UnRegisterAllEntries()
        {
            if (m_Observer != null && m_ObservedObject != null)
            {
                m_Observer.UnRegister(m_ObservedObject.SubjectEntry);

                // Update results if units have changed
                m_Observer.UnRegister(m_Results.SystemOfUnits);
            }
        }
        private void RegisterAllEntries()
        {
            if (m_Observer != null && m_ObservedObject != null)
            {
                m_Observer.Register(m_ObservedObject.SubjectEntry);

                // Update results if units have changed
                m_Observer.Register(m_Results.SystemOfUnits);
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// Forwards observer updates to the virtual OnUpdateObserver, the hook that derived classes
        /// override.
        /// </summary>
        private void OnUpdate(object source, EventArgs e)
        {
            OnUpdateObserver(source, e);
        }

        protected virtual void UpdateAll()
        {
        }
        protected virtual void OnUpdateObserver(object source, EventArgs e)
        {
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Unsubscribes before disposing the observer; the null check makes a second call do
        /// nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (m_Observer != null)
            {
                m_Observer.UpdateEvent -= OnUpdate;
                m_Observer.Dispose();
                m_Observer = null;
            }
        }
        #endregion  
    }
}
