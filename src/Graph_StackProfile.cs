using System;
using System.Collections.Generic;
using System.Linq;
using CommonDataStructures;
using System.Drawing;

namespace Quantification
{
	/// <summary>
	/// this is the base class for the graph drawn into viewer panes
	/// this stores the values with their axis index
	/// </summary>
	public class Graph_StackProfile : IGraph
	{
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="axis">axis for this graph</param>
		/// <param name="SrcDimension">this is the dimension identifier within the image (x-axis values)</param>
		/// <param name="channel">channel number</param>
		public Graph_StackProfile(Axis_StackProfile axis, EStackProfileDimIdentifier SrcDimension, int channel)
		{
			m_Axis = axis;
			m_SrcDimension = SrcDimension;
			m_Channel = channel;
		}

		#region IGraph Members

		public IAxis Axis
		{
			get
			{
				return m_Axis;
			}
		}

		/// <summary>
		/// this is the internal dimension identifier
		/// relation between image and axis dimensions
		/// </summary>
		public EStackProfileDimIdentifier SrcDimension
		{
			get
			{
				return m_SrcDimension;
			}
		}

		/// <summary>
		/// index into values
		/// </summary>
		public GraphValue this[uint index]
		{
			get
			{
				GraphValue res = new GraphValue();

				// The cast to int throws for an index past the list; Get is the variant that
				// tolerates overflow.
				StackProfileValue val = m_Values[(int)index];
				res.Value = val.MeanValue;
				res.AxisIndex = val.AxisIndex;

				return res;
			}
		}

		public void ResetStatus()
		{
			int iCnt = m_Values.Count;
			// StackProfileValue is copied out of the list, so each reset copy must be written back
			// or the change is lost.
			for (int idx = 0; idx < iCnt; ++idx)
			{
				StackProfileValue val = m_Values[idx];
				// Only the axis index survives the reset; everything else returns to its reset
				// state.
				val.Reset(val.AxisIndex);
				m_Values[idx] = val;
			}
		}

		/// <summary>
		/// unit of this graph
		/// </summary>
		public string Unit
		{
			get
			{
				return this.m_Unit;
			}
			set
			{
				this.m_Unit = value;
			}
		}

		/// <summary>
		/// label of this graph
		/// </summary>
		public string Label
		{
			get
			{
				return this.m_Label;
			}
			set
			{
				this.m_Label = value;
			}
		}

		/// <summary>
		/// maximal count of graph values
		/// </summary>
		public uint Count
		{
			get
			{
				// Count is capped at the axis length, so callers never index past the axis even
				// when more values were added than the axis holds.
				if (m_Values.Count > Axis.Count)
				{
					return Axis.Count;
				}
				return (uint)m_Values.Count;
			}
		}

		/// <summary>
		/// selector state of this graph
		/// </summary>
		public bool Selected
		{
			get
			{
				return this.m_Selected;
			}
			set
			{
				this.m_Selected = value;
			}
		}

		/// <summary>
		/// get the graph values object itselve
		/// </summary>
		/// <param name="index">index of the graph value</param>
		/// <returns>graph value</returns>
		public StackProfileValue Get(UInt32 index)
		{
			// An index past the end returns a fresh value with LastROIState 0 instead of throwing,
			// so callers see it as never calculated.
			if (m_Values.Count <= index)  // faked overflow value
			{
				return new StackProfileValue() { LastROIState = 0 };
			}
			return this.m_Values[(int)index];
		}

		/// <summary>
		/// set the graph values object itselve
		/// </summary>
		/// <param name="value">value to set</param>
		/// <param name="index">index</param>
		public void Set(StackProfileValue value, UInt32 index)
		{
			// The index must already exist; Set never grows the list, use Add for that.
			this.m_Values[(int)index] = value;
		}

		/// <summary>
		/// add new value to graph
		/// </summary>
		/// <param name="value">value</param>
		public void Add(StackProfileValue value)
		{
			this.m_Values.Add(value);
		}

