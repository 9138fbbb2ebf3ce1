/*
 * Keeps a named pool of result objects, each tagged with one option per declared selector and a
 * calculator type, and lets callers query the pool by partial selection. CreateResultObject checks
 * the selector map, raises a reference count for each chosen option and adds the object.
 * OnDisposeResultObject is called back when a ResultObject is disposed; it lowers those counts and
 * drops options that reach zero, so GetSelectorPossibilities lists only options in use.
 * Per-calculator minimum and maximum values are stored separately and folded into overall bounds.
 * Changes are signalled through the change helper to observers of SubjectEntry.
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
	/// <summary>
	/// Summary description for SelectorInfo.
	/// </summary>
	public class SelectorInfo
	{
        /// <summary>
        /// Counts, per option value, how many live result objects chose it. CreateResultObject adds
        /// or increments; OnDisposeResultObject decrements and removes at zero. Being a SortedList,
        /// options come back in key order.
        /// </summary>
        public SortedList Possibilities = new SortedList(); // ValueType - refCount, Key - Name
	}

    /// <summary>
    /// Marker position along an axis, optionally tied to one multi-image index; equality and
    /// hashing both use the same four properties.
    /// </summary>
    public class PositionMarker : EqualityBase, ICloneable
    {
        /// <summary>
        /// Starts tied to no image (the calculator's invalid index); Enabled, AxisValue and
        /// AxisIndex keep their defaults of false and zero.
        /// </summary>
        public PositionMarker()
        {
            MultiImageIndex = CalculatorBase.InvalidMultiImageIndex;
        }

        public PositionMarker(PositionMarker other)
        {
            Enabled = other.Enabled;
            AxisValue = other.AxisValue;
            AxisIndex = other.AxisIndex;
            MultiImageIndex = other.MultiImageIndex;
        }

        public bool Enabled { get; set; }
        public double AxisValue { get; set; }
        public uint AxisIndex { get; set; }
        public int MultiImageIndex { get; set; }


        #region ICloneable Members

        public object Clone()
        {
            return new PositionMarker(this);
        }

        #endregion

        public override Int32 GetHashCode()
        {
            return Enabled.GetHashCode() ^ AxisValue.GetHashCode() ^ AxisIndex.GetHashCode()
                   ^ MultiImageIndex.GetHashCode();
        }

        /// <summary>
        /// Beyond BaseEqualTest, two markers are equal only when all four properties match, with
        /// the double AxisValue compared exactly using ==.
        /// </summary>
        public override bool Equals(EqualityBase other)
        {
            if (!BaseEqualTest(other))
                return false;

            if (!(other is PositionMarker))
                return false;
            var testObj = (other as PositionMarker);

            Boolean result = (Enabled == testObj.Enabled);
            result = result && (AxisValue == testObj.AxisValue);
            result = result && (AxisIndex == testObj.AxisIndex);
            result = result && (MultiImageIndex == testObj.MultiImageIndex);

            return result;
        }

        /// <summary>
        /// Picks the marker for one image. A null or empty list gives null. With a single marker,
        /// or an invalid index, a clone of the first is returned. Otherwise the first marker whose
        /// MultiImageIndex matches is returned as it sits in the list, and with no match a fresh
        /// default marker. Example: markers for images 0 and 2, asking for 1, yields a new marker
        /// with Enabled false.
        /// </summary>
        public static PositionMarker GetMarker(ClonableList<PositionMarker> listMarkers, int multiImageIndex)
        {
            PositionMarker res = null;
            if (listMarkers != null && listMarkers.Count > 0)
            {
                if (listMarkers.Count == 1 || multiImageIndex == CalculatorBase.InvalidMultiImageIndex)
                {
                    res = (PositionMarker) listMarkers[0].Clone();
                }
                else
                {
                    res = listMarkers.Find(item => item.MultiImageIndex == multiImageIndex);
                    if (res == null)
                        res = new PositionMarker();
                }
            }
            return res;
        }
    }

    /// <summary>
	/// Summary description for QuantificationResults.
	/// </summary>
    public class QuantificationResults : IQuantificationResults, IDisposable
	{
		#region IQuantificationResults Members

        public QuantificationResultsCollection OwnerCollection
        {
            get { return m_Owner; }
        }

        public ITSubjectEntry<ClonableList<PositionMarker>> PositionMarkers
        {
            get { return _PositionMarkers; }
        }

        public ITSubjectEntryReadOnly<LMSQuantityConfiguration> SystemOfUnits
        {
            get { return _SystemOfUnits; }
        }

		#endregion

		/// <summary>
		/// Finalizer path: runs Dispose(false) and swallows any exception so finalization never
		/// throws.
		/// </summary>
		~QuantificationResults()
		{
			try
			{
				Dispose ( false );
			}
			catch{}
		}

        public ISubjectEntry SubjectEntry
        {
            get { return m_ChangeHelper.SubjectEntry; }
        }

        /// <summary>
        /// Taken from the static counter at construction, so it differs between instances created
        /// in this process.
        /// </summary>
        public uint ID => m_ID;

        /// <summary>
        /// Called back by ResultObject.Dispose and does nothing once this pool is disposed. For
        /// each declared selector it reads the object's option from a copy of its map and
        /// decrements that option's count, removing it at zero. Example: two objects with Channel
        /// Ch1 give count 2; disposing one leaves 1, and disposing both removes Ch1.
        /// </summary>
        public void OnDisposeResultObject(ResultObject Obj)
		{
			if ( m_IsDisposed )
				return ;

			// remove from the array
			m_ResultObjects.Remove(Obj);

            // update the selector possibilities
			Hashtable SelectorMap = Obj.SelectorMap;

			m_ChangeHelper.ChangeSubjectEntry();

			foreach ( System.Collections.DictionaryEntry entry in m_Selectors )
			{
				string SelectorName = (string)entry.Key;
				SelectorInfo Selector = (SelectorInfo)entry.Value;

				string SelOption = (string)SelectorMap[SelectorName];

				if (Selector.Possibilities.ContainsKey(SelOption))
				{
					int refCount = (int)Selector.Possibilities[SelOption];
					refCount-=1;
					Selector.Possibilities[SelOption] = refCount;
					if (refCount<=0)
						Selector.Possibilities.Remove(SelOption);
				}
			}
		}

        /// <param name="SelectorMap"> All Selectors must be set!!! . </param>
        /// <param name="CalculatorType"> The empty string represents the "Any" case.</param>
        public ResultObject CreateResultObject(Hashtable SelectorMap, string CalculatorType)
		{
		  	// the selector-map MUST cover ALL selcetors
			if ( SelectorMap.Count != m_Selectors.Count )
				throw new System.Exception("Wrong Selector Map");

			// Equal counts plus every declared selector being present means the map has exactly
			// the declared keys, so every object carries a value for every selector.
			foreach ( System.Collections.DictionaryEntry entry in m_Selectors )
			{
				if (!SelectorMap.Contains((string)entry.Key))
					throw new System.Exception("Wrong Selector Map");
			}	
			
			// update the selector possibilities
			foreach ( System.Collections.DictionaryEntry entry in m_Selectors )
			{
				string SelectorName = (string)entry.Key;
				SelectorInfo Selector = (SelectorInfo)entry.Value;

				string SelOption = (string)SelectorMap[SelectorName];
                Int32 refCount = 0;
                
                // The first use of an option stores count 1 and later uses add one, so the count
                // equals the number of live objects holding that option.
                if (!Selector.Possibilities.ContainsKey(SelOption))
                    Selector.Possibilities.Add(SelOption, 1);
                else
                {
                    refCount = (Int32)Selector.Possibilities[SelOption];
                    refCount++;
                    Selector.Possibilities[SelOption] = refCount;
                }
            }

			// ok, now create the object and add it to our pool
			ResultObject RetVal = new ResultObject(this, SelectorMap, CalculatorType);
			// The object joins the pool only after the counts are raised, matching the decrement
			// done when it is disposed.
			m_ResultObjects.Add(RetVal);

			m_ChangeHelper.ChangeSubjectEntry();

			return RetVal;
		}


        /// <summary>
        /// If the given CalculatorType is empty, then any result object is returned.
        /// </summary>
        /// <param name="CalculatorType"> The empty string (not NULL) represents the "Any" case.</param>
        public ArrayList Select(Hashtable WantedSelection, string CalculatorType)
		{
            ArrayList RetVal = new ArrayList();

			// Linear scan in insertion order; each object decides through CheckSelect, where an
			// empty wanted value or an empty calculator type acts as a wildcard.
			foreach (ResultObject Obj in m_ResultObjects)
			{
				if (Obj.CheckSelect(WantedSelection, CalculatorType))
					RetVal.Add(Obj);
			}
			return RetVal;
		}

		public ArrayList GetAllResultObjects()
		{
            // An empty selection and an empty calculator type match every object, so this returns
            // the whole pool.
            return Select(new Hashtable(), "");
		}

        /// <summary>
        /// Notifies observers only when the calculator type is new or its stored value actually
        /// differs.
        /// </summary>
        public void SetMaximalPossibleValue(string CalculatorType, double MaxPosValue)
		{
            if (m_MaxPossibleValues.Contains(CalculatorType))
			{
                if( ((double)m_MaxPossibleValues[CalculatorType]) != MaxPosValue )
				{
                    m_MaxPossibleValues[CalculatorType] = MaxPosValue;
					m_ChangeHelper.ChangeSubjectEntry();
				}
			}
			else
			{
                m_MaxPossibleValues.Add(CalculatorType, MaxPosValue);
				m_ChangeHelper.ChangeSubjectEntry();
			}
		}

        /// <summary>
        /// Unknown calculator types read as 0.0.
        /// </summary>
        public double GetMaximalPossibleValue(string CalculatorType)
		{
            if (m_MaxPossibleValues.Contains(CalculatorType))
				return (double)m_MaxPossibleValues[CalculatorType];
			else
				return 0.0;
		}

		/// <summary>
		/// Largest stored maximum across calculator types, but a 0.0 entry whose calculator has at
		/// least one result object forces 0.0. Example: {A: 5, B: 0} returns 0.0 if any object has
		/// type B, else 5. With no entries the result is 0.0.
		/// </summary>
		public double GetMaximalPossibleValue()
		{
            if (m_MaxPossibleValues.Count == 0)
                return 0.0;

            double retVal = 0.0;

            foreach (System.Collections.DictionaryEntry entry in m_MaxPossibleValues)
            {
                double entryValue = (double)entry.Value;

                if (entryValue == 0.0 && Select(new System.Collections.Hashtable(), (string)entry.Key).Count > 0)
                    return 0.0;

                retVal = System.Math.Max(entryValue, retVal);
            }

            return retVal;
		}

        public void SetMinimalPossibleValue(string CalculatorType, double MinPosValue)
		{
            if (m_MinPossibleValues.Contains(CalculatorType))
			{
                if( ((double)m_MinPossibleValues[CalculatorType]) != MinPosValue )
				{
                    m_MinPossibleValues[CalculatorType] = MinPosValue;
					m_ChangeHelper.ChangeSubjectEntry();
				}
			}
			else
			{
                m_MinPossibleValues.Add(CalculatorType, MinPosValue);
				m_ChangeHelper.ChangeSubjectEntry();
			}
		}

        public double GetMinimalPossibleValue(string CalculatorType)
		{
            if (m_MinPossibleValues.Contains(CalculatorType))
				return (double)m_MinPossibleValues[CalculatorType];
			else
				return 0.0;
		}

		/// <summary>
		/// Folds stored minimums with Math.Min starting from 0.0; as with the maximum, a 0.0 entry
		/// whose calculator has result objects returns 0.0 at once. Example: {A: -3, B: 2} returns
		/// -3.
		/// </summary>
		public double GetMinimalPossibleValue()
		{
			double retVal = 0.0;

            foreach (System.Collections.DictionaryEntry entry in m_MinPossibleValues)
            {
                double entryValue = (double)entry.Value;

                if (entryValue == 0.0 && Select(new System.Collections.Hashtable(), (string)entry.Key).Count > 0)
                    return 0.0;

                retVal = System.Math.Min(entryValue, retVal);
            }

			return retVal;
		}

		public string Name
		{
			get { return m_Name;}
			set { m_Name = value;}
		}

		/// <summary>
		/// Built fresh on every read from the Hashtable keys, so the order is the table's
		/// enumeration order and editing the list does not change the declared selectors.
		/// </summary>
		public ArrayList Selectors
		{
			get
			{
				ArrayList RetVal = new ArrayList();
				foreach (System.Collections.DictionaryEntry entry in m_Selectors)
				{
					RetVal.Add( ((string)entry.Key).Clone() );
				}
				return RetVal;
			}
		}


		/// <summary>
		/// Options currently in use for one selector, in SortedList key order; an unknown selector
		/// name gives an empty list.
		/// </summary>
		public ArrayList GetSelectorPossibilities(string SelectorName)
		{
			ArrayList RetVal = new ArrayList();
			SelectorInfo Info = (SelectorInfo)m_Selectors[SelectorName];
			if (Info != null)
			{
				foreach (System.Collections.DictionaryEntry entry in Info.Possibilities)
				{
					RetVal.Add( ((string)entry.Key).Clone() );
				}
			}
			return RetVal;
		}

		#region IDisposable Members

		public void Dispose ( )
		{
			Dispose ( true ) ;
			System.GC.SuppressFinalize(this) ;
		}

		/// <summary>
		/// Marks the pool disposed first, so later callbacks from result objects leave the counts
		/// alone. It then tells the owner collection to drop this pool and clears the link, so a
		/// second Dispose does not notify the owner again.
		/// </summary>
		private void Dispose ( Boolean disposing )
		{
		    m_IsDisposed = true;
			m_ChangeHelper.Dispose();

			if (m_Owner != null)
			{
				m_Owner.OnDisposeQuantificationResults(this);
			    m_Owner = null;
			}
		}

		#endregion


		/// <summary>
		/// Takes its ID from a static counter that starts at 1, so IDs rise by one per instance and
		/// 0 is never used. Each selector name gets an empty SelectorInfo, and the marker and unit
		/// entries are the references handed in by the owning collection.
		/// </summary>
		public QuantificationResults( QuantificationResultsCollection Owner, 
            ArrayList Selectors, 
            ITSubjectEntry<ClonableList<PositionMarker>> positionMarkers,
            ITSubjectEntryReadOnly<LMSQuantityConfiguration> systemOfUnits)
		{
            m_ChangeHelper = new ChangeHelper(this);
            _PositionMarkers = positionMarkers;
            _SystemOfUnits = systemOfUnits;

			m_ID = s_Counter;
			s_Counter++;

            m_Owner = Owner;

			foreach (string Selector in Selectors)
			{
				m_Selectors.Add(Selector.Clone(), new SelectorInfo());
			}
		}

		private string m_Name	= "Results";
		/// <summary>
		/// Declared selector names mapped to their SelectorInfo; the key set is fixed at
		/// construction.
		/// </summary>
		private Hashtable m_Selectors							= new Hashtable(); // <string, SelectorInfo>
		/// <summary>
		/// Live ResultObject instances in creation order; entries leave through
		/// OnDisposeResultObject.
		/// </summary>
		private ArrayList m_ResultObjects		                = new ArrayList();
        private Hashtable m_MaxPossibleValues		            = new Hashtable(); // <string, double> 
        private Hashtable m_MinPossibleValues                   = new Hashtable(); // <string, double>

        private ChangeHelper m_ChangeHelper;
        private static UInt32 s_Counter = 1;
		private UInt32 m_ID;

        private QuantificationResultsCollection m_Owner;

        private ITSubjectEntry<ClonableList<PositionMarker>> _PositionMarkers;
        private ITSubjectEntryReadOnly<LMSQuantityConfiguration> _SystemOfUnits;

        /// <summary>
        /// Set by Dispose; turns OnDisposeResultObject into a no-op.
        /// </summary>
        private bool m_IsDisposed = false;
    }
}
