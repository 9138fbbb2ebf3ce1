/*
 * Keeps a chart's ROI, channel and other-graph selection lists in step with quantification
 * results, and works out the chart's shared x range. A main validator watches the list, sort,
 * dimension and scaling entries and the results. On each change Update copies the user's
 * selections back into the m_Possible* lists, rebuilds those lists from the results' selector
 * values, refreshes the watched entries of other result sets and then rebuilds the min/max graph
 * set. A second validator, recreated on each rebuild, watches only the graphs that feed the range
 * and calls MinMaxUpdate, which writes GlobalChartDimensions. The constructor runs the same steps
 * once, so the entries are filled before the first notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using CommonDataStructures;
using SoftwarePatterns;
using System.Runtime.CompilerServices;

namespace Quantification
{
	#region QuantifyROIChannelValidator

	/// <summary>
	/// Dispose unhooks and releases both validators; until then their update events keep calling
	/// Update and MinMaxUpdate.
	/// </summary>
	public class QuantifyChannnelROIValidator : IDisposable
	{

#region Creation

		/// <param name="QuantifyResults">Results to handle</param>
		public QuantifyChannnelROIValidator(ITSubjectEntry<EQuantifyDisplaySort> ROIChannelSortEntry,
										 ITSubjectEntry<ArrayList> RoiListEntry,
										 ITSubjectEntry<ArrayList> ChannelListEntry,
										 ITSubjectEntry<ArrayList> OtherGraphsListEntry,
										 ITSubjectEntry<GlobalChartDimensions> GlobalChartDimensions,
										 ITSubjectEntry<EAutoScalingType> XAutoScalingTypeEntry,
										 QuantificationResults QuantifyResults,
										 QuantificationResultsCollection AllResults,
										 ITSubjectEntry<int>  LiveImageDataCangendEntry)
		{
			// These three lists are owned here and later handed to the list entries as their
			// values, so an entry and its field can end up sharing one list object.
			m_PossibleChannels = new ArrayList();
			m_PossibleROIs = new ArrayList();
			m_PossibleOtherGraphs = new ArrayList();
			m_QuantifyResults = QuantifyResults;
			m_AllResults = AllResults;

			// The main validator raises Update when any registered entry changes. The live-image
			// entry is only read, never registered, so its value is sampled whenever MinMaxUpdate
			// runs for some other reason.
			m_Validator = SubjectManager.CreateValidator("QuantifyROIChannelValidator");
			m_Validator.UpdateEvent += this.Update;

			m_ROIChannelSortEntry = ROIChannelSortEntry;
			m_RoiListEntry = RoiListEntry;
			m_ChannelListEntry = ChannelListEntry;
			m_OtherGraphsListEntry = OtherGraphsListEntry;
			m_GlobalChartDimensions = GlobalChartDimensions;
			m_XAutoScalingTypeEntry = XAutoScalingTypeEntry;
			m_LiveImageDataCangendEntry = LiveImageDataCangendEntry;

			m_Validator.Register(m_ROIChannelSortEntry);
			m_Validator.Register(m_RoiListEntry);
			m_Validator.Register(m_ChannelListEntry);
			m_Validator.Register(m_OtherGraphsListEntry);
			m_Validator.Register(m_QuantifyResults.SubjectEntry);
			m_Validator.Register(m_GlobalChartDimensions);
			m_Validator.Register(m_XAutoScalingTypeEntry);
            // AllResults may be null; then nothing of the other result sets is watched, and every
            // step that needs it returns early. When it is set, its MainQuantResult must exist,
            // because that result's entry is registered here.
            if (m_AllResults != null)
            {
                m_Validator.Register(m_AllResults.SubjectEntry);
                m_Validator.Register(m_AllResults.MainQuantResult.SubjectEntry);
                m_Validator.Register(m_AllResults.EventMarkers.SubjectEntry);
            }

			// The helper needs the validator, so it is created after it and before
			// CheckOtherSubjectEntries, which is the first to use it.
			m_OtherGraphsHelper = new SubjectEntryListHelper(this.m_Validator);

			// Order matters: the lists are filled from the results before
			// CheckMinMaxOfChannelRoiGraphs reads the ROI and channel entries to pick graphs.
			CheckOtherSubjectEntries();
			UpdatePossibleROIsAndChannels();
			UpdateChannelROISort();
			CheckMinMaxOfChannelRoiGraphs();

			SubjectManager.Update();
		}
		#endregion

#region private Methods
		void UpdateChannelROISort()
		{
			EQuantifyDisplaySort RoiChannelSort = m_ROIChannelSortEntry.Value;
			switch (RoiChannelSort)
			{
				case EQuantifyDisplaySort.eChannnels:
					break;
				case EQuantifyDisplaySort.eROIs:
					break;
				case EQuantifyDisplaySort.eAll:
					break;
			}
		}

		/// <summary>
		/// Collects the subject entries of every result set except this validator's own one,
		/// compared by reference and not by ID. It then hands them to the helper that was built on
		/// the main validator.
		/// </summary>
		protected void CheckOtherSubjectEntries()
		{
            if (m_AllResults == null)
            {
                return;
            }
			// Create entry list of all results but the main quantification results
			ArrayList EntryList = new ArrayList();
			ArrayList OtherGraphsList = m_AllResults.GetExistingQuantificationResultsByOrder();
			foreach (QuantificationResults otherQuantRes in OtherGraphsList)
			{
				if (otherQuantRes != m_QuantifyResults)
				{
					EntryList.Add(otherQuantRes.SubjectEntry);
				}
			}
			m_OtherGraphsHelper.UpdateEntryList(EntryList);
		}

		/// <summary>
		/// Channel/ROI graphs come from the cross product of selected ROIs and selected channels.
		/// For example, 2 selected ROIs and 3 selected channels give 6 Select calls, each with a
		/// two-key selector table. Only results whose object is an IGraph are kept and registered
		/// with the new validator.
		/// </summary>
		protected void CheckMinMaxOfChannelRoiGraphs()
		{
			// The old validator is unhooked first, so graphs that are no longer selected stop
			// raising MinMaxUpdate.
			DisposeMinMaxValidator();

			m_MinMaxValidator = SubjectManager.CreateValidator("QuantifyROIChannelValidator_MinMax");
			m_MinMaxValidator.UpdateEvent += this.MinMaxUpdate;

			// Create data graphs
			m_MinMaxDataGraphs.Clear();
			m_MinMaxOtherDataGraphs.Clear();
			ArrayList RoiList = m_RoiListEntry.Value;
			ArrayList ChannelList = m_ChannelListEntry.Value;
			foreach (ROIChannelInfo ROIInfo in RoiList)
			{
				if (ROIInfo.Selected)
				{
					foreach (ROIChannelInfo ChannelInfo in ChannelList)
					{
						if (ChannelInfo.Selected)
						{
							// Hashtable.Add throws on a duplicate key, so the ROI and channel
							// selector names must differ. UpdateEntries sets them from
							// SelectorName.ROIs and SelectorName.Channels for new infos.
							Hashtable SelectorValues = new Hashtable();
							SelectorValues.Add(ROIInfo.SelectorName, ROIInfo.name);
							SelectorValues.Add(ChannelInfo.SelectorName, ChannelInfo.name);

							ArrayList SelectedResults = m_QuantifyResults.Select(SelectorValues, "");
							foreach (ResultObject SelectedRes in SelectedResults)
							{
								if (SelectedRes.Object is IGraph)
								{
									m_MinMaxDataGraphs.Add(SelectedRes);
									m_MinMaxValidator.Register(SelectedRes.SubjectEntry);
								}
							}
						}
					}
				}
			}

			// Create others graphs
            if (m_AllResults == null)
            {
                return;
            }
			// Every IGraph of every other result set feeds the range, whether or not it is
			// selected in the other-graphs list.
			ArrayList OtherQuantificationResults = m_AllResults.GetExistingQuantificationResultsByOrder();
			foreach (QuantificationResults otherQuantRes in OtherQuantificationResults)
			{
				if (otherQuantRes != m_QuantifyResults)
				{
					ArrayList Results = otherQuantRes.GetAllResultObjects();
					foreach (ResultObject Res in Results)
					{
						if (Res.Object is IGraph)
						{
							m_MinMaxOtherDataGraphs.Add(Res);
							m_MinMaxValidator.Register(Res.SubjectEntry);
						}
					}
				}
			}
		}

		void UpdatePossibleROIs()
		{
			UpdateEntries(m_RoiListEntry, m_PossibleROIs, SelectorName.ROIs);
		}

		void UpdatePossibleChannels()
		{
			UpdateEntries(m_ChannelListEntry, m_PossibleChannels, SelectorName.Channels);
		}

		/// <summary>
		/// Rebuilds m_PossibleOtherGraphs from every IGraph of every result set whose ID is not the
		/// main one. An existing info is reused by key so its Selection survives, and new keys
		/// start selected (Selection 1). A key seen twice in one pass, whether reused or new, is
		/// added only once.
		/// </summary>
		void UpdatePossibleOtherGraphs()
		{
            if (m_AllResults == null)
            {
                return;
            }

			// Create Temp Hashtable with old entries
			Hashtable OldOtherGraphsList = new Hashtable();
			Hashtable NewOtherGraphList = new Hashtable();
			// When the old list holds duplicate names, the first info wins.
			foreach (ROIChannelInfo OtherGraphInfo in m_PossibleOtherGraphs)
			{
				if (!OldOtherGraphsList.Contains(OtherGraphInfo.name))
				{
					OldOtherGraphsList.Add(OtherGraphInfo.name, OtherGraphInfo);
				}
			}
			m_PossibleOtherGraphs.Clear();

            ArrayList OtherGraphsList = m_AllResults.GetExistingQuantificationResults();
            foreach (IQuantificationResults otherQuantRes in OtherGraphsList)
            {
                if (otherQuantRes.ID != m_AllResults.MainQuantResultID)
                {
                    ArrayList Results = otherQuantRes.GetAllResultObjects();
                    foreach (ResultObject Res in Results)
                    {
                        if (Res.Object is IGraph)
                        {
                            // Only the first selector of the result set names the graph. For
                            // example, selector "Ratio" and result "Mean" give key "Ratio_Mean"
                            // and text "Ratio". For the Channels, ROIs and Data selectors the text
                            // is the full key instead.
                            string selector = (string)otherQuantRes.Selectors[0];
                            string Key = selector + "_" + Res.Name;
                            string Text = selector;


							if (selector.CompareTo(Quantification.SelectorName.Channels) == 0
							||  selector.CompareTo(Quantification.SelectorName.ROIs) == 0
							||  selector.CompareTo(Quantification.SelectorName.Data) == 0)
                            {
                                Text = Key; // no text needed for graphs of ROIs or CHannels
                            }

                            // Add graph entry if it never existed
                            if (OldOtherGraphsList.Contains(Key))
                            {
                                ROIChannelInfo Info = (ROIChannelInfo)OldOtherGraphsList[Key];
								// The colour is taken from the result again, while the Selection
								// and other settings of the reused info stay as they were.
								Info.Color = Res.GetSelectorColor(selector);
                                m_PossibleOtherGraphs.Add(Info);
                                OldOtherGraphsList.Remove(Key);
                                NewOtherGraphList.Add(Key, null);
                            }
                            else if (!NewOtherGraphList.Contains(Key))
                            {
                                ROIChannelInfo NewInfo = new ROIChannelInfo();
                                NewInfo.SelectorName = selector;
                                NewInfo.name = Key;
                                NewInfo.Text = Text;
								NewInfo.Color = Res.GetSelectorColor(selector);
                                NewInfo.Selection = 1;
                                m_PossibleOtherGraphs.Add(NewInfo);
                                NewOtherGraphList.Add(Key, null);
                            }
                        }
                    }
                }
            }

			// The entry is always set, and always to the field's own list, so entry and field hold
			// the same object until another list is assigned to the entry.
			m_OtherGraphsListEntry.Value = m_PossibleOtherGraphs;
		}

		/// <summary>
		/// Adjusts the given quantificationresults list by removing all expired entries and adding new ones. 
		/// </summary>
        void UpdateEntries(ITSubjectEntry<ArrayList> Entry, ArrayList ROIChannelList, string SelectorName)
		{
			// Builds the new list for one selector from the values that m_QuantifyResults offers
			// for it, in that order. An old info is reused by name so its Selection survives; new
			// ones start at Selection 1, and values no longer offered are dropped. Old infos are
			// indexed by name, and Hashtable.Add throws if two share a name.
			Hashtable OldGoneInvisibleInfos = new Hashtable();
			// A copy, because the entry may hold ROIChannelList itself, which is refilled below.
			ArrayList CurrentList = (ArrayList)Entry.Value.Clone();
			foreach (ROIChannelInfo Info in ROIChannelList)
			{
				OldGoneInvisibleInfos.Add(Info.name, Info);
			}
			//Now move the same entries to the new list and removed the identified entries from the 
			ROIChannelList.Clear();
			ArrayList SelectorValues = m_QuantifyResults.GetSelectorPossibilities(SelectorName);

            // Iterate over sub results
            IEnumerable<ResultObject> subResultsRes = null;
            // With the collection present, colours come from the main result set, found by ID.
            // subResultsRes is a deferred Where query, so it is run again for each selector value
            // below.
            if (m_AllResults != null)
            {
                ArrayList OtherQuantificationResults = m_AllResults.GetExistingQuantificationResults();
                QuantificationResults mainQR = null;
                foreach (QuantificationResults theQuantRes in OtherQuantificationResults)
                {
                    if (theQuantRes.ID == m_AllResults.MainQuantResultID)
                    {
                        mainQR = theQuantRes;
                        break;
                    }
                }
                subResultsRes = mainQR.GetAllResultObjects().Cast<ResultObject>().Where(res => res.Object is IGraph);
            }

            foreach (string SelectorValue in SelectorValues)
            {
                ROIChannelInfo NewInfo = null;
                if (OldGoneInvisibleInfos.Contains(SelectorValue))
                {
                    NewInfo = (ROIChannelInfo)OldGoneInvisibleInfos[SelectorValue];
                    OldGoneInvisibleInfos.Remove(SelectorValue);
                }
                else
                {
                    NewInfo = new ROIChannelInfo();
                    NewInfo.SelectorName = SelectorName;
                    NewInfo.name = SelectorValue;
                    NewInfo.Selection = 1;
                }
                if (NewInfo != null)
                {
                    // Try to find a result using the new info
                    if (subResultsRes != null)
                    {
                        ResultObject foundRes = null;
                        // The first graph whose selector map gives this value for this selector
                        // supplies the colour. With no match, a reused info keeps its previous
                        // colour and a new one gets none.
                        foreach (ResultObject res in subResultsRes)
                        {
                            if ( res.SelectorMap.Contains(SelectorName) && 
                                (string)res.SelectorMap[SelectorName] == SelectorValue)
                            {
                                foundRes = res;
                                break;
                            }
                        }

                        if (foundRes != null)
                        {
                            NewInfo.Color = foundRes.GetSelectorColor(SelectorName);
                        }
                    }
                    ROIChannelList.Add(NewInfo);
                }
            }
            SelectorValues.Clear();

            // Entry.Value is assigned only when the content differs from the copy taken at the
            // start, so an unchanged list is not written back to the entry.
            bool TheSame = ROIChannelInfo.ContainsSameInfos(CurrentList, ROIChannelList);
			if (!TheSame)
			{
				Entry.Value = ROIChannelList;
			}
		}

		void UpdatePossibleROIsAndChannels()
		{
			UpdatePossibleChannels();
			UpdatePossibleROIs();
			UpdatePossibleOtherGraphs();
		}

		/// <summary>
		/// Copies the infos from the ROI entry back into m_PossibleROIs, position by position, so
		/// the next UpdateEntries reuses the user's Selection. If the counts differ the lists are
		/// not aligned and nothing is copied. If the entry already holds m_PossibleROIs, the copy
		/// changes nothing.
		/// </summary>
		void UpdateROISelection()
		{
			ArrayList ROIChannelList = m_RoiListEntry.Value;
			// Set ROI Selection based on ROI List Control
			if (ROIChannelList.Count == m_PossibleROIs.Count)
			{
				for (int i = 0; i < ROIChannelList.Count; i++)
				{
					ROIChannelInfo Info = (ROIChannelInfo)ROIChannelList[i];
					m_PossibleROIs[i] = Info;
				}
			}
		}

		/// <summary>
		/// Same as UpdateROISelection, for the channel list.
		/// </summary>
		void UpdateChannelSelection()
		{
			ArrayList ROIChannelList = m_ChannelListEntry.Value;
			// Set Channel Selection based on Channel List Control
			if (ROIChannelList.Count == m_PossibleChannels.Count)
			{
				for (int i = 0; i < ROIChannelList.Count; i++)
				{
					ROIChannelInfo Info = (ROIChannelInfo)ROIChannelList[i];
					m_PossibleChannels[i] = Info;
				}
			}
		}

		/// <summary>
		/// Same as UpdateROISelection, for the other-graphs list.
		/// </summary>
		void UpdateOtherGraphsSelection()
		{
			ArrayList ROIChannelList = m_OtherGraphsListEntry.Value;
			// Set other graphs Selection based on other graphs List Control
			if (ROIChannelList.Count == m_PossibleOtherGraphs.Count)
			{
				for (int i = 0; i < ROIChannelList.Count; i++)
				{
					ROIChannelInfo Info = (ROIChannelInfo)ROIChannelList[i];
					m_PossibleOtherGraphs[i] = Info;
				}
			}
		}

		/// <summary>
		/// Works out the x range over all watched graphs and merges it with the current view. Each
		/// graph's range is its axis min..max in either order, but the lower end is replaced by the
		/// first point's x when the graph has points: an axis of 100..0 with a first point at 5
		/// gives 5..100. The first graph seeds fMin and fMax, later ones only widen them, and with
		/// no graphs both stay 0.
		/// </summary>
		void MinMaxUpdate(object source, EventArgs e)
		{
			try
			{
				double fMin = 0;
				double fMax = 0;
				bool bFirstRun = true;
				string XUnit = "";
				bool bIsFilledWithPoints = false;
				foreach (ResultObject SelectedRes in m_MinMaxDataGraphs)
				{
					IGraph Graph = SelectedRes.Object as IGraph;
					if (Graph != null)
					{
						// XUnit ends as the unit of the last channel/ROI graph; other graphs
						// supply it only when none of those did.
						XUnit = Graph.Axis.Unit;
						double fLocalMin = Math.Min(Graph.Axis.Min, Graph.Axis.Max);
						double fLocalMax = Math.Max(Graph.Axis.Min, Graph.Axis.Max);
						if (Graph.Count > 0)
						{
							bIsFilledWithPoints = true;
							fLocalMin = Graph.GetPhysValAt(0).AxisValue;
						}

						if (bFirstRun)
						{
							fMin = fLocalMin;
							fMax = fLocalMax;
							bFirstRun = false;
						}
						else
						{
							fMin = Math.Min(fMin, fLocalMin);
							fMax = Math.Max(fMax, fLocalMax);
						}
					}
				}

				// Search for max and min x values
				foreach (ResultObject OtherRes in m_MinMaxOtherDataGraphs)
				{
					IGraph Graph = OtherRes.Object as IGraph;
					if (Graph != null)
					{
						if (XUnit.Length == 0)
						{
							XUnit = Graph.Axis.Unit;
						}
						double fLocalMin = Math.Min(Graph.Axis.Min, Graph.Axis.Max);
						double fLocalMax = Math.Max(Graph.Axis.Min, Graph.Axis.Max);
						if (Graph.Count > 0)
						{
							bIsFilledWithPoints = true;
							fLocalMin = Graph.GetPhysValAt(0).AxisValue;
						}

						if (bFirstRun)
						{
							fMin = fLocalMin;
							fMax = fLocalMax;
							bFirstRun = false;
						}
						else
						{
							fMin = Math.Min(fMin, fLocalMin);
							fMax = Math.Max(fMax, fLocalMax);
						}
					}
				}

				// Get old values
				GlobalChartDimensions ChartDimensions = m_GlobalChartDimensions.Value;
				// Both flags use the old dimensions. bWasZoomed is true when the view reached or
				// passed the old right end. bHasGlobalDimsChanged is true when a non-zero old
				// right end lies left of the new fMax, that is, when the data grew to the right.
				bool bWasZoomed = ChartDimensions.ViewXMax >= ChartDimensions.GlobalXMax;
				bool bHasGlobalDimsChanged = ChartDimensions.GlobalXMax != 0 && ChartDimensions.GlobalXMax < fMax;

				// set new values
				bool bAddTimePortion = false;
				// For a time axis, the first ten event markers and their extra time stamps may
				// also widen the range. For example, if the graphs end at 30 and an event lies at
				// 40, fMax becomes 40 and then 42 after the added twentieth.
				if (XUnit.CompareTo("s") == 0)
				{
					// Search for min and max time to Marker values and use them for scaling (only the first ten events).
					if (m_AllResults != null)
					{
						for (int i = 0; ((i < m_AllResults.EventMarkers.Events.Count) && (i < 10)); ++i)
						{
							AcquisitionEvent EventMarker = m_AllResults.EventMarkers.Events[i];
							if (EventMarker.RelativeTime < fMin)
							{
								fMin = EventMarker.RelativeTime;
							}

							if (EventMarker.RelativeTime > fMax)
							{
								bAddTimePortion = true;
								fMax = EventMarker.RelativeTime;
							}

							foreach (AcquisitionEvent.TimeInfo Info in EventMarker.ExtraTimeStamps)
							{
								if (Info.RelativeTime < fMin)
								{
									fMin = Info.RelativeTime;
								}

								if (Info.RelativeTime > fMax)
								{
									bAddTimePortion = true;
									fMax = Info.RelativeTime;
								}
							}
						}
					}
				}
				if (bAddTimePortion)
				{
					fMax += fMax / 20;
				}
				ChartDimensions.GlobalXMax = fMax;
				ChartDimensions.GlobalXMin = fMin;

				bool bIsNewXUnit = false;
				bool bIsLiveImage = false;
				// A unit counts as new only when some graph has points, so empty graphs don't
				// replace the remembered unit.
				if (XUnit.CompareTo(m_LastCheckedUnit) != 0)
				{
					if (bIsFilledWithPoints)
					{
						m_LastCheckedUnit = XUnit;
						bIsNewXUnit = true;
					}
				}
				ChartDimensions.XUnit = XUnit;
				// Without the entry the last value is used, so bIsLiveImage stays false. A higher
				// counter with points present marks new live data and is remembered.
				int iLiveImageDataChanged = (m_LiveImageDataCangendEntry != null ? m_LiveImageDataCangendEntry.Value : m_iLastLiveImage);
				if (iLiveImageDataChanged > m_iLastLiveImage)
				{
					if (bIsFilledWithPoints == true)
					{
						bIsLiveImage = true;
						m_iLastLiveImage = iLiveImageDataChanged;
					}
				}
				// Full autoscaling or a new unit resets the view to the whole range. Otherwise,
				// without new live data, the global range is widened to cover the current view,
				// unless both new ends are 0. With new live data the view is only clipped to the
				// range, and only when it was not following a grown right end; a view start beyond
				// the global maximum resets to the global minimum.
				EAutoScalingType XAutoScalingType = m_XAutoScalingTypeEntry.Value;
            
				// Check if bounds have to be reseted
				if ( (XAutoScalingType == EAutoScalingType.eScaling) || bIsNewXUnit)
				{
					ChartDimensions.ViewXMax = ChartDimensions.GlobalXMax;
					ChartDimensions.ViewXMin = ChartDimensions.GlobalXMin;
				}
				else if (!bIsLiveImage)
				{
					if ((fMax != 0) || (fMin !=0))
					{
						ChartDimensions.GlobalXMax = Math.Max(fMax, ChartDimensions.ViewXMax);
						ChartDimensions.GlobalXMin = Math.Min(fMin, ChartDimensions.ViewXMin);
					}
				}
				// Adjust the ends of the view if graph data not in range
				else if ((!bWasZoomed || !bHasGlobalDimsChanged))
				{
					if (ChartDimensions.ViewXMax > ChartDimensions.GlobalXMax)
					{
						ChartDimensions.ViewXMax = ChartDimensions.GlobalXMax;
					}
					if (ChartDimensions.ViewXMin > ChartDimensions.GlobalXMax)
					{
						ChartDimensions.ViewXMin = ChartDimensions.GlobalXMin;
					}
				}

				// Right bar shall always be within the graph data (needed for check below)
				// Keep ViewXMax and ViewXMin bounds in check if inconsistent
				if (ChartDimensions.ViewXMax < ChartDimensions.GlobalXMin)
				{
					// A view lying wholly left of the data is treated like a followed view, so the
					// step below pulls it back.
					bWasZoomed = true;
					bHasGlobalDimsChanged = true;
				}
				// Following keeps the view's width and moves its right end to the new global
				// maximum: a view of 10..30 with a new maximum of 50 becomes 30..50. A width of 0
				// or less is left alone.
				if (bWasZoomed == true)
				{
					if (bHasGlobalDimsChanged == true)
					{
						double ViewRange = ChartDimensions.ViewXMax - ChartDimensions.ViewXMin;

						if (ViewRange > 0)
						{
							ChartDimensions.ViewXMax = ChartDimensions.GlobalXMax;
							ChartDimensions.ViewXMin = (ChartDimensions.ViewXMax - ViewRange);
						}
					}
				}

				// update the times 
				m_GlobalChartDimensions.Value = ChartDimensions;
				SubjectManager.Update();
			}
			catch (Exception Ex)
			{
				// Any exception is written to the debug trace and swallowed. An exception before
				// the final assignment leaves the dimensions entry unassigned.
				SoftwarePatterns.DebugTracer Tracer = new SoftwarePatterns.DebugTracer();
				Tracer.Write(Ex);
				Tracer.Trace();
			}
		}

		/// <summary>
		/// Handles a change in any entry of the main validator. A change in the ROI or channel list
		/// copies both lists' infos back, so Selection set in the controls survives the rebuild
		/// that a results change triggers next. With the collection present, the other-graphs list
		/// is rebuilt on every call.
		/// </summary>
		void Update(object source, EventArgs e)
		{
			// Monitor the quantification results
			m_Validator.HasEntryChanged(m_QuantifyResults.SubjectEntry);

// Check for Sort option change
			if (m_Validator.HasEntryChanged(m_ROIChannelSortEntry))
			{
				UpdateChannelROISort();
			}

// Check for ROI list view change
			if (m_Validator.HasEntryChanged(m_RoiListEntry))
			{
				UpdateROISelection();
				UpdateChannelSelection();
			}

// Check for Channel list view change
			if (m_Validator.HasEntryChanged(m_ChannelListEntry))
			{
				UpdateChannelSelection();
				UpdateROISelection();
			}
			
// Check for Other list view change
			if (m_Validator.HasEntryChanged(m_OtherGraphsListEntry))
			{
				UpdateOtherGraphsSelection();
			}

// Check for qunatification results changed
			if (m_Validator.HasEntryChanged(m_QuantifyResults.SubjectEntry))
			{
				UpdatePossibleROIsAndChannels();
			}

// Check global subject entry changes
            if (m_AllResults != null)
            {
                bool GlobalChanged = m_Validator.HasEntryChanged(m_AllResults.SubjectEntry);
                if (GlobalChanged)
                {
                    // Copying the selection back before the rebuild keeps the user's choices for
                    // graphs that still exist.
                    UpdateOtherGraphsSelection();
                    CheckOtherSubjectEntries();
                }
                UpdatePossibleOtherGraphs();
            }

			// Rebuilds the min/max graph set on every update, so that graphs which were selected
			// or added are watched, and works out the range at once: registering does not notify.
			CheckMinMaxOfChannelRoiGraphs();
			MinMaxUpdate(this, EventArgs.Empty);
		}

		void DisposeMinMaxValidator()
		{
			if (m_MinMaxValidator != null)
			{
				m_MinMaxValidator.UpdateEvent -= this.MinMaxUpdate;
				m_MinMaxValidator.Dispose();
				m_MinMaxValidator = null;
			}
		}

		/// <summary>
		/// Releases the main validator and the min/max validator.
		/// </summary>
		public void Dispose()
		{
			// Dispose can be called more than once, because each validator is released once and
			// its field is then set to null.
			if (m_Validator != null)
			{
				m_Validator.UpdateEvent -= this.Update;
				m_Validator.Dispose();
				m_Validator = null;
			}
			DisposeMinMaxValidator();
		}

#endregion

#region private members


		/// <summary>
		/// The unit last seen with data. It starts empty, so the first unit with points counts as
		/// new and resets the view.
		/// </summary>
		string m_LastCheckedUnit = "";

		IValidator m_Validator;
		IValidator m_MinMaxValidator;

		ITSubjectEntry<EQuantifyDisplaySort> m_ROIChannelSortEntry;

		ITSubjectEntry<ArrayList> m_RoiListEntry;
		ITSubjectEntry<ArrayList> m_ChannelListEntry;
		ITSubjectEntry<ArrayList> m_OtherGraphsListEntry;
		ITSubjectEntry<GlobalChartDimensions> m_GlobalChartDimensions;
		ITSubjectEntry<EAutoScalingType> m_XAutoScalingTypeEntry;
        /// <summary>
        /// Graphs watched by the min/max validator; both lists are rebuilt together with it.
        /// </summary>
        ArrayList m_MinMaxDataGraphs = new ArrayList();
		ArrayList m_MinMaxOtherDataGraphs = new ArrayList();

		ITSubjectEntry<int> m_LiveImageDataCangendEntry;

		QuantificationResults m_QuantifyResults;
        QuantificationResultsCollection m_AllResults;
		
		SubjectEntryListHelper m_OtherGraphsHelper;
		ArrayList m_PossibleChannels;	// List of ROIChannelInfo 's gets filled based on possible channels of quantification results
		ArrayList m_PossibleROIs;		// List of ROIChannelInfo 's gets filled based on possible roi channels of quantification results
		ArrayList m_PossibleOtherGraphs;    // List of ROIChannelInfo 's gets filled based on possible other graphs channels of all results

		/// <summary>
		/// The last live-image counter acted on. It starts at 0, so only a positive counter can
		/// mark new live data.
		/// </summary>
		int m_iLastLiveImage;

#endregion

#region Properties
		
		public string Name
		{
			get;
			set;
		}
#endregion
	}

#endregion
}
