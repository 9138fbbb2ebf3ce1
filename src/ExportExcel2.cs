/*
 * Writes a set of result graphs as delimited text, one column per graph and one row per axis
 * position, either to a file or through a memory stream to the clipboard. The constructor fixes
 * the number culture and field separator that every later write uses. Both public methods go
 * through ExportData. ExportData filters the graphs, decides whether they share one axis, then
 * writes a head line, a header row and the value rows. With a shared axis there is one axis column
 * and values are matched by axis index; otherwise each graph gets its own axis column and rows go
 * by position.
 */
#region Using Directives

using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;

using CommonDataStructures;
using CommonDataStructures.Attachments;
using CommonDataStructures.ROIs;

using LMSDataContainerWrapper;

using SoftwarePatterns;

using Quantification.Export;

#endregion // Using Directives

namespace Quantification
{
	public class ExportExcel2
	{
		#region Members
		private string m_fieldSeperator;
		/// <summary>
		/// Built with user overrides, so the current user's own number settings apply unless the
		/// constructor replaces it with en-US.
		/// </summary>
		private CultureInfo m_culture = new CultureInfo( CultureInfo.CurrentCulture.Name ,true );
		#endregion // Members

		#region Init & Fini
		public ExportExcel2( bool bCVSExportInENEncoding )
		{
			if( bCVSExportInENEncoding )
			{
				m_culture = new CultureInfo( "en-US" ,false );
			}

			// The field separator must differ from the decimal separator: under a comma-decimal
			// culture 1.5 and 2.5 are written as 1,5;2,5, otherwise as 1.5,2.5.
			if( m_culture.NumberFormat.NumberDecimalSeparator == ",")
			{
				m_fieldSeperator = ";";
			}
			else
			{
				m_fieldSeperator = ",";
			}
			// Remove group separator for CSV export
			m_culture.NumberFormat.NumberGroupSeparator = "";
		}
		#endregion // Init & Fini
		
		#region Public Methods

		public void Export( ArrayList graphs , string Head ,string DoNotShowSelector ,string filename ,bool bNormalize )
		{
			ExportData( graphs, Head, DoNotShowSelector, bNormalize, null, null, filename );
		}

		/// <summary>
		/// The writer is closed only after the paste, since closing a StreamWriter also closes the
		/// memory stream beneath it.
		/// </summary>
		public void ExportToClipboard( ArrayList graphs , string Head ,string DoNotShowSelector ,bool bNormalize, Bitmap bitmap )
		{
			MemoryStream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter( stream );

			ExportData( graphs, Head, DoNotShowSelector, bNormalize, writer, stream, null);

			ExportClipboard.PasteDataToClipboard( stream, this.m_fieldSeperator, bitmap);

			writer.Close();
		}

		#endregion // Public Methods

		#region Private Methods

