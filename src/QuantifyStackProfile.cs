/*
 * Drives a stack profile calculation: results grouped by channel and ROI, a CalculatorStackProfile
 * that fills them, and the array of dimensions a profile can run along. A work-dimension validator
 * reacts to changes of the viewer input, the working dimension, the acquisition's current image
 * and the calculation-enabled entry. It enables offline calculation only when the viewer is not
 * showing the image being acquired, rebuilds the dimension array from the input images'
 * descriptions, keeps the working dimension inside that array and creates or drops the event
 * marker manager. A dimension filter, replaceable by a subclass after construction, decides which
 * dimensions appear. The calculator is gated by the offline flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using SoftwarePatterns;

using CommonDataStructures;
using LMSDataContainerWrapper;

using LAS.UI.Messaging.Interfaces;

using ResLibrary.ViewModel;

namespace Quantification
{
	public class QuantifyStackProfile : QuantifyBase
	{
		public System.Collections.SortedList StackProfileCalculationObservers
		{
			get { return m_StackProfileCalculationObservers; }
		}
		public ITSubjectEntryReadOnly<int> CurrentImage
		{
			get { return m_ResourceInfo.ViewerCurrentImage; }
		}
		public ITSubjectEntryReadOnly<DimensionVector<ulong>> ViewerDimPositions
		{
			get { return m_ResourceInfo.ViewerDimPositions; }
		}
		public ITSubjectEntry<ObjectChangeDescription> ROISet
		{
			get { return m_ResourceInfo.ROISetEntry; }
		}
		protected ITSubjectEntry<EStackProfileDimIdentifier[]> StackDimensionArray
		{
			get { return m_StackDimensionArray; }
		}
		protected ITSubjectEntry<EStackProfileDimIdentifier> WorkingStackDimension
		{
			get { return m_WorkingStackDimension; }
		}
		public QuantificationResults ROIChannelResults
		{
			get { return m_Calculator.Results; }
		}
		public override CalculatorBase Calculator
		{
			get { return m_Calculator; }
		}


		protected System.Collections.SortedList m_StackProfileCalculationObservers = new SortedList();
		private CalculatorStackProfile m_Calculator = null;
		private IValidator m_WorkDimValidator = null;
		private IValidator m_CalculationValidator = null;
		protected ITSubjectEntry<EStackProfileDimIdentifier[]> m_StackDimensionArray = null;
		protected ITSubjectEntry<EStackProfileDimIdentifier> m_WorkingStackDimension = null;
		private ITSubjectEntryReadOnly<uint> m_AcquisitionCurrentDCImageID = null;
		private ITSubjectEntry<bool> m_OfflineCalcEnabled;
		/// <summary>
		/// Decides which dimensions SetStackDimensionArray offers; logical T is appended without
		/// asking it.
		/// </summary>
		protected IQuantifyStackProfileDimFilter m_DimFilter = null;
		private QuantifyEventMarkerManager m_EventMarkerManager = null;


		public QuantifyStackProfile(CalculatorSourceData ResourceInfo, IQuantifyStackProfileDimFilter DimFilter, ITSubjectEntryReadOnly<uint> AcquisitionCurrentDCImageID, ITSubjectEntry<EStackProfileDimIdentifier[]> stackDimensionArray, ITSubjectEntry<EStackProfileDimIdentifier> workingStackDimension, IMessageNotificator messageNotificator)
			: base(ResourceInfo, "QuantifyStackProfile")
		{
			// A null filter means every dimension is allowed.
			if (DimFilter == null)
				DimFilter = new QuantifyStackProfileDimFilter_All();

			m_DimFilter = DimFilter;
			m_StackDimensionArray = stackDimensionArray;
			m_WorkingStackDimension = workingStackDimension;

			// Starts false; OnUpdateWorkDimValidator sets it true whenever the viewer shows an
			// image other than the one being acquired.
			m_OfflineCalcEnabled = m_Subject.CreateEntry<bool>("OfflineCalcEnabled", false);
			m_OfflineCalcEnabled.TraceChangesInLogFile = true;

			m_AcquisitionCurrentDCImageID = AcquisitionCurrentDCImageID;

			m_EventMarkerManager = new QuantifyEventMarkerManager(m_ResultsCollection);

			ArrayList gtNames = new ArrayList();
			gtNames.Add(SelectorName.Channels);
			gtNames.Add(SelectorName.ROIs);
			// The calculator's results are keyed by channel and ROI selectors and carry the name
			// subclasses select calculated profiles by.
			QuantificationResults results = m_ResultsCollection.CreateQuantificationResults(gtNames);
			results.Name = CalculatorStackProfile.CalculatorResultName;

			m_WorkDimValidator = SubjectManager.CreateValidator("QuantifyStackProfileWorkDimValidator");
			m_WorkDimValidator.UpdateEvent += new ObserverUpdateHandler(OnUpdateWorkDimValidator);
			m_WorkDimValidator.Priority -= 1;
			// Registered before the calculation-enabled entry is replaced below, so this validator
			// watches the entry that was passed in, not the offline flag.
			m_WorkDimValidator.Register(m_ResourceInfo.ViewerInputElementID);
			m_WorkDimValidator.Register(m_WorkingStackDimension);
			m_WorkDimValidator.Register(m_AcquisitionCurrentDCImageID);
			if (m_ResourceInfo.CalculationEnabledEntry != null)
			{
				m_WorkDimValidator.Register(m_ResourceInfo.CalculationEnabledEntry);
			}

			m_CalculationValidator = SubjectManager.CreateValidator("QuantifyStackProfileCalcValidator");
			m_CalculationValidator.UpdateEvent += new ObserverUpdateHandler(OnValidateCalculationResults);
			m_CalculationValidator.Register(m_ResourceInfo.ViewerInputElementID);
			m_CalculationValidator.Register(m_ResultsCollection.SubjectEntry);
			m_CalculationValidator.Register(m_ResultsCollection.MainQuantResult.SubjectEntry);
			m_CalculationValidator.Register(ROISet);

			CalculatorSourceData resInfo = m_ResourceInfo;
			// The calculator gets the offline flag as its calculation-enabled entry instead of the
			// supplied one.
			resInfo.CalculationEnabledEntry = m_OfflineCalcEnabled;

			m_Calculator = new CalculatorStackProfile(resInfo, results, m_WorkingStackDimension, messageNotificator, PreventUpdate);
			m_Calculator.PositionMarkers = m_ResultsCollection.PositionMarkers;
		}

		public static string GetDimensionTagFor(EStackProfileDimIdentifier DimensionID)
		{
			// Three identifiers get localized labels here; all others are delegated to
			// DMDimensionDescription.
			if (DimensionID == EStackProfileDimIdentifier.eDim_LogicalChannel)
			{
				return LanguageService.Instance.GetLocalizedString("ID_QuantificationStackProfileDimID_LogicalChannel");
			}
			else if (DimensionID == EStackProfileDimIdentifier.eDim_lines)
			{
				return LanguageService.Instance.GetLocalizedString("ID_QuantificationStackProfileDimID_Lines");
			}
			else if (DimensionID == EStackProfileDimIdentifier.eDim_LogicalT)
			{
				return LanguageService.Instance.GetLocalizedString("ID_QuantificationStackProfileDimID_LogicalT");
			}
			else
				return DMDimensionDescription.GetDimensionTagFor(DimensionID);
		}

		public override void Dispose()
		{
			// Validators are unsubscribed before disposal, after the calculator is gone.
			m_Calculator.Dispose();

			if (m_WorkDimValidator != null)
			{
				m_WorkDimValidator.UpdateEvent -= new ObserverUpdateHandler(OnUpdateWorkDimValidator);
				m_WorkDimValidator.Dispose();
				m_WorkDimValidator = null;
			}

			if (m_CalculationValidator != null)
			{
				m_CalculationValidator.UpdateEvent -= new ObserverUpdateHandler(OnValidateCalculationResults);
				m_CalculationValidator.Dispose();
				m_CalculationValidator = null;
			}

			if (m_EventMarkerManager != null)
				m_EventMarkerManager.Dispose();
			m_EventMarkerManager = null;

			base.Dispose();
		}

		public void SetStackDimensionArray()
		{
			// Collects per image the dimensions after the first two, keeps those common to all
			// images, trims single-element ones for a single image, filters them, appends logical
			// channel, logical T and lines where they apply, and writes the array only if it
			// differs. Any exception is traced and leaves the array as it was.
			try
			{
				// Input (Node) image are stored in a list and they all share the same ID
				int ID = m_ResourceInfo.ViewerInputElementID.Value;
				List<CommonDataStructures.DCNode> inputList = ExperimentManager.CreateInputList(ID, typeof(DMImage), false);


				// Get Dimensions count without (x, y and lambda), by image
				List<Dictionary<EDimIdentifier, UInt64>> imgListDimLenth = new List<Dictionary<EDimIdentifier, UInt64>>();

				foreach (CommonDataStructures.DCNode node in inputList)
				{
					Dictionary<EDimIdentifier, UInt64> imgDims = new Dictionary<EDimIdentifier, UInt64>();
					DMImageDescription descrNd = node.ImageDescription;

					// for a "surface" image we may to add some dims implicitely to set the profile working range
					if (descrNd.NumberOfDimensions == 1)
					{
						// NOP!
					}
					else if (descrNd.NumberOfDimensions < 3)
					{
						// A single 2-D image gets a length-1 T when it lacks one, and an X-T image
						// a length-1 NA as well; the loop then ends.
						if (inputList.Count == 1)
						{
							if (!descrNd.HasDimension(EDimIdentifier.EDimT))
								imgDims.Add(EDimIdentifier.EDimT, 1);
							if (descrNd.NumberOfDimensions == 2 && descrNd.HasDimension(EDimIdentifier.EDimX) && descrNd.HasDimension(EDimIdentifier.EDimT))
								imgDims.Add(EDimIdentifier.EDimNA, 1);
							imgListDimLenth.Add(imgDims);

							break; // single image, single slice => no time but fake time dim
						}
						else
						{
							// With several images, any 2-D image empties the list, so only the
							// appended identifiers remain.
							imgListDimLenth.Clear();
							break; // multiple slices => no time axis!
						}
					}
					else // more than 2 dims
					{
						// HACK retrieve OCM_LogT, LogChannel and ObjectUV only from 1st image
						if (imgListDimLenth.Count == 0)
						{
							for (int i = 2; i < descrNd.NumberOfDimensions; i++)
							{
								DMDimensionDescription dimDescr = descrNd.GetDimDescription(i);

								if (inputList.Count <= 1
									|| dimDescr.DimID == EDimIdentifier.EDimT
									|| dimDescr.DimID == EDimIdentifier.EDimNA
									)
									if (!imgDims.ContainsKey(dimDescr.DimID))
										imgDims.Add(dimDescr.DimID, dimDescr.NumberOfElements);
							}
							imgListDimLenth.Add(imgDims);
						}
						// HACK retrieve OCM_LogT from all images
						else
						{
							// Later images add only their first T, so with several images only T
							// can pass FilterCommonDimensions.
							for (int i = 2; i < descrNd.NumberOfDimensions; i++)
							{
								DMDimensionDescription dimDescr = descrNd.GetDimDescription(i);
								if (dimDescr.DimID == EDimIdentifier.EDimT
										&& !imgDims.ContainsKey(dimDescr.DimID))
								{
									imgDims.Add(dimDescr.DimID, dimDescr.NumberOfElements);
									break;
								}
							}
							imgListDimLenth.Add(imgDims);
						}

						if (imgListDimLenth.Count == 0) // HACK we had to break ... so clear!
							break;
					}
				}

				// A first image {T:10} and a second {T:5} give {T:10}, since the length comes from
				// the first dictionary holding the dimension.
				Dictionary<EDimIdentifier, UInt64> dcDims = FilterCommonDimensions(imgListDimLenth);

				// "fake" T if single image with a single slice
				if (inputList.Count == 1)
				{
					ArrayList toSuppress = new ArrayList();
					foreach (KeyValuePair<EDimIdentifier, UInt64> dim in dcDims)
					{
						UInt64 val = dim.Value;
						if (val <= 1)
							toSuppress.Add(dim.Key);
					}
					foreach (EDimIdentifier toSup in toSuppress)
					{
						if (dcDims.Count <= 1)
							break;

						dcDims.Remove(toSup);
					}
				}

				ArrayList stackProfileDims = new ArrayList();
				foreach (EDimIdentifier key in dcDims.Keys)
				{
					// The cast keeps the underlying number, so each image dimension maps to the
					// profile identifier with the same value.
					EStackProfileDimIdentifier profileDim = (EStackProfileDimIdentifier)key;
					if (m_DimFilter.CheckDim(profileDim))
						stackProfileDims.Add(profileDim);
				}

				// For a single input with more than one channel, logical channel is offered if the
				// filter allows it.
				if (inputList.Count == 1 && m_DimFilter.CheckDim(EStackProfileDimIdentifier.eDim_LogicalChannel))
				{
					CommonDataStructures.DCNode node = inputList[0];
					DMImageDescription descrNd = node.ImageDescription;
					// The iD_LogChannel dimension is always available also if we want many profile plots about same DC
					if (descrNd.NumberOfChannels > 1)
						stackProfileDims.Add(EStackProfileDimIdentifier.eDim_LogicalChannel);
				}

				// Appended for every input, bypassing the filter.
				stackProfileDims.Add(EStackProfileDimIdentifier.eDim_LogicalT);

				if (ShouldAddLineDimIdentifier(inputList))
					stackProfileDims.Add(EStackProfileDimIdentifier.eDim_lines);

				EStackProfileDimIdentifier[] newStackDims = new EStackProfileDimIdentifier[stackProfileDims.Count];

				EStackProfileDimIdentifier[] currentStackDims = m_StackDimensionArray.Value;

				int indx = 0;
				// A null or differently sized current array counts as changed; otherwise positions
				// are compared one by one.
				bool changed = (currentStackDims == null || newStackDims.Length != currentStackDims.Length);

				foreach (EStackProfileDimIdentifier val in stackProfileDims)
				{
					{
						newStackDims[indx] = val;

						if (currentStackDims != null)
						{
							changed |= (indx >= currentStackDims.Length)
								|| currentStackDims[indx] != newStackDims[indx];
						}

						indx++;
					}
				}

				// Writing only on a real change keeps an identical list from replacing the entry's
				// value.
				if (changed)
				{
					m_StackDimensionArray.Value = newStackDims;
				}
			}
			catch (Exception ex)
			{
				DebugTracer tracer = new DebugTracer();
				tracer.Write(ex);
				tracer.Trace();
			}
		}

		/// <summary>
		/// Keeps a dimension only if every dictionary contains it, taking the length from the first
		/// that holds it; an empty list gives an empty result.
		/// </summary>
		private Dictionary<EDimIdentifier, UInt64> FilterCommonDimensions(List<Dictionary<EDimIdentifier, UInt64>> listImgDims)
		{
			Dictionary<EDimIdentifier, UInt64> retour = new Dictionary<EDimIdentifier, UInt64>();

			for (int i = 0; i < listImgDims.Count; i++)
			{
				Dictionary<EDimIdentifier, UInt64> imgDims = listImgDims[i];
				foreach (EDimIdentifier dim in imgDims.Keys)
				{
					// succeed on all images?
					bool allFound = true;

					for (int j = 0; j < listImgDims.Count; j++)
					{
						if (j != i)
						{
							Dictionary<EDimIdentifier, UInt64> other = listImgDims[j];
							allFound &= other.ContainsKey(dim);
						}
						if (!allFound)
							break;
					}

					if (allFound && !retour.ContainsKey(dim))
						retour.Add(dim, imgDims[dim]);
				}
			}

			return retour;
		}

		private bool ShouldAddLineDimIdentifier(List<CommonDataStructures.DCNode> imageList)
		{
			// True when any image has X as first and T as second dimension; false for the
			// lambda-channel profile and for an empty list.
			bool addDim = false;

			if ((imageList.Count > 0) && !(m_DimFilter is QuantifyLambdaChannelProfile))
			{
				for (int i = 0; !addDim && (i < imageList.Count); i++)
				{
					DMImageDescription imageDescription = imageList[i].ImageDescription;
					if (imageDescription.NumberOfDimensions > 1 && imageDescription.GetDimDescription(0).DimID == EDimIdentifier.EDimX && imageDescription.GetDimDescription(1).DimID == EDimIdentifier.EDimT)
					{
						addDim = true;
					}
				}
			}

			return addDim;
		}

		public void CheckWorkingDimension()
		{
			// Keeps the working dimension when the array contains it, otherwise takes the first
			// entry, or void for an empty array, mapping xt_slices to lines: eDim_LogicalChannel
			// with [eDim_lambda, eDim_LogicalT] becomes eDim_lambda.
			EStackProfileDimIdentifier previousStackDim = m_WorkingStackDimension.Value;
			EStackProfileDimIdentifier[] stackDimArray = m_StackDimensionArray.Value;

			for (int i = 0; i < stackDimArray.Length; i++)
			{
				if (previousStackDim == stackDimArray[i])
					return;
			}

			if (stackDimArray.Length == 0)
			{
				previousStackDim = EStackProfileDimIdentifier.eDim_void;
			}
			else
				previousStackDim = stackDimArray[0];

			if (previousStackDim == EStackProfileDimIdentifier.eDim_xt_slices)
				previousStackDim = EStackProfileDimIdentifier.eDim_lines;

			m_WorkingStackDimension.Value = previousStackDim;
		}

		private void OnUpdateWorkDimValidator(object sender, EventArgs e)
		{
			bool showsAcquiredImage = false;

			// The uint ID is cast to int; equal IDs mean the viewer shows the image being
			// acquired, which turns offline calculation off.
			int curr = (int)m_AcquisitionCurrentDCImageID.Value;
			int viewerID = m_ResourceInfo.ViewerInputElementID.Value;

			showsAcquiredImage = (curr == viewerID);
			m_OfflineCalcEnabled.Value = (!showsAcquiredImage);

			if (m_WorkDimValidator.HasEntryChanged(m_ResourceInfo.ViewerInputElementID))
			{
				// A new input drops a logical channel or logical T working dimension to void, so
				// CheckWorkingDimension picks from the new list.
				EStackProfileDimIdentifier previous = m_WorkingStackDimension.Value;
				if (previous == EStackProfileDimIdentifier.eDim_LogicalChannel || previous == EStackProfileDimIdentifier.eDim_LogicalT)
					m_WorkingStackDimension.Value = EStackProfileDimIdentifier.eDim_void;
			}

			if (showsAcquiredImage)
			{
				// While acquiring, void is the only choice, so CheckWorkingDimension then sets the
				// working dimension to void.
				m_StackDimensionArray.Value = new EStackProfileDimIdentifier[1] { EStackProfileDimIdentifier.eDim_void };
			}
			else if (m_WorkDimValidator.HasEntryChanged(m_ResourceInfo.ViewerInputElementID)
				|| m_WorkDimValidator.HasEntryChanged(m_WorkingStackDimension)
				|| m_WorkDimValidator.HasEntryChanged(m_AcquisitionCurrentDCImageID)
				)
			{
				SetStackDimensionArray();
			}

			CheckWorkingDimension();

			// Reads the offline flag set above, so it must run after it.
			CheckParentColection();
		}
		private void OnValidateCalculationResults(object source, EventArgs e)
		{
		}

		private void CheckParentColection()
		{
			try
			{
				// The marker manager exists only while offline calculation is on: disposed when
				// off, recreated lazily when on, then checked against the viewer's input ID.
				bool check = m_OfflineCalcEnabled.Value;

				if (!check)
				{
					if (m_EventMarkerManager != null)
						m_EventMarkerManager.Dispose();
					m_EventMarkerManager = null;
					return;
				}

				if (m_EventMarkerManager == null)
					m_EventMarkerManager = new QuantifyEventMarkerManager(m_ResultsCollection);

				int viewerID = m_ResourceInfo.ViewerInputElementID.Value;
				m_EventMarkerManager.CheckParentCollection(viewerID);
			}
			catch (Exception ex)
			{
				DebugTracer tracer = new DebugTracer();
				tracer.Write(ex);
				tracer.Trace();
			}
		}
	}
}
