/*
 * Computes an intensity histogram for the single frame the viewer is showing and publishes it as
 * Graph objects in three result objects, one per colour. Observed subject entries drive the work:
 * m_Observer_UpdateEvent checks which entries changed and then reloads the image (Reset), recuts
 * the frame (ResetSubImage) or only recomputes. Each of these paths ends in CreateHistogram.
 * ResetSubImage cuts one channel (or an RGB triple) at one position in every dimension beyond x
 * and y and stores it behind a lock. DoCreateHistogram reads that sub-image from the task stack
 * and posts graphs back through the dispatcher captured at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using LMSDataContainerWrapper;
using CommonDataStructures;
using CommonDataStructures.Extensions;
using SoftwarePatterns;
using CommonDataStructures.ROIs;
using LAS.UI.ElementState.Core.Common;

namespace Quantification
{
    /// <summary>
    /// Holds the loaded image, the cut frame and the dimension positions as state shared by the
    /// update handler, Reset, ResetSubImage and the queued histogram task.
    /// </summary>
    public class CalculatorCurrentFullFrameHistogram : CalculatorBase
    {
        protected QuantificationResults m_Results = null;
        protected DMImage m_CurrentImage = null;
        protected IImage m_CurrentSubImage = null;
        protected bool _IsConfocalImage = false;

        protected EROIType m_ROIFilter;
        /// <summary>
        /// Position shown before the latest viewer move; ResetSubImage falls back to it when the
        /// selected channel is not in the acquisition mask.
        /// </summary>
        protected DimensionVector<ulong> m_LastDimPosition = null;
        protected DimensionVector<ulong> m_CurrentDimPosition = null;

		/// <summary>
		/// Queue that runs DoCreateHistogram; it exists only when _UseCalculationTaskStack is set,
		/// which the constructor always does.
		/// </summary>
		private TaskStack _CalculationTaskStack = null;
		private readonly bool _UseCalculationTaskStack = false;
		private readonly bool _UseCalculationTaskStackThread = false;
		/// <summary>
		/// Dispatcher of the thread that built this calculator; queued histogram runs post their
		/// graphs back to it.
		/// </summary>
		private System.Windows.Threading.Dispatcher _Dispatcher;

        private ITSubjectEntryReadOnly<int> m_CurrentImageID;
        private ITSubjectEntryReadOnly<DimensionVector<ulong>> m_ViewerDimPositions;
        private ITSubjectEntryReadOnly<int> m_CurrentChannelIndex;
        private ITSubjectEntryReadOnly<bool> m_CouldBeRGB;
        private ITSubjectEntryReadOnly<uint> m_UpdateTrigger;
        private ITSubjectEntryReadOnly<LMSBitArray> m_AquisitionChannelMask;
        private ITSubjectEntryReadOnly<bool> m_CalculationAllowed;
        private ITSubjectEntryReadOnly<ObjectChangeDescription> m_ROISet;
        private ITSubjectEntryReadOnly<bool> m_ROIScalingEnabled;

        /// <summary>
        /// Read only by ResetSubImage to detect the image being scanned; like the viewer channel
        /// count and split-RGB entries it is not registered, so its change alone starts no update.
        /// </summary>
        private ITSubjectEntryReadOnly<int> _ScanUpdateCurrentImageID;

        private ITSubjectEntryReadOnly<uint> m_LiveAcquisitionChannelOffset;

        private ITSubjectEntryReadOnly<int> m_ViewerChannelCount;
        private ITSubjectEntryReadOnly<bool> m_ViewerSplitRGB;

        /// <summary>
        /// The first object takes the single-channel graph and the red channel of an RGB image; the
        /// green and blue objects are used only for RGB images.
        /// </summary>
        private ResultObject m_ResultObject = null, m_ResultObjectGreen = null, m_ResultObjectBlue = null;
        public ResultObject ResultObject
        {
            get { return this.m_ResultObject; }
        }

        public ResultObject ResultObjectGreen
        {
            get { return this.m_ResultObjectGreen; }
        }

        public ResultObject ResultObjectBlue
        {
            get { return this.m_ResultObjectBlue; }
        }

        /// <summary>
        /// Guards the swap of m_CurrentSubImage between the dispatcher thread, which writes it, and
        /// the task that reads it.
        /// </summary>
        private Object _SubImageLock = new Object();
        /// <summary>
        /// Stores and registers the entries before anything is computed. CreateResultObject must
        /// run before Reset, because Reset writes to all three result objects. The final
        /// CreateHistogram queues the first calculation for the image present at construction.
        /// </summary>
        public CalculatorCurrentFullFrameHistogram(
            QuantificationResults Results,
            ITSubjectEntryReadOnly<int> currentImageID,
            ITSubjectEntryReadOnly<DimensionVector<ulong>> ViewerDimPositions,
            ITSubjectEntryReadOnly<int> currentChannelIndex,
            ITSubjectEntryReadOnly<bool> CouldBeRGB,
            ITSubjectEntryReadOnly<uint> updateTrigger,
            ITSubjectEntryReadOnly<LMSBitArray> AquisitionChannelMask,
            ITSubjectEntryReadOnly<bool> CalculationAllowed,
            ITSubjectEntryReadOnly<ObjectChangeDescription> ROISet,
            ITSubjectEntryReadOnly<bool> ROIScalingEnabled,
            ITSubjectEntryReadOnly<int> scanUpdateCurrentImageID,
            ITSubjectEntryReadOnly<uint> LiveAcquisitionChannelOffset,
            ITSubjectEntryReadOnly<int> ViewerChannelCount,
            ITSubjectEntryReadOnly<bool> viewerSplitRGB,
            ITSubjectEntryReadOnly<bool> preventUpdateEntry = null)
            : base(new CalculatorSourceData() { SystemOfUnits = Results.SystemOfUnits }, preventUpdateEntry, false)
        {
            this.m_Results = Results;
            this.m_CurrentImageID = currentImageID;
            this.m_ViewerDimPositions = ViewerDimPositions;
            this.m_CurrentChannelIndex = currentChannelIndex;
            this.m_CouldBeRGB = CouldBeRGB;
            this.m_UpdateTrigger = updateTrigger;
            this.m_AquisitionChannelMask = AquisitionChannelMask;
            this.m_CalculationAllowed = CalculationAllowed;
            this.m_ROISet = ROISet;
            this.m_ROIScalingEnabled = ROIScalingEnabled;
            _ScanUpdateCurrentImageID = scanUpdateCurrentImageID;
            this.m_LiveAcquisitionChannelOffset = LiveAcquisitionChannelOffset;
            this.m_ViewerChannelCount = ViewerChannelCount;
            this.m_ViewerSplitRGB = viewerSplitRGB;

			// Both flags are readonly and assigned only here, so every instance takes the queued,
			// threaded path.
			_UseCalculationTaskStack = true;
			_UseCalculationTaskStackThread = _UseCalculationTaskStack;
			
			// now create the action stack
			if(_UseCalculationTaskStack)
			{
				_CalculationTaskStack = new TaskStack(DispatcherPriority.Render);

				if(_UseCalculationTaskStackThread)
				{
					// Must run on the thread that will own the result objects, since queued
					// results are marshalled back to it.
					_Dispatcher = Dispatcher.CurrentDispatcher;
					_CalculationTaskStack.ExecuteTasked = true;
					_CalculationTaskStack.TimerInterval = TimeSpan.FromMilliseconds(1);
				}
				else
				{
					_CalculationTaskStack.ExecuteTasked = false;
					_CalculationTaskStack.TimerInterval = TimeSpan.FromMilliseconds(1);
				}
			}

            // Any change in these entries raises m_Observer_UpdateEvent.
            this.m_Observer.Register(this.m_CurrentImageID);
            this.m_Observer.Register(this.m_ViewerDimPositions);
            this.m_Observer.Register(this.m_CurrentChannelIndex);
            this.m_Observer.Register(this.m_CouldBeRGB);
            this.m_Observer.Register(this.m_UpdateTrigger);
            this.m_Observer.Register(this.m_AquisitionChannelMask);
            this.m_Observer.Register(this.m_CalculationAllowed);
            this.m_Observer.Register(this.m_ROISet);
            this.m_Observer.Register(this.m_ROIScalingEnabled);
            this.m_Observer.Register(this.m_LiveAcquisitionChannelOffset);

            CreateResultObject();

            this.Reset();
            CreateHistogram();
        }

        public void CreateResultObject()
        {
            // All three result objects share the same selector table; only their names differ.
            Hashtable hashtable = new Hashtable();
            hashtable.Add(SelectorName.Channels, "The Channel");

            m_ResultObject = m_Results.CreateResultObject(hashtable, "FullFrameHistogram Graph");
            m_ResultObjectGreen = m_Results.CreateResultObject(hashtable, "FullFrameHistogram Graph Green");
            m_ResultObjectBlue = m_Results.CreateResultObject(hashtable, "FullFrameHistogram Graph Blue");
        }

        /// <summary>
        /// The sub-image is cut from m_CurrentImage, so it is dropped before that image is
        /// disposed.
        /// </summary>
        public override void Dispose()
        {
            this.CurrentSubImage = null;
            if (this.m_CurrentImage != null)
                this.m_CurrentImage.Dispose();
            this.m_CurrentImage = null;

            base.Dispose();

            this.m_Results = null;
        }

        /// <summary>
        /// Returns only a reference snapshot; callers keep a local copy, as DoCreateHistogram does,
        /// because another thread may replace it between reads.
        /// </summary>
        private IImage CurrentSubImage
        {
            get
            {
                IImage subImage = null;
                lock(_SubImageLock)
                {
                    subImage = this.m_CurrentSubImage;
                }
                return subImage;
            }

            set
            {
                lock (_SubImageLock)
                {
                    this.m_CurrentSubImage = value;
                }
            }
        }
        /// <summary>
        /// Rebuilds CurrentSubImage from m_CurrentImage, the selected channel and the chosen
        /// dimension position, or leaves it null on any early return or error.
        /// </summary>
        private void ResetSubImage()
        {
            try
            {
                // Cleared first so an early return or exception leaves no stale frame, and the
                // update handler then skips the histogram.
                this.CurrentSubImage = null;

                if (this.m_CurrentImage == null)
                    return;

                DimensionVector<ulong> lastPos = this.m_CurrentDimPosition;

                int currentChannelIndex = this.m_CurrentChannelIndex.Value;
                bool showLastDimPosition = false;
                LMSBitArray acquisitionMask = this.m_AquisitionChannelMask.Value;
                // With an acquisition mask set, the frame is shown at the previous position if the
                // selected channel is not acquired; for example, mask bits {0,1} and channel 2
                // give an empty AND, so m_LastDimPosition is used. An all-clear mask skips this
                // test.
                if (acquisitionMask.GetNumberOfSetBits() > 0)
                {
                    LMSBitArray mask = new LMSBitArray(acquisitionMask.Count);
                    // create a mask with the new channel enabled
                    mask.Set(currentChannelIndex, true);

                    if (!mask.AnyTrueOfAnd(acquisitionMask))
                    {
                        showLastDimPosition = true;
                    }
                }

                if (showLastDimPosition)
                {
                    lastPos = this.m_LastDimPosition;
                }
                else if (_IsConfocalImage && this._ScanUpdateCurrentImageID.Value != 0 && this.m_CurrentImageID.Value == _ScanUpdateCurrentImageID.Value)
                {
                    if (this.m_CurrentDimPosition != this.m_LastDimPosition)
                    {
                        DMImageDescription description = this.m_CurrentImage.GetImageDescription();
                        UInt64 imageFrameIndex = description.CalculateImageFrameIndex(lastPos);
                        if (imageFrameIndex > 0)
                            lastPos = description.CalculateDimPositions(imageFrameIndex - 1);
                    }
                }

                // A negative channel index means nothing is selected, so no sub-image is made.
                if (currentChannelIndex < 0)
                {
                    return;
                }

                // Create part descriptor
                DMImageDescription ExistingDesc = this.m_CurrentImage.GetImageDescription();
                // Stops when the position lies outside the image's dimensions or the channel index
                // is past the channel count.
                if(!lastPos.Contains(ExistingDesc.GetDimensions(int.MaxValue)) || currentChannelIndex >= ExistingDesc.NumberOfChannels)
                {
                    return;
                }

                // The clone keeps the image-level settings; its dimensions and channels are
                // stripped and only the needed ones are added back below.
                DMImageDescription PartDesc = (DMImageDescription)ExistingDesc.Clone();
                // Remove all
                PartDesc.RemoveAllDimDescriptions();
                PartDesc.RemoveAllChannelDescriptions();

                // Create memory part
                UInt64 addr = 0;

                // RGB handling needs an RGB image and a true CouldBeRGB. With split RGB, only
                // indices that are multiples of 3 count. In RGB mode, viewer channel 2 maps to
                // data channel 6, the start of its triple.
                bool isRGB = ExistingDesc.IsRGBImage() && this.m_CouldBeRGB.Value;
                if (this.m_ViewerSplitRGB.Value)
                    isRGB &= (currentChannelIndex % 3) == 0;
                int chanIdx = currentChannelIndex * (isRGB ? 3 : 1);

                DMChannelDescription ChanDesc = ExistingDesc.GetChannelDescription(chanIdx);
                // The first channel's offset becomes the base address and is set to zero; the
                // following two are rebased against it, so offsets 100, 101 and 102 become a base
                // of 100 and relative offsets 0, 1 and 2.
                addr += ChanDesc.MemoryOffset.BytesInc;
                ChanDesc.MemoryOffset.BytesInc = 0;
                PartDesc.AddChannelDescription(ChanDesc, true);
                if (isRGB)
                {
                    DMChannelDescription ChanDescL1 = ExistingDesc.GetChannelDescription(chanIdx + 1);
                    ChanDescL1.MemoryOffset.BytesInc -= addr;
                    PartDesc.AddChannelDescription(ChanDescL1, true);
                    DMChannelDescription ChanDescL2 = ExistingDesc.GetChannelDescription(chanIdx + 2);
                    ChanDescL2.MemoryOffset.BytesInc -= addr;
                    PartDesc.AddChannelDescription(ChanDescL2, true);
                }
                
                // for all dimensions .. (x and y will always be in there)
                for (int iDim = 0; iDim < ExistingDesc.NumberOfDimensions; ++iDim)
                {
                    DMDimensionDescription DimDesc = ExistingDesc.GetDimDescription(iDim);
                    // add x and y: we want to see this thing as a whole ..
                    if (iDim == 0 || iDim == 1)
                    {
                        PartDesc.AddDimDescription(DimDesc, true);
                        continue;
                    }
                    addr += lastPos.Get(DimDesc.DimID) * DimDesc.MemoryIncrement.BytesInc;
                    DimDesc.NumberOfElements = 1;
                }

                // The view starts at the summed byte address and spans only the channels and the
                // x/y dimensions kept in PartDesc.
                CurrentSubImage = this.m_CurrentImage.GetSubImage(addr, PartDesc);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and CurrentSubImage stays null, so no histogram
                // is drawn.
                LMSTrace.Exception(ex);
            }
        }

        /// <summary>
        /// Clears all results and the cached image, sets both positions to the viewer's current one
        /// and loads the element for the current image ID; ID 0 leaves everything empty.
        /// </summary>
        private void Reset()
        {
            try
            {
                m_ResultObject.Object = null;
                m_ResultObjectGreen.Object = null;
                m_ResultObjectBlue.Object = null;
                CurrentSubImage = null;
                this._IsConfocalImage = false;

                if (this.m_CurrentImage != null)
                    this.m_CurrentImage.Dispose();
                this.m_CurrentImage = null;

                m_CurrentDimPosition = m_LastDimPosition = m_ViewerDimPositions.Value;
                int currentImageID = this.m_CurrentImageID.Value;

                if (currentImageID == 0)
                    return;

                // Elements that are not images are disposed at once, since only DMImage is kept.
                DMObject dataobj = DataContainerClient.Instance().GetFactory().GetElement(currentImageID);

                if (dataobj is DMImage)
                {
                    this.m_CurrentImage = (DMImage)dataobj;
                    // A null answer from IsConfocalImage counts as not confocal.
                    this._IsConfocalImage = this.m_CurrentImage.IsConfocalImage() ?? false;

                    this.ResetSubImage();
                }
                else if (dataobj != null)
                {
                    dataobj.Dispose();
                }
            }
            catch (DMException)
            {
                // A data-container error leaves the cleared state in place, so later updates find
                // no sub-image and compute nothing.
                return;
            }
        }

        /// <summary>
        /// Queues the work on the task stack instead of running it inline, so the caller returns
        /// without waiting for it.
        /// </summary>
        public void CreateHistogram()
        {
			if(!_UseCalculationTaskStack)
			{
                DoCreateHistogram();
			}
			else
			{
			_CalculationTaskStack.AddAction(
				() =>
				{
                    DoCreateHistogram();
				});
			 }
        }

        // internal creation of histogram. put the creation into an extra function so
        // it can be done threaded/non-threaded in dependence of _UseCalculationTaskStack
		private void DoCreateHistogram()
		{
            // One snapshot is used for the whole run, even if the dispatcher thread swaps the
            // sub-image meanwhile.
            IImage subImage = this.CurrentSubImage;
			if(subImage == null)
			{
				return;
			}

            ROIToChannelInfo roiToChannel = new ROIToChannelInfo();
            int currentChannelIndex = m_CurrentChannelIndex.Value;
            DMImageDescription imageDescription = subImage.GetImageDescription();
            bool isRGB = imageDescription.IsRGBImage();

            // An RGB sub-image yields one histogram per channel; anything else yields a single
            // histogram.
            int channelCount = (int)(isRGB ? imageDescription.NumberOfChannels : 1);

            Dictionary<EChannelTag, ResultObject> resultObjectDict = new Dictionary<EChannelTag, ResultObject>();
            resultObjectDict.Add(EChannelTag.ECT_RED, this.m_ResultObject);
            resultObjectDict.Add(EChannelTag.ECT_GREEN, this.m_ResultObjectGreen);
            resultObjectDict.Add(EChannelTag.ECT_BLUE, this.m_ResultObjectBlue);

            // Clears the colour graphs so those left over from an earlier RGB image do not stay
            // visible.
            if (channelCount == 1)
            {
                m_ResultObjectGreen.Object = null;
                m_ResultObjectBlue.Object = null;
            }

            // One axis is shared by all channel graphs and grows to the longest histogram.
            Axis axis = new Axis();

            for (int iChannel = 0; iChannel < channelCount; ++iChannel)
            {
                // Builds a one-channel view: the channel's offset is zeroed in the copied
                // description and passed as the start address instead, the same rebasing
                // ResetSubImage uses.
                DMImageDescription processChannelDescription = (DMImageDescription)imageDescription.Clone();
                processChannelDescription.RemoveAllChannelDescriptions();
                DMChannelDescription chanDesc = imageDescription.GetChannelDescription(iChannel);

                ROIEvaluator roiEvaluator = new ROIEvaluator();
                roiEvaluator.ROI = this.GetROIData();

                DMChannelDescription processChannelDesc = (DMChannelDescription)chanDesc.Clone();
                processChannelDesc.MemoryOffset.BytesInc = 0;
                processChannelDescription.AddChannelDescription(processChannelDesc, true);

                IImage histoSubImage = subImage.GetSubImage(chanDesc.MemoryOffset.BytesInc, processChannelDescription);
                roiEvaluator.InputImage = histoSubImage;

                ResultObject RO = this.m_ResultObject;
                // A channel tag of 0 keeps the first result object; any other tag selects the
                // result object for its colour.
                if (isRGB && processChannelDesc.ChannelTag != 0)
                {
                    RO = resultObjectDict[processChannelDesc.ChannelTag];
                }

                try
                {
                    CommonDataStructures.ROIs.ROIStatistics stat = roiEvaluator.GetStatistics();

                    int histogramCount = stat.Histogram.Length;
                    Graph graph = new Graph(axis);

                    // Set the graph label.
                    graph.Label = ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ID_CalculatorHistogram_Label");

                    // Add elements
                    for (int x = 0; x < histogramCount; ++x)
                    {
                        // The axis is extended only for new bin indices, so a first channel with
                        // 256 bins fills 0 to 255 and later channels reuse those entries.
                        if ((ulong)axis.Count <= (ulong)x)
                            axis.Add(x);

                        GraphValue p = new GraphValue();
                        p.AxisIndex = (uint)x;
                        p.Value = stat.Histogram[x];

                        graph.Add(p);
                    }

                    // Post the result
                    if (this._UseCalculationTaskStack && this._UseCalculationTaskStackThread)
                    {
                        // RO and graph are declared inside the loop, so each posted closure writes
                        // its own channel's graph on the dispatcher thread, followed by a subject
                        // update.
                        _Dispatcher.BeginInvoke(
                            DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                RO.Object = graph;
                                SubjectManager.Update();
                            }));
                    }
                    else
                    {
                        // Reached only when the task stack or its thread is off; the graph is then
                        // set on the calling thread with no subject update.
                        RO.Object = graph;
                    }
                }
                catch (Exception ex)
                {
                    DebugTracer tracer = new DebugTracer();
                    tracer.Write(ex);
                    tracer.Trace();
                    // After a failure the remaining channels are skipped; graphs already posted
                    // for earlier channels stay.
                    break;
                }
            }
		}

        /// <summary>
        /// Returns null unless ROI scaling is on and the set has entries. With split RGB an ROI on
        /// channel 1 matches indices 3 to 5. Later matches replace earlier ones, so the last
        /// matching ROI in the set is used.
        /// </summary>
        private ROI GetROIData()
        {
            ObjectChangeDescription roiSet = this.m_ROISet.Value;
            ROISet set = (ROISet)roiSet.Object;
            bool scaling = this.m_ROIScalingEnabled.Value;
            ROI resultROI = null;
            if (scaling && set.Count > 0)
            {
                int desiredROIChannelIndex = -1;
                int viewerChannelCount = this.m_ViewerChannelCount.Value;
                int currentDataChannelIndex = this.m_CurrentChannelIndex.Value;
                int imageChannelCount = this.m_CurrentChannelIndex.Value;
                if (imageChannelCount >= viewerChannelCount)
                    desiredROIChannelIndex = imageChannelCount;
                else
                    desiredROIChannelIndex = currentDataChannelIndex;
                foreach (ROI roi in set)
                {
                    if (this.m_ViewerSplitRGB.Value)
                    {
                        int roiLower = roi.Channel * 3;
                        int roiUpper = (roi.Channel + 1) * 3;
                        if (desiredROIChannelIndex >= roiLower && desiredROIChannelIndex < roiUpper)
                            resultROI = roi;
                    }
                    else
                    {
                        if (roi.Channel == desiredROIChannelIndex)
                            resultROI = roi;
                    }
                }
            }
            return resultROI;
        }

        private void CalculateHistogram(ROIEvaluator evaluator)
        {
        }

        /// <summary>
        /// Sorts the changed entries into a full reload, a frame recut or a recompute only, and
        /// then queues a histogram if a sub-image exists.
        /// </summary>
        protected override void m_Observer_UpdateEvent(Object source, EventArgs e)
        {
            try
            {
                uint offset = m_LiveAcquisitionChannelOffset.Value;
                bool reset = false, updateArea = false;

                // The update trigger or a new acquisition mask only recuts the frame.
                updateArea |= m_Observer.HasEntryChanged(m_UpdateTrigger);
                updateArea |= m_Observer.HasEntryChanged(m_AquisitionChannelMask);

                reset |= m_Observer.HasEntryChanged(m_CurrentImageID);
                reset |= m_Observer.HasEntryChanged(m_ROIScalingEnabled);

                bool CalculationAllowed = true;

                // A change of the permission flag counts as a reset, so turning calculation back
                // on reloads the image.
                reset |= m_Observer.HasEntryChanged(m_CalculationAllowed);
                CalculationAllowed = this.m_CalculationAllowed.Value;

                if(!CalculationAllowed)
                {
                    // With calculation off nothing is recomputed; dimension changes seen meanwhile
                    // are not applied to the stored positions.
                    return;
                }

                bool viewerChanged = false;
                // A viewer move shifts the current position into m_LastDimPosition before taking
                // the new one, keeping the one-step history that ResetSubImage relies on.
                if (m_Observer.HasEntryChanged(m_ViewerDimPositions))
                {
                    this.m_LastDimPosition = this.m_CurrentDimPosition;
                    this.m_CurrentDimPosition = this.m_ViewerDimPositions.Value;
                    viewerChanged = true;
                }

                viewerChanged |= m_Observer.HasEntryChanged(m_CurrentChannelIndex);

                bool onlyHistogram = false;
                if (m_Observer.HasEntryChanged(m_ResourceInfoData.SystemOfUnits))
                {
                    // A change of the unit system alone skips the recut and only recomputes the
                    // histogram from the existing sub-image.
                    onlyHistogram = !updateArea && !reset && !viewerChanged;
                }

                if (reset)
                {
                    this.Reset();
                }
                else if (!onlyHistogram)
                {
                    // A trigger without a viewer move sets the last position equal to the current
                    // one, so the fallback for an unacquired channel shows the current frame.
                    if (updateArea && !viewerChanged)
                    {
                        this.m_LastDimPosition = this.m_CurrentDimPosition;
                    }
                    this.ResetSubImage();
                    updateArea = true;
                }

                if (CurrentSubImage == null)
                    return;

                CreateHistogram();
            }
            catch (Exception exc)
            {
                LMSTrace.Exception(exc);
            }
        }
    }

    /// <summary>
    /// Declares thirteen statistic entries, each created with a label looked up from a localized
    /// resource key.
    /// </summary>
    class Table_Histogram : Table
    {
        public TableEntry_Common MeanValue;
        public TableEntry_Common PixelCount;
        public TableEntry_Common PixelSum;
        public TableEntry_Common Area;
        public TableEntry_Common Maximum;
        public TableEntry_Common Minimum;
        public TableEntry_Common Variance;
        public TableEntry_Common StandardDeviation;
        public TableEntry_Common AverageDeviation;
        public TableEntry_Common MaxPeak;
        public TableEntry_Common MaxValley;
        public TableEntry_Common RoiPixelCount;
        public TableEntry_Common RoiArea;

        public Table_Histogram()
            : base(1)
        {
            Area = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("SumProcessedPixelAreas"), false);
            MeanValue = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MeanValue"), false);
            PixelCount = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("SumProcessedPixel"), true);
            PixelSum = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("PixelSum"), false);
            Maximum = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("Maximum"), false);
            Minimum = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("Minimum"), false);
            Variance = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("Variance"), false);
            StandardDeviation = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("StandardDeviation"), false);
            AverageDeviation = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("AverageDeviation"), false);
            MaxPeak = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaximumPeak"), false);
            MaxValley = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaximumValley"), false);
            RoiPixelCount = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ROIArea"), true);
            RoiArea = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ROIArea"), false);
        }
    }

    /// <summary>
    /// Declares three topography entries whose labels are fixed English strings, not localized
    /// ones.
    /// </summary>
    class Table_Topo : Table
    {
        public TableEntry_Common Volume;
        public TableEntry_Common SurfaceArea;
        public TableEntry_Common SurfaceAreaOverArea;

        public Table_Topo()
            : base(1)
        {
            Volume = CreateCommonEntry("Topo Volume", false);
            SurfaceArea = CreateCommonEntry("Topo Surface Area", false);
            SurfaceAreaOverArea = CreateCommonEntry("Topo Surface Area / Area", false);
        }
    }
}
