/*
 * Represents one entry in a QuantificationResults pool: a copied selector map, a calculator type
 * and an arbitrary payload, plus per-selector colour, line style and min/max values for display.
 * Owners create it through CreateResultObject, callers filter it with CheckSelect, and Dispose
 * calls the owner back so its option counts drop. Name and payload changes are signalled through
 * the change helper.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using CommonDataStructures;
using SoftwarePatterns;

namespace Quantification
{
	public class ResultObject : IDisposable
	{
		~ResultObject()
		{
			try
			{
				Dispose ( false );
			}
			catch{}
		}

		public string CalculatorName => m_CalculatorType;

		public ITSubjectEntry<ObjectChangeDescription> SubjectEntry => m_ChangeHelper.SubjectEntry;

		/// <summary>
		/// Every non-empty wanted value must equal this object's value for that selector, and empty
		/// wanted values are skipped. A selector this object lacks gives a null value, so the
		/// comparison throws; the exception is traced and treated as no match.
		/// </summary>
		private bool CheckSel(System.Collections.Hashtable WantedSel)
		{
			try
			{
				foreach (System.Collections.DictionaryEntry Entry in WantedSel)
				{
					string SelectorName		= (string)Entry.Key;
					string WantedSelValue	= (string)Entry.Value;
					string SelValue			= (string)m_SelectorMap[SelectorName];

					if (WantedSelValue.Length==0)
						continue;

					if (SelValue.CompareTo(WantedSelValue)!=0)
						return false;
				}
			}
			catch (Exception e)
			{
				DebugSystem.Trace(e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Only selectors present at construction can be changed; other names are ignored here and
		/// their getters return the defaults. The same holds for line style and min/max values.
		/// </summary>
		public void SetSelectorColor(string SelectorName, Color color)
		{
			if (m_SelectorColors.Contains(SelectorName))
				m_SelectorColors[SelectorName] = color;

		}

		public Color GetSelectorColor(string SelectorName)
		{
			if (m_SelectorColors.Contains(SelectorName))
				return (Color)m_SelectorColors[SelectorName];
			else
				return QuantificationColor.Default;
		}

		public void SetSelectorLineStyle(string SelectorName, DashStyle LineStyle)
		{
			if (m_SelectorLineStyle.Contains(SelectorName))
				m_SelectorLineStyle[SelectorName] = LineStyle;

		}

		public DashStyle GetSelectorLineStyle(string SelectorName)
		{
			if (m_SelectorLineStyle.Contains(SelectorName))
				return (DashStyle)m_SelectorLineStyle[SelectorName];
			else
				return System.Drawing.Drawing2D.DashStyle.Solid;
		}

		public void SetSelectorMinPossVal(string SelectorName, double dbMinPossibleValue)
		{
			if (m_SelectorMinPossVal.Contains(SelectorName))
				m_SelectorMinPossVal[SelectorName] = dbMinPossibleValue;
		}

		public double GetSelectorMinPossVal(string SelectorName)
		{
			if (m_SelectorMinPossVal.Contains(SelectorName))
				return (double)m_SelectorMinPossVal[SelectorName];
			else
				return 0.0;
		}

		public void SetSelectorMaxPossVal(string SelectorName, double dbMaxPossibleValue)
		{
			if (m_SelectorMaxPossVal.Contains(SelectorName))
				m_SelectorMaxPossVal[SelectorName] = dbMaxPossibleValue;
		}

		public double GetSelectorMaxPossVal(string SelectorName)
		{
			if (m_SelectorMaxPossVal.Contains(SelectorName))
				return (double)m_SelectorMaxPossVal[SelectorName];
			else
				return 0.0;
		}

		/// <summary>
		/// An empty CalculatorType matches any type; otherwise the type must match before the
		/// selector check runs. Example: an empty type with {Channel: ""} matches every object.
		/// </summary>
		public bool CheckSelect(System.Collections.Hashtable WantedSelection, string CalculatorType)
		{
			bool bRet = true;
			if (CalculatorType.Length>0)
				bRet  &= CalculatorType.CompareTo(m_CalculatorType)==0;

			if (!bRet)
				return false;

			bRet  &= CheckSel(WantedSelection);
			return bRet;
		}

		public string Name
		{
			get { return m_Name; }
			// Notifies only on a real change, whereas Object below notifies on every set.
			set { if (value != m_Name) { m_Name = value; m_ChangeHelper.ChangeSubjectEntry(); } }
		}

		public object Object
		{
			get { return m_TheObject; }
			set { m_TheObject = value; m_ChangeHelper.ChangeSubjectEntry(); }
		}

		/// <summary>
		/// Returns a shallow copy, so callers, including the owner's dispose callback, cannot alter
		/// the stored map.
		/// </summary>
		public System.Collections.Hashtable SelectorMap => (System.Collections.Hashtable)m_SelectorMap.Clone();

		//IDisposable
		public void Dispose()
		{
			Dispose ( true );
			System.GC.SuppressFinalize(this);
		}

		private void Dispose ( bool disposing )
		{
			m_ChangeHelper.Dispose();
			if ( m_Owner != null )
				m_Owner.OnDisposeResultObject(this);

			// Clearing the owner after the callback means a repeated Dispose does not decrement
			// the owner's counts a second time.
			m_Owner = null;

			m_TheObject = null;
		}
		
		public ResultObject(QuantificationResults Owner, System.Collections.Hashtable SelectorMap, string CalculatorType)
		{
			m_Owner           = Owner;
			// Copies the caller's map, so later edits to that map do not change this object's
			// selection.
			m_SelectorMap	  = (System.Collections.Hashtable)SelectorMap.Clone();

			m_CalculatorType  = CalculatorType;

			m_ChangeHelper = new ChangeHelper(this);

			// change Color of all owned Selector-Keys to default colors
			foreach (string SelectorKey in m_SelectorMap.Keys)
			{
				// Every selector starts with the default colour, a solid line and 0.0 bounds;
				// these keys decide which names the setters accept.
				m_SelectorColors.Add(SelectorKey, QuantificationColor.Default);
				m_SelectorLineStyle.Add(SelectorKey, System.Drawing.Drawing2D.DashStyle.Solid);
				m_SelectorMinPossVal.Add(SelectorKey, 0.0);
				m_SelectorMaxPossVal.Add(SelectorKey, 0.0);
			}

			m_Name			  = QuantifySelectionInfo.CreateName(SelectorMap);			
		}
	    
		private QuantificationResults m_Owner;
		private Hashtable m_SelectorMap				= new Hashtable();
		private System.Collections.Hashtable m_SelectorColors = new System.Collections.Hashtable();
		private System.Collections.Hashtable m_SelectorLineStyle = new System.Collections.Hashtable();
		private System.Collections.Hashtable m_SelectorMinPossVal = new System.Collections.Hashtable();
		private System.Collections.Hashtable m_SelectorMaxPossVal = new System.Collections.Hashtable();
		private string m_Name	= "ResultObject Name";
		private string m_CalculatorType = "";
		private object m_TheObject = 0;

		ChangeHelper m_ChangeHelper;
	}
}
