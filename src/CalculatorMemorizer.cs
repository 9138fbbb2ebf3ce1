/*
 * Keeps graphs as result objects created through the shared QuantificationResults, so they can be
 * listed and released again later. Memorize wraps each graph in a DataContainerGraph and stores
 * the result object in a list, in call order. The Clear overloads dispose both the wrapper and its
 * result object before removing the entry from the list.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using CommonDataStructures;
namespace Quantification
{
	public class CalculatorMemorizer : IDisposable
	{
		public CalculatorMemorizer( CalculatorSourceData ResourceInfoData, QuantificationResults Results )
		{
			m_ResourceInfoData = ResourceInfoData;
			m_Results = Results;
		}

		public QuantificationResults Results
		{
			get { return m_Results; }
		}

		/// <summary>
		/// ResultObject instances made by Memorize, in call order; Clear(int) indexes into this
		/// list and Count reports its size.
		/// </summary>
		ArrayList m_MemorizedObjects = new ArrayList();
		public void Memorize( Hashtable WantedSelectorMap, Hashtable WantedSelectorColors, IGraph Graph )
		{
			DataContainerGraph dataGraph = new DataContainerGraph( Graph );

			ResultObject resObject = m_Results.CreateResultObject( WantedSelectorMap, "Memorizer" );
			resObject.Object = dataGraph;

			// Each key must be a string and each value a Color, or the casts throw.
			foreach( DictionaryEntry de in WantedSelectorColors )
			{
				resObject.SetSelectorColor( (string)de.Key, (Color)de.Value );
			}

			m_MemorizedObjects.Add( resObject );
		}

		public void Clear()
		{
			foreach( ResultObject resObject in m_MemorizedObjects )
			{
				// The graph wrapper is disposed before the result object that holds it; the
				// as-cast skips any entry whose payload is not a DataContainerGraph.
				DataContainerGraph dataGraph = resObject.Object as DataContainerGraph;
				if( dataGraph != null )
					dataGraph.Dispose();
				resObject.Dispose();
			}
			m_MemorizedObjects.Clear();
		}

		public void Clear( int index )
		{
            // An out-of-range index is ignored rather than thrown on, and the list is left
            // unchanged.
            if (index >= 0 && index < m_MemorizedObjects.Count)
            {
                ResultObject resObject = (ResultObject)m_MemorizedObjects[index];
                DataContainerGraph dataGraph = resObject.Object as DataContainerGraph;
                if (dataGraph != null)
                    dataGraph.Dispose();
                resObject.Dispose();
                m_MemorizedObjects.RemoveAt(index);
            }
		}

		public int Count
		{
			get { return m_MemorizedObjects.Count; }
		}

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
		CalculatorSourceData m_ResourceInfoData;
		QuantificationResults m_Results;
	}
}