		/// <summary>
		/// One target is expected: either a file name with no writer and stream, or a writer and
		/// stream with no file name. Any other mix writes nothing.
		/// </summary>
		private void ExportData(ArrayList graphs , string Head ,string DoNotShowSelector ,bool bNormalize, StreamWriter writer, Stream stream, string filename)
		{
			bool bSameAxis = true;

			ArrayList realGraphs = new ArrayList();
			IAxis lastaxis = null;

			uint iMaxAxisElements = 0;

			uint iMinAxisIndex = 0;
			uint iMaxAxisIndex = 0;

			// Non-graph results are dropped. Empty graphs still get a column but add nothing to
			// the axis range.
			foreach (ResultObject obj in graphs)
			{
				if (obj.Object is IGraph)
				{
					realGraphs.Add(obj);

					IGraph graph = (obj.Object as IGraph);
					
					if( graph.Count == 0 )
						continue;

					uint iAxisIndexStart = graph[0].AxisIndex;
					uint iAxisIndexEnd = graph[graph.Count-1].AxisIndex;

					if (lastaxis != null)
					{
						bool bsame = true;

						// Two axes count as the same when they are one object or agree in element
						// count, minimum and maximum. A single mismatch switches the whole export
						// to per-graph axis columns.
						if (lastaxis != graph.Axis)
						{
							bsame &= lastaxis.Count == graph.Axis.Count;
							bsame &= lastaxis.Min == graph.Axis.Min;
							bsame &= lastaxis.Max == graph.Axis.Max;
						}
						
						bSameAxis &= bsame;
					}
					else
					{
						iMinAxisIndex = iAxisIndexStart;
						iMaxAxisIndex = iAxisIndexEnd;
						iMaxAxisElements = graph.Count;
					}

					lastaxis = graph.Axis;
					
					// keep track of min/max
					if (iMinAxisIndex > iAxisIndexStart)
						iMinAxisIndex = iAxisIndexStart;
					if (iMaxAxisIndex < iAxisIndexEnd)
						iMaxAxisIndex = iAxisIndexEnd;
					if (iMaxAxisElements < graph.Count)
						iMaxAxisElements = graph.Count;
				}
			}

			if (realGraphs.Count == 0)
				return;

			// With a shared axis the row count spans the union of all index ranges: graphs
			// covering indices 0..9 and 5..14 give 14 - 0 + 1 = 15 rows. Otherwise it is the
			// longest graph's point count.
			if (bSameAxis)
				iMaxAxisElements = iMaxAxisIndex - iMinAxisIndex + 1;


			bool writeToFile = false;
			if (writer == null && stream == null && !String.IsNullOrEmpty(filename))
			{
				writer = File.CreateText( filename );
				writeToFile = true;
			}
			else if (writer != null && stream != null && String.IsNullOrEmpty(filename))
			{
				// The text goes through a new writer on the passed stream, which is flushed at the
				// end so the stream holds all of it.
				writer = new System.IO.StreamWriter(stream);
			}
			else
			{
				// this case should not occur
				return;
			}

			// Write Head
			writer.WriteLine( Head );

			Hashtable sm = null;

			bool first = true;

			double factor = 1.0;
			double axisfactor = 1.0;
			// create column headers
			foreach (ResultObject obj in realGraphs)
			{
				IGraph graph = obj.Object as IGraph;

				if( first )
				{
					sm = obj.SelectorMap;
				}
				else
				{
					writer.Write( m_fieldSeperator );
				}

				if (first || !bSameAxis)
				{
					// Metre axes whose last value is below 1e-6 are written in nanometres: 5e-7 m
					// becomes 500 nm through the factor 1e9.
					if (graph.Axis.Unit == "m" && graph.Axis.Count > 0 && graph.Axis[graph.Axis.Count - 1] < 0.000001)
					{
						writer.Write( "Axis [nm]" + m_fieldSeperator );
						axisfactor = 1e9;
					}
					else
						writer.Write( "Axis [" + graph.Axis.Unit + "]" + m_fieldSeperator );
				}

				string infoText = QuantifySelectionInfo.GetSelectorValues( sm, obj.SelectorMap,true,DoNotShowSelector  );
				
				// When the selector info is empty, the column is named after the first reference
				// selector key this graph also has, written as key_value.
				if (string.IsNullOrEmpty(infoText))
				{
					foreach (string key in sm.Keys)
					{
						if (obj.SelectorMap.Contains(key))
						{
							infoText = key + "_" + obj.SelectorMap[key].ToString();
							break;
						}
					}
					
				}
				
				writer.Write( infoText + " [" + graph.Unit + "]" );
				first = false;
			}
			writer.WriteLine();
			
			// filling rows
			if (bNormalize)
			{
				// Normalizing divides every value by the largest value over all graphs. A maximum
				// of zero leaves the factor at 1.
				double potfactor = GetNormalizeFactor(realGraphs);

				if (potfactor != 0.0)
					factor = potfactor;
			}


			for (int i = 0; i < iMaxAxisElements; i++)
			{
				// actual values;
				first = true;
				foreach (ResultObject obj in realGraphs)
				{
					IGraph graph = (obj.Object as IGraph);

					if (!first)
						writer.Write( m_fieldSeperator );

					if (bSameAxis)
					{
						uint orgind = (uint)( iMinAxisIndex + i );

						// The axis column is taken from the axis of the last non-empty graph,
						// which the shared-axis check treated as equal to the others.
						if (first)
							writer.Write( (lastaxis[orgind] * axisfactor).ToString(this.m_culture.NumberFormat) + m_fieldSeperator);

						string strValue = "";
						
						long axisIndex = orgind;

						if (axisIndex >= graph.Count)
							axisIndex = graph.Count - 1L;

						// Starting at the position equal to the wanted axis index, clamped to the
						// last entry, pass 0 walks forward and pass 1 backward. Each pass stops at
						// an exact match, at the graph's end, or once the distance grows. Example
						// with entries at indices 2, 3, 5, 6: for wanted 5 the start is clamped to
						// position 3, and the backward pass hits index 5 at position 2. For wanted
						// 4 the distance rises from 1 to 2 at position 0, so the cell stays empty.
						for (int j = 0; j < 2 && graph.Count > 0; j++)
						{
							long inc = 1;
							long end = graph.Count - 1L;
							long diffpointer = 0;

							if( j != 0 )
							{
								inc = -1;
								end = 0;
							}

							long pos = axisIndex;

							while (true)
							{
								long idiff = System.Math.Abs((long)graph[(uint)pos].AxisIndex - (long)orgind);

								if (idiff == 0)
								{
									strValue = (graph[(uint)pos].Value / factor).ToString(this.m_culture.NumberFormat);
									break;
								}

								// A zero distance never gets here, so zero marks the first step of
								// a pass.
								if (diffpointer == 0)
								{
									diffpointer = idiff;
								}
								else
								{
									if (diffpointer < idiff)
										break;

									diffpointer = idiff;
								}

								if (pos == end)
									break;

								pos += inc;
							}
							// no entry for this axis value -> check for closest value before
							
							if (strValue.Length > 0)
								break;
						}
						writer.Write( strValue );
					}
					else
					{
                        // there is a chance that counts are unequal and I'm going over 
                        // the end of the row. 
                        if (i < graph.Count)
                        {
                            // Row i holds each graph's i-th point as an axis value followed by its
                            // value.
                            PhysicalGraphValue val = graph.GetPhysValAt((uint)i);
                            // Each graph has its own axis column, in the unit its header shows.
                            double graphAxisFactor = graph.Axis.Unit == "m" && graph.Axis[graph.Axis.Count - 1] < 0.000001 ? 1e9 : 1.0;
                            writer.Write( (val.AxisValue * graphAxisFactor).ToString(this.m_culture.NumberFormat) + m_fieldSeperator + (val.Value / factor).ToString(this.m_culture.NumberFormat));
                        }
                        else
                        {
                            // If the column has exceeded the row length then 
                            // add a separator and move on
                            writer.Write(m_fieldSeperator);
                        }
					}
					first = false;
				}
				writer.WriteLine();
			}

			writer.Flush();

			// Only a writer this method opened on a file is closed; a passed stream stays open for
			// the caller.
			if( writeToFile )
				writer.Close();
		}

		/// <summary>
		/// Returns the largest value over all points, seeded by the first point. With no points at
		/// all it returns 1.
		/// </summary>
		private double GetNormalizeFactor(ArrayList realGraphs)
		{
			double min = 1;
			double max = 1;
			bool isfirst = true;

			IGraph graph;

			foreach (ResultObject obj in realGraphs)
			{
				graph = (obj.Object as IGraph);

				for (uint i = 0; i < graph.Count; i++)
				{
					if (isfirst)
					{
						min = max = graph[i].Value;
						isfirst = false;
						continue;
					}
					
					min = System.Math.Min(min, graph[i].Value);
					max = System.Math.Max(max, graph[i].Value);
				}
			}
			
			return max;
		}
		#endregion


	}
}
