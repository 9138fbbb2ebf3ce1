using CommonDataStructures;

namespace Quantification
{   
    /// <summary>
    /// Process-wide singleton. Renames go through it so that listeners on NameChangedEntry are
    /// notified.
    /// </summary>
    public class QuantifyNameHelper
    {
        #region members
        private static readonly QuantifyNameHelper m_Instance = new QuantifyNameHelper();

        private ChangeHelper         m_ChangeHelper;
        #endregion

        #region Constructor
        private QuantifyNameHelper()
        {
            m_ChangeHelper   = new ChangeHelper(this);
        }
        #endregion

        #region properties
        public static QuantifyNameHelper Instance
        {
            get { return m_Instance; }
        }

        public SoftwarePatterns.ITSubjectEntry<ObjectChangeDescription> NameChangedEntry
        {
            get { return m_ChangeHelper.SubjectEntry; }
        }
        #endregion

        /// <summary>
        /// If the name of the ResultObject should change, you have to use this object.
        /// So the recalculation process will get updated on the right way and the name got changed.
        /// </summary>
        public void SetName(ResultObject obj, string name)
        {
            // The name is set before the change is signalled, so observers read the new name.
            obj.Name = name;

            m_ChangeHelper.ChangeSubjectEntry();
        }
    }
}