		/// <summary>
		/// do some analysis on valid data
		/// </summary>
		public StackProfileAnalyseResult Analyse()
		{
			StackProfileAnalyseResult res = new StackProfileAnalyseResult();

			res.Reset();

			// Area and ROI pixel count come from the first value only, since they are taken to be
			// the same for every value; pixel count and sum are totalled over all values.
			bool firstValid = true;
			foreach (StackProfileValue val in m_Values)
			{
				if (firstValid)
				{
					res.RoiArea = val.RoiArea;
					res.RoiPixelCount = val.RoiPixelCount;
					firstValid = false;
				}
				res.PixelCount += val.PixelCount;
				res.PixelSum += val.PixelSum;
			}

			res.MeanValue = 0;
			// With no processed pixels the mean stays 0 instead of dividing by zero, e.g. sum 500
			// over 4 pixels gives 125, sum 0 over 0 pixels gives 0.
			if (res.PixelCount > 0)
			{
				res.MeanValue = res.PixelSum / res.PixelCount;
			}

			return res;
		}

		public int ExtraPauseIndex
		{
			get
			{
				// -1 means no extra pause for this graph; the axis pause index only applies if
				// this graph's channel is set in the pause channel mask.
				int idx = -1;
				if (m_Axis.ExtraPause.ChannelMask.Get(m_Channel))
				{
					idx = m_Axis.ExtraPause.Index;
				}
				return idx;
			}
		}

		public PhysicalGraphValue GetPhysValAt(uint Index)
		{
			PhysicalGraphValue res = new PhysicalGraphValue();
			int iValCount = m_Values.Count;
			// An empty graph returns a default value; with values present, Index must be in range
			// or the list access throws.
			if (iValCount > 0)
			{
				StackProfileValue val = m_Values[(int)Index];
				res.Value = val.MeanValue;
				res.AxisValue = m_Axis[val.AxisIndex];
				// Besides the axis's extra pause, a gap is forced whenever the next value is not
				// on a neighbouring axis index, e.g. axis indices 4 then 7 give a distance of 3
				// and break the line.
				res.PauseAfter = (Index == ExtraPauseIndex);

				if (Index < (iValCount - 1))
				{
					StackProfileValue val2 = m_Values[(int)Index + 1];
					// The subtraction is cast to int so a decreasing axis index gives a negative
					// distance instead of a huge unsigned one.
					int axisDist = (int)(val2.AxisIndex - val.AxisIndex);
					res.PauseAfter |= ((axisDist > 1) || (axisDist < -1));
				}
			}
			return res;
		}

		public PointF GetPhysPointFValAt(uint Index)
		{
			// NOTE(Hr): This might not be the best choice, it is too slow ...
			GraphValue gv = this[Index];
			return new PointF((float)Axis[gv.AxisIndex], (float)gv.Value);
		}

		public PhysicalGraphValue GetGraphValueByAxisIndex(uint iAxisIndex)
		{
			PhysicalGraphValue phyGrVal = new PhysicalGraphValue();
			// Linear search; only the first value with a matching axis index is used, and a miss
			// returns a default value without a pause.
			for (uint i = 0; i < m_Values.Count; ++i)
			{
				StackProfileValue val = m_Values[(int)i];
				if (val.AxisIndex == iAxisIndex)
				{
					// copy and return physical values
					phyGrVal.AxisValue = Axis[val.AxisIndex];
					phyGrVal.Value = val.MeanValue;
					// is this the last value
					// (than it may not be pause after)
					if (i < (m_Values.Count - 1))
					{
						// look to the next value
						StackProfileValue nextVal = m_Values[(int)i + 1];
						// next index has the right difference of the axis 
						// no pause needed - break
						if (Math.Abs((int)(nextVal.AxisIndex - val.AxisIndex)) == 1)
						{
							// Neighbouring axis indices (distance exactly 1 either way) keep the
							// line connected.
							break;
						}

						// pause needed - break
						phyGrVal.PauseAfter = true;
					}
					break;
				}
			}
			return phyGrVal;
		}

		public void RemoveAt(uint Index)
		{
			m_Values.RemoveAt((int)Index);
		}
		#endregion

		private Axis_StackProfile m_Axis;
		private EStackProfileDimIdentifier m_SrcDimension;
		private List<StackProfileValue> m_Values = new System.Collections.Generic.List<StackProfileValue>();
		/// <summary>
		/// unit of the graph own values (e.g. GL)
		/// </summary>
		private string m_Unit = "";
		/// <summary>
		/// label of this graph which appears in viewer panes
		/// </summary>
		private string m_Label = "";

