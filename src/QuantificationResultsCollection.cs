/*
 * Holds a set of QuantificationResults pools keyed by ID, plus event markers and a position-marker
 * list. The collection creates the position-marker entry on its own subject and passes it, along
 * with the system-of-units entry, to every pool it creates, so all pools share the same markers.
 * Pools report their disposal back through OnDisposeQuantificationResults, and the collection's
 * own Dispose disposes every pool after blocking those callbacks. EventMarkers keeps a private
 * deep copy of acquisition events and signals each change through its own subject entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using CommonDataStructures.SISystem;
using SoftwarePatterns;

namespace Quantification
{
    public class EventMarkers : IDisposable
    {
        public EventMarkers()
        {
            m_ChangeHelper = new ChangeHelper(this);
        }

        ~EventMarkers()
        {
            Dispose(false);
        }

        public ITSubjectEntry<ObjectChangeDescription> SubjectEntry
        {
            get { return m_ChangeHelper.SubjectEntry; }
        }

        /// <summary>
        /// Deep copy: each event is cloned, so neither callers nor the stored list share event
        /// instances.
        /// </summary>
        private List<AcquisitionEvent> CloneArray(List<AcquisitionEvent> List)
        {
            List<AcquisitionEvent> res = new List<AcquisitionEvent>();

            foreach (var curEvent in List)
            {
                res.Add((AcquisitionEvent) curEvent.Clone());
            }

            return res;
        }

        /// <summary>
        /// Both get and set copy, so edits to a returned list stay local and only assigning the
        /// property changes the stored events. Each assignment notifies, even when the content is
        /// equal.
        /// </summary>
        public List<AcquisitionEvent> Events
        {
            get
            {
                return CloneArray(m_Events);
            }
            set
            {
                m_Events = CloneArray(value);
                m_ChangeHelper.ChangeSubjectEntry();
            }
        }

        public int EventsID
        {
            get { return m_EventsID; }
            // Notifies on every assignment, even when the value is unchanged.
            set
            {
                m_EventsID = value;
                m_ChangeHelper.ChangeSubjectEntry();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the change helper; the finalizer path does nothing
        /// here.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_ChangeHelper.Dispose();
            }
        }

        #endregion

        private ChangeHelper m_ChangeHelper;
        private int m_EventsID = 0;
        private List<AcquisitionEvent> m_Events = new List<AcquisitionEvent>();
    }

    /// <summary>
    /// Quantification Object Collection
    /// represents a Class which holds all the quantification date
    /// the user can ask for from the geometry, it will be filled by a calculator
    /// The user has the opportunity to choose a max and min possibel value
    /// </summary>
    public class QuantificationResultsCollection : IDisposable
    {
        /// <summary>
        /// The position-marker entry starts as an empty list on a subject named after this type;
        /// systemOfUnits is kept only to hand on to new pools.
        /// </summary>
        public QuantificationResultsCollection(ITSubjectEntryReadOnly<LMSQuantityConfiguration> systemOfUnits)
        {
            m_ChangeHelper = new ChangeHelper(this);
            m_Subject = SubjectManager.CreateSubject(GetType().ToString());
            _PositionMarkers = m_Subject.CreateEntry<ClonableList<PositionMarker>>("PositionMarkers", new ClonableList<PositionMarker>());
            _SystemOfUnits = systemOfUnits;
        }

        ~QuantificationResultsCollection()
        {
            try
            {
                Dispose(false);
            }
            catch
            {
            }
        }

        public EventMarkers EventMarkers
        {
            get { return m_EventMarkers; }
        }

        public ITSubjectEntry<ClonableList<PositionMarker>> PositionMarkers
        {
            get { return _PositionMarkers; }
        }

        public ITSubjectEntryReadOnly<LMSQuantityConfiguration> SystemOfUnits
        {
            get { return _SystemOfUnits; }
        }

        public ITSubjectEntry<ObjectChangeDescription> SubjectEntry
        {
            get { return m_ChangeHelper.SubjectEntry; }
        }

        /// <summary>
        /// Represents a main Selction, which could be used by the UI
        /// The attribute is held and sync over this class.
        /// </summary>
        public UInt32 MainQuantResultID
        {
            // Setting it neither notifies observers nor checks that a pool with this ID exists.
            set { m_MainQuantResultID = value; }
            get { return m_MainQuantResultID; }
        }

        /// <summary>
        /// Represents a main result Container (for example TraceServer Model).
        /// </summary>
        public IQuantificationResults MainQuantResult
        {
            // The Hashtable lookup gives null when no pool has this ID, for example the initial 0
            // before any pool exists.
            get { return GetResults(m_MainQuantResultID); }
        }

        /// <summary>
        /// Creates a quantification results.
        /// </summary>
        /// <param name="Selectors"> Allways the same for this collection.</param>
        public QuantificationResults CreateQuantificationResults(ArrayList Selectors)
        {
            // Only the first pool created while the map is empty becomes the main one; later pools
            // leave the main ID alone.
            var results = new QuantificationResults(this, Selectors, _PositionMarkers, _SystemOfUnits);
            if (m_ResultsMap.Count == 0)
            {
                m_MainQuantResultID = results.ID;
            }
            m_ResultsMap.Add(results.ID, results);

            m_ChangeHelper.ChangeSubjectEntry();

            return results;
        }


        /// <summary>
        /// Use the Selection method of the sub-QR.
        /// </summary>
        public ArrayList Select(UInt32 QResultsID, Hashtable WantedSelection, String CalculatorType)
        {
            // The ID must be present: a missing key yields null and the call throws.
            return ((QuantificationResults) m_ResultsMap[QResultsID]).Select(WantedSelection, CalculatorType);
        }

        /// <summary>
        /// Ignored entirely once the collection is disposed; otherwise it removes the pool by ID
        /// unless removal is being suppressed, and notifies either way.
        /// </summary>
        public void OnDisposeQuantificationResults(QuantificationResults Obj)
        {
            if (m_IsDisposed)
                return;

            if (!m_bIgnoreDisposingResults)
            {
                m_ResultsMap.Remove(Obj.ID);
            }

            m_ChangeHelper.ChangeSubjectEntry();
        }

        public ArrayList GetExistingQuantificationResults()
        {
            ArrayList RetVal = new ArrayList();
            // Order follows Hashtable enumeration, which is unspecified.
            foreach (DictionaryEntry entry in m_ResultsMap)
            {
                RetVal.Add(entry.Value);
            }
            return RetVal;
        }

        public ArrayList GetExistingQuantificationResultsByOrder()
        {

            ArrayList RetVal = new ArrayList();

            // Sorting by the UInt32 key gives ascending ID, which is creation order because IDs
            // come from a rising counter.
            SortedList tmpList = new SortedList();
            foreach (DictionaryEntry entry in m_ResultsMap)
            {
                tmpList.Add(entry.Key, entry.Value);
            }

            foreach (object val in tmpList.Values)
            {
                RetVal.Add(val);
            }

            return RetVal;
        }

        public QuantificationResults GetExistingQuantificationResultsByName(string name)
        {
            QuantificationResults RetVal = null;
            // Checks every pool, so when several share the name the last one enumerated wins; the
            // result is null if none matches.
            foreach (QuantificationResults qR in m_ResultsMap.Values)
            {
                if (qR.Name == name)
                    RetVal = qR;
            }
            return RetVal;
        }

        public IQuantificationResults GetResults(UInt32 ID)
        {
            return (IQuantificationResults) m_ResultsMap[ID];
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(Boolean disposing)
        {
            // The flag is set before any pool is disposed, so their OnDisposeQuantificationResults
            // callbacks return at once and do not remove entries from m_ResultsMap while the loop
            // below enumerates it.
            m_IsDisposed = true;

            m_ChangeHelper.Dispose();
            m_EventMarkers.Dispose();
            m_bIgnoreDisposingResults = true;
            if (m_Subject != null)
                m_Subject.Dispose();

            foreach (QuantificationResults Results in m_ResultsMap.Values)
            {
                Results.Dispose();
            }

            // Emptied only after every pool has been disposed.
            m_ResultsMap.Clear();
        }

        #endregion

        /// <summary>
        /// Hash of all results objects.
        /// Indexed by ID.
        /// </summary>
        private Hashtable m_ResultsMap = new Hashtable();

        private ChangeHelper m_ChangeHelper;
        private ISubject m_Subject;
        private EventMarkers m_EventMarkers = new EventMarkers();
        private ITSubjectEntry<ClonableList<PositionMarker>> _PositionMarkers;
        private ITSubjectEntryReadOnly<LMSQuantityConfiguration> _SystemOfUnits;

        private Boolean m_bIgnoreDisposingResults;

        /// <summary>
        /// 0 means no main pool, since pool IDs start at 1.
        /// </summary>
        private UInt32 m_MainQuantResultID = 0;

        private bool m_IsDisposed;
    }


}