		private bool m_Selected = true;

		/// <summary>
		/// index of the channel (-1 for single graphs, if channel mode is enabled, index of a graph per channel in channel mode)
		/// </summary>
		private int m_Channel = -1;
	};

	/// <summary>
	/// this is the table for the graph in a viewer pane (one table per graph)
	/// this stores stat value positions and general table descriptions
	/// </summary>
	class Table_StackProfile : Table
	{
		public Table_StackProfile()
			: base(1)
		{
			// The pixel count and ROI pixel count entries are created with true and the others
			// with false.
			MeanValue = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MeanValue"), false);
			PixelCount = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("SumProcessedPixel"), true);
			PixelSum = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("PixelSum"), false);
			PhysicalLength = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("Length"), false);
			NumberOfFrames = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("FrameCount"), false);
			Variance = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("Variance"), false);
			Standard_Deviation = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("StandardDeviation"), false);
			Average_Deviation = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("AverageDeviation"), false);
			MaxAmplitude = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaxAmplitude"), false);
			PosMax = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaxPosition"), false);
			MinAmplitude = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MinAmplitude"), false);
			PosMin = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MinPosition"), false);
			CenterOfMassPos = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("CenterOfMassPos"), false);
			// ROI pixel count and ROI area share one localized label and differ only in the flag.
			RoiPixelCount = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ROIArea"), true);
			RoiArea = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ROIArea"), false);
		}

		public TableEntry_Common MeanValue;
		public TableEntry_Common PixelCount;
		public TableEntry_Common PixelSum;
		public TableEntry_Common PhysicalLength;
		public TableEntry_Common NumberOfFrames;
		public TableEntry_Common Variance;
		public TableEntry_Common Standard_Deviation;
		public TableEntry_Common Average_Deviation;
		public TableEntry_Common MaxAmplitude;
		public TableEntry_Common MinAmplitude;
		public TableEntry_Common PosMax;
		public TableEntry_Common PosMin;
		public TableEntry_Common CenterOfMassPos;
		public TableEntry_Common RoiPixelCount;
		public TableEntry_Common RoiArea;
	}

	/// <summary>
	/// helper for graph in viewer pane
	/// </summary>
	class StackProfileGraphHolder : IDisposable
	{
		public StackProfileGraphHolder(ResultObject ResultGraph, ResultObject ResultTable)
		{
			m_ResultGraph = ResultGraph;
			m_ResultTable = ResultTable;
		}

		public void SetColor(Color col)
		{
			m_ResultGraph.SetSelectorColor(SelectorName.ROIs, col);
			m_ResultTable.SetSelectorColor(SelectorName.ROIs, col);
		}
		public Graph_StackProfile Graph
		{
			get
			{
				return m_Graph;
			}
			set
			{
				m_Graph = value;
				// Assigning the object to the result is what publishes it, so setting the graph
				// also pushes it to the result.
				m_ResultGraph.Object = m_Graph;
			}
		}

		public Table_StackProfile Table
		{
			get
			{
				return m_Table;
			}
			set
			{
				m_Table = value;
				m_ResultTable.Object = m_Table;
			}
		}

		public void TriggerChange()
		{
			// Reassigning the same objects is used to signal that their contents changed.
			m_ResultGraph.Object = m_Graph;
			if (m_ResultTable != null)
			{
				m_ResultTable.Object = m_Table;
			}
		}


		/// <summary>
		/// Both result objects are disposed and every reference cleared, so the holder must not be
		/// used after Dispose.
		/// </summary>
		public void Dispose()
		{
			if (m_ResultGraph != null)
			{
				m_ResultGraph.Dispose();
			}
			m_ResultGraph = null;
			if (m_ResultTable != null)
			{
				m_ResultTable.Dispose();
			}
			m_ResultTable = null;
			m_Graph = null;
			m_Table = null;
		}

		public int ChannelNumber;
		public string IntensityUnit = "";
		public UInt64 ROIID;
		public UInt64 LastROIState = 0;
		public UInt64 UseCounter = 0;

		private Graph_StackProfile m_Graph = null;
		private Table_StackProfile m_Table = null;
		private ResultObject m_ResultGraph = null;
		private ResultObject m_ResultTable = null;
	};
}
