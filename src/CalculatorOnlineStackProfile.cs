/*
 * Builds live intensity-over-time profiles during acquisition. Each enabled update can add a time
 * point to a shared axis, and every channel of the viewed image is then measured, per ROI or for
 * the whole frame. m_Observer_UpdateEvent, the override of the base observer handler, drives the
 * flow: it decides whether a new frame or clock tick arrived, refreshes the image via
 * CheckCurrentImage and extends m_Axis. PrepareCalculation then keeps one StackProfileGraphHolder
 * per ROI and channel in m_CreatedObjects, after which UpdateGraph cuts out a 2D plane of the
 * current frame and CalculateROI writes a value at the last axis index. Three-dimensional Z/T/M
 * stacks go through SampleRange, which fills a whole range of axis points from image rows.
 * Measurement waits until the channel mask reports all channels, and Reset discards the axis and
 * all holders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Xml;

using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using CommonDataStructures.Extensions;
using CommonDataStructures.ROIs;
using LMSDataContainerWrapper;
using ResLibrary.ViewModel;
using SoftwarePatterns;

namespace Quantification
{
    /// <summary>
    /// Inherits m_Observer, m_ResourceInfoData and PreventUpdate from CalculatorBase; all
    /// calculation starts from the observer update override below.
    /// </summary>
    public class CalculatorOnlineStackProfile : CalculatorBase
    {
        /// <summary>
        /// Receives the result objects; its maximal possible value under "OnlineStackProfile" holds
        /// the largest channel-0 maximum seen since the last Reset.
        /// </summary>
        private QuantificationResults m_Results;
        /// <summary>
        /// Filled by CheckCurrentImage with the frame's position in each dimension beyond the first
        /// two; cleared at every call and left empty when the frame number is out of range.
        /// </summary>
        private Dictionary<EDimIdentifier, ulong> m_CurrentStackPositions = new Dictionary<EDimIdentifier, ulong>();
        /// <summary>
        /// Image loaded for the id in m_LastID; null when the id is 0 or does not resolve to a
        /// DMImage, which makes UpdateGraph return without measuring.
        /// </summary>
        private DMImage m_CurrentImage;
        /// <summary>
        /// Viewer image id last loaded; a different id forces a reload, and Reset sets it to 0 so
        /// any nonzero id is loaded again.
        /// </summary>
        private int m_LastID;
        /// <summary>
        /// Channel count of the current image, refreshed by each CheckCurrentImage; PrepareROI and
        /// CalculateROI loop over this many channels.
        /// </summary>
        private int m_NumberOfChannels;
        /// <summary>
        /// Time axis shared by every graph, with values in seconds after m_LiveClockOffset; null
        /// after Reset until the next enabled update recreates it.
        /// </summary>
        private Axis_StackProfile m_Axis;
        /// <summary>
        /// Incremented once per axis point added; Reset does not clear it.
        /// </summary>
        private double GlobalAxisPos;
        /// <summary>
        /// Live clock of the previous accepted update; a smaller incoming clock triggers Reset, and
        /// an unchanged clock adds no axis point.
        /// </summary>
        private double m_LastLiveClock;
        /// <summary>
        /// Frame index used for measuring; UpdateGraph derives the plane offset from it, so during
        /// the incomplete-mask catch-up it still refers to the earlier frame.
        /// </summary>
        private uint m_LastFrameIndex;
        /// <summary>
        /// Latest accepted acquisition frame number; while it is 0 the live-image-changed entry
        /// also counts as a trigger.
        /// </summary>
        private uint _CurrentFrameIndex;
        private String m_ChannelUnit = "";
        /// <summary>
        /// StackProfileGraphHolder objects, one per channel and ROI id, where ROI id 0 stands for
        /// frame mode.
        /// </summary>
        private ArrayList m_CreatedObjects = new ArrayList();
        /// <summary>
        /// All-true mask sized to the image's channel count, compared with the acquisition mask to
        /// see whether every channel has arrived.
        /// </summary>
        private LMSBitArray m_FullChannelMask;
        /// <summary>
        /// Set when the last update saw fewer channels than the full mask and postponed measuring;
        /// the next clock change measures that pending frame first.
        /// </summary>
        private bool m_LastChannelMaskWasNotComplete;
        private bool m_ClearResultsOnDisable;
        private bool m_SetFirstTimePointToZero;
        /// <summary>
        /// Subtracted from every axis value; with SetFirstTimePointToZero it takes the clock of the
        /// first point, so that point reads 0 s.
        /// </summary>
        private double m_LiveClockOffset;
        /// <summary>
        /// First axis index of the range reserved for the current Z/T/M stack; SampleRange writes
        /// row Frame to index m_currentAxisPos + Frame.
        /// </summary>
        private uint m_currentAxisPos;
        /// <summary>
        /// Number of newest axis indices each graph keeps; CheckGraphSize trims older values.
        /// </summary>
        private uint m_MaxUseCount = 21000;

        #region Members from constructor

        private ITSubjectEntryReadOnly<UInt32> m_AcquisitionCurrentInFramePos;
        private ITSubjectEntryReadOnly<LMSBitArray> m_AcquisitionCurrentChannelMask;
        /// <summary>
        /// Read on each update but not registered with the observer.
        /// </summary>
        private ITSubjectEntryReadOnly<double> m_AcquisitionLiveClock;

        #endregion

        /// <summary>
        /// Debug trace flags can be set here
        /// </summary>
        private bool __JNTraceValues = false;

        /// <summary>
        /// Registers the ROI set, the optional background entries, frame number, live-data flag,
        /// viewer image, enable flag, frame position and channel mask with the base observer.
        /// </summary>
        public CalculatorOnlineStackProfile(CalculatorSourceData ResourceInfoData,
                                     QuantificationResults Results,
                                     ITSubjectEntryReadOnly<UInt32> AcquisitionCurrentInFramePos,
                                     ITSubjectEntryReadOnly<LMSBitArray> AcquisitionCurrentChannelMask,
                                     ITSubjectEntryReadOnly<double> AcquisitionLiveClock,
                                     ITSubjectEntry<bool> preventUpdateEntry = null)
            : base(ResourceInfoData, preventUpdateEntry)
        {
            m_Results = Results;
            // Starts at 0 so CheckCurrentImage can raise it to the loaded image's channel maximum.
            m_Results.SetMaximalPossibleValue("OnlineStackProfile", 0);

            this.m_AcquisitionCurrentInFramePos = AcquisitionCurrentInFramePos;
            this.m_AcquisitionCurrentChannelMask = AcquisitionCurrentChannelMask;
            this.m_AcquisitionLiveClock = AcquisitionLiveClock;

            // Register for its updates to the Observer
            this.m_Observer.Register(m_ResourceInfoData.ROISetEntry);

            // Background entries are optional and registered only when supplied.
            if(m_ResourceInfoData.ROISetEntryBackground != null)
            {
                this.m_Observer.Register(m_ResourceInfoData.ROISetEntryBackground);                
            }
            
            if(m_ResourceInfoData.ROISetBackgroundEnabled != null)
            {
                this.m_Observer.Register(m_ResourceInfoData.ROISetBackgroundEnabled);                
            }
            
            m_Observer.Register(m_ResourceInfoData.AcquisitionCurrentFrameNr);

            if(m_ResourceInfoData.LiveImageDataCangendEntry != null)
            {
                m_Observer.Register(m_ResourceInfoData.LiveImageDataCangendEntry);
            }
            
            m_Observer.Register(m_ResourceInfoData.ViewerCurrentImage);
            m_Observer.Register(m_ResourceInfoData.CalculationEnabledEntry);
            // Frame position and channel mask come from constructor arguments rather than
            // m_ResourceInfoData.
            this.m_Observer.Register(this.m_AcquisitionCurrentInFramePos);
            this.m_Observer.Register(this.m_AcquisitionCurrentChannelMask);
   
        }
        /////////////////////////////////////////////////////////////////////////
        /// Properties
        /////////////////////////////////////////////////////////////////////////
        public ITSubjectEntry<ClonableList<PositionMarker>> PositionMarkers
        {
            // Optional; when assigned, SetMarker replaces its value with one marker at the newest
            // axis point after each enabled update.
            get;
            set;
        }

        /// <summary>
        /// Getter/setter for setting the bool value, if the results have to be cleard
        /// </summary>
        public bool ClearResultsOnDisable
        {
            // Read by m_Observer_UpdateEvent when calculation is blocked.
            get { return this.m_ClearResultsOnDisable; }
            set { m_ClearResultsOnDisable = value; }
        }

        public bool SetFirstTimePointToZero
        {
            // Read only while the axis is empty, when the first point's clock may become
            // m_LiveClockOffset.
            get { return this.m_SetFirstTimePointToZero; }
            set { m_SetFirstTimePointToZero = value; }
        }

        /// <summary>
        /// Get the holder for the channel and roi
        /// </summary>
        /// <param name="ChannelNumber">channel index number</param>
        /// <param name="ROIID">the rois id</param>
        /// <returns>The current holder</returns>
        private StackProfileGraphHolder GetHolder(int ChannelNumber, UInt64 ROIID)
        {
            // Linear search; null means no holder exists, which PrepareROI answers by creating one
            // and CalculateROI treats as failure.
            foreach (StackProfileGraphHolder Holder in m_CreatedObjects)
            {
                if ((Holder.ChannelNumber == ChannelNumber) && (Holder.ROIID == ROIID))
                {
                    return Holder;
                }
            }

            return null;
        }
        private void CheckGraphSize()
        {
            // Count and m_MaxUseCount are unsigned: Count 21050 gives 50, while a Count below
            // 21000 wraps and casts to a negative int (100 gives -20900), so nothing is trimmed.
            int MinIndexToKeep = (int)(m_Axis.Count - m_MaxUseCount);
            int l = m_CreatedObjects.Count;

            // Walks backwards so RemoveAt does not shift holders that are still to be visited.
            for (int i = l - 1; i >= 0; i--)
            {
                StackProfileGraphHolder Holder = (StackProfileGraphHolder)m_CreatedObjects[i];

                // Drops values from the front while their axis index is below the cut, triggering
                // a change for each removal.
                while (Holder.Graph.Count > 0 && Holder.Graph[0].AxisIndex < MinIndexToKeep)
                {
                    Holder.Graph.RemoveAt(0);
                    Holder.TriggerChange();
                }

                // A holder left empty is disposed and forgotten; PrepareCalculation recreates it
                // while its ROI is still listed.
                if (Holder.Graph.Count == 0)
                {
                    Holder.Dispose();
                    m_CreatedObjects.RemoveAt(i);
                }
            }
        }

        public override void Dispose()
        {
            m_Results = null;
            base.Dispose();
        }

        /////////////////////////////////////////////////////////////////////
        // Properties
        /////////////////////////////////////////////////////////////////////
        public QuantificationResults Results
        {
            get { return m_Results; }
        }

        /// <summary>
        /// Prepares the graph data record for each channel
        /// </summary>
        /// <param name="roi">(optional) The roi the profile has to be graphed</param>
        /// <returns>A array list containing the handled stacks</returns>
        private ArrayList PrepareROI(ROI roi)
        {
            // Returns one holder per channel, existing or new, so callers count holders as ROIs
            // times channels.
            ArrayList ret = new ArrayList();
            // ROI id 0 stands for frame mode when roi is null.
            UInt64 roiID = 0;

            if (roi != null)
            {
                roiID = roi.SubjectEntry.ID;
            }

            for (int ChannelIndex = 0; ChannelIndex < m_NumberOfChannels; ChannelIndex++)
            {
                StackProfileGraphHolder Holder = GetHolder(ChannelIndex, roiID);
                if (Holder != null)
                {
                    // When the stored LastROIState differs from the ROI's current status, it is
                    // reset to 0.
                    if ((roi != null) && (Holder.LastROIState != roi.SubjectEntry.Status))
                    {
                        Holder.LastROIState = 0;
                    }
                }
                else
                {
                    Hashtable SelectorValues = new Hashtable();
                    // Frame-mode graphs are named "Frame" and use the default color.
                    string roiName = "Frame";
                    Color roiColor = QuantificationColor.Default;

                    if (roi != null)
                    {
                        roiName = roi.UniqueIDName;
                        roiColor = roi.ROIColor;
                    }

                    SelectorValues.Add(SelectorName.ROIs, roiName);
                    SelectorValues.Add(SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(ChannelIndex));

                    ResultObject robj = m_Results.CreateResultObject(SelectorValues, "OnlineStackProfile");

                    // now set the additional distinguishing features.
                    robj.SetSelectorColor(SelectorName.ROIs, roiColor);
                    robj.SetSelectorColor(SelectorName.Channels, ChannelColorAnalyser.GetChannelColor(m_CurrentImage, ChannelIndex, InvalidMultiImageIndex, 1));
                    // Cycles the line style with the channel index, so channel 6 gets (DashStyle)1
                    // like channel 1.
                    robj.SetSelectorLineStyle(SelectorName.Channels, (DashStyle)(ChannelIndex % 5));

                    Holder = new StackProfileGraphHolder(robj, null);
                    Holder.ChannelNumber = ChannelIndex;
                    Holder.ROIID = roiID;

                    // Every graph is built on the shared m_Axis, so all graphs use the same time
                    // points; the unit is taken from the image as loaded at creation.
                    Holder.Graph = new Graph_StackProfile(m_Axis, EStackProfileDimIdentifier.eDim_void, ChannelIndex);
                    Holder.Graph.Unit = m_ChannelUnit;
                    Holder.Graph.Label = LanguageService.Instance.GetLocalizedString("ID_CalculatorOnlineStackProfile_Label");

                    m_CreatedObjects.Add(Holder);
                }

                ret.Add(Holder);
            }

            return ret;
        }

        /// <summary>
        /// Prepares the calculation check rois availability and re-allocates
        /// unused memory
        /// </summary>
        private void PrepareCalculation()
        {
            // The ROI list is the ROI set plus, when background is enabled, only the first
            // background ROI, tagged with the background label.
            List<ROI> ROIList = new List<ROI>();

            ObjectChangeDescription ro = m_ResourceInfoData.ROISetEntry.Value;
            ROISet _ROISet = (ROISet)ro.Object;
            foreach (ROI _ROI in _ROISet)
            {

                ROIList.Add(_ROI);
            }

            // is background enabled ?
            if (m_ResourceInfoData.ROISetBackgroundEnabled != null && m_ResourceInfoData.ROISetBackgroundEnabled.Value == true)
            {

                if (m_ResourceInfoData.ROISetEntryBackground != null)
                {
                    ObjectChangeDescription _ROISetEntryBackground = m_ResourceInfoData.ROISetEntryBackground.Value;

                    if (_ROISetEntryBackground.Object != null)
                    {
                        ROISet _ROISet2 = (ROISet)_ROISetEntryBackground.Object;
                        if (_ROISet2 != null && _ROISet2.Count > 0)
                        {
                            ROI _ROI2 = (ROI)_ROISet2[0];
                            // This tag is how later loops tell the background ROI apart from the
                            // others.
                            _ROI2.Tag = SelectorName.BackGroundROILabel;

                            ROIList.Add(_ROI2);
                        }
                    }
                }
            }
            int ActiveRoiCount = 0;
            int BackgroundROICount = 0;


            foreach (ROI roi in ROIList)
            {
                // On Quantification with ROIs only
                // Is tool ROI
                if (((QuanificationLogic.AreaQuantificationROIs & roi.ROIType) != 0) || ((EROIType.eLine & roi.ROIType) != 0))
                {
                    ArrayList arrayList = PrepareROI(roi);
                    if (roi.Tag == SelectorName.BackGroundROILabel)
                    {
                        BackgroundROICount += arrayList.Count;
                    }
                    // Background holders count in both totals, so equal totals mean only the
                    // background ROI or no ROI at all is measured.
                    ActiveRoiCount += arrayList.Count;
                }

            }

            // --- Free memory

            ArrayList NewGraphObjects = new ArrayList();

            // A frame holder (ROI id 0) survives only in frame mode; any other holder survives
            // only while its ROI id is still listed, and the rest are disposed.
            foreach (StackProfileGraphHolder Holder in m_CreatedObjects)
            {
                // Placeholder for Frame-Mode
                bool bContinue = (Holder.ROIID <= 0) && (ActiveRoiCount == BackgroundROICount);
                for (int i = 0; (!bContinue) && (i < ROIList.Count); i++)
                {
                    bContinue = (ROIList[i] != null) && (Holder.ROIID == ROIList[i].SubjectEntry.ID);
                }

                if (bContinue)
                {
                    NewGraphObjects.Add(Holder);
                }
                else
                {
                    // free data
                    Holder.Dispose();
                }
            }

            // update
            m_CreatedObjects.Clear();
            // The list is replaced, so graphs of deleted ROIs vanish before measuring; when only
            // background or no ROIs are active, PrepareROI(null) then adds frame-mode holders.
            m_CreatedObjects = NewGraphObjects;

            // Check Frame-Mode  
            if (ActiveRoiCount == BackgroundROICount)
            {
                // frame mode
                PrepareROI(null);
            }
        }

        void CheckCurrentImage()
        {
            // Reloads only when the viewer id changes; before that the image, full mask and
            // pending-mask flag are cleared, so a failed lookup leaves none of the previous
            // image's state.
            int id = m_ResourceInfoData.ViewerCurrentImage.Value;

            m_CurrentStackPositions.Clear();

            if (m_LastID != id)
            {
                m_LastID = id;
                m_CurrentImage = null;
                m_FullChannelMask = null;
                m_LastChannelMaskWasNotComplete = false;
                if (id != 0)
                {
                    m_CurrentImage = DataContainerClient.Instance().GetFactory().GetElement(id) as DMImage;
                    if (m_CurrentImage != null)
                    {
                        DMImageDescription desc = m_CurrentImage.GetImageDescription();
                        // One set bit per channel, e.g. 3 channels give 3 set bits to compare
                        // against the acquisition mask.
                        m_FullChannelMask = new LMSBitArray(desc.NumberOfChannels, true);
                        DMChannelDescription cdesc = desc.GetChannelDescription(0);
                        // Only channel 0's maximum is considered, and the shared maximal value
                        // only grows until Reset.
                        double DefaultValue = m_Results.GetMaximalPossibleValue("OnlineStackProfile");
                        if (cdesc.Max > DefaultValue)
                        {
                            m_Results.SetMaximalPossibleValue("OnlineStackProfile", cdesc.Max);
                        }
                    }
                }
            }
            // read position of image

            if (m_CurrentImage != null)
            {

                //Position in stack is defined:
                ulong FramePos = m_ResourceInfoData.AcquisitionCurrentFrameNr.Value;

                // Converts the linear frame number into a position in each dimension of this
                // image.
                DimensionVector<ulong> Pos = m_CurrentImage.GetImageDescription().CalculateDimPositions(FramePos);

                DMImageDescription imageDescription = m_CurrentImage.GetImageDescription();
                m_NumberOfChannels = imageDescription.NumberOfChannels;
                m_ChannelUnit = imageDescription.GetChannelDescription(0).Unit;

                // An out-of-range position leaves m_CurrentStackPositions empty, though channel
                // count and unit are already updated.
                if (!Pos.Contains(imageDescription.GetDimensions(int.MaxValue)))
                {
                    return;
                }

                // Dimensions 0 and 1 are the image plane; each later dimension adds one entry.
                for (int i = 2; i < imageDescription.NumberOfDimensions; i++)
                {
                    DMDimensionDescription Dim = imageDescription.GetDimDescription(i);
                    UInt64 DimPos = Pos.Get(Dim.DimID);
                    m_CurrentStackPositions.Add(Dim.DimID, DimPos);
                }
            }
        }

        /// <summary>
        /// Calculate a single ROI
        /// </summary>
        /// <param name="evaluator">the evaluator object parameters</param>
        /// <param name="roi">The roi to calculate</param>
        /// <returns></returns>
        bool CalculateROI(ROIEvaluator evaluator, ROI roi)
        {
            // A null roi measures the whole plane; its holders are found under ROI id 0, and its
            // values carry state 1.
            evaluator.ROI = roi;

            UInt64 roiID = 0;
            UInt64 roiState = 1;

            // Values always go to the newest axis index; UpdateGraph returns early on an empty
            // axis, so this never wraps below zero.
            uint IndexPos = m_Axis.Count - 1;

            // is it a frame selection ?
            if (roi != null)
            {
                roiID = roi.SubjectEntry.ID;
                roiState = roi.SubjectEntry.Status;
            }


            // Channel Loop
            for (uint Channel = 0; Channel < m_NumberOfChannels; Channel++)
            {
                StackProfileGraphHolder Holder = GetHolder((int)Channel, roiID);
                if (Holder == null)
                {
                    // A missing holder aborts the remaining channels and returns false, so
                    // UpdateGraph does not count this ROI as updated.
                    return false;
                }

                evaluator.ChannelNumber = Channel;
                StackProfileValue Value;
                // This Z/T/M test matches the one in m_Observer_UpdateEvent that reserved the axis
                // range SampleRange fills.
                if ((m_CurrentImage.GetImageDescription().NumberOfDimensions == 3) &&
                    (m_CurrentImage.GetImageDescription().HasDimension(EDimIdentifier.EDimZ)) &&
                    (m_CurrentImage.GetImageDescription().HasDimension(EDimIdentifier.EDimT)) &&
                    (m_CurrentImage.GetImageDescription().HasDimension(EDimIdentifier.EDimM)))
                {
                    SampleRange(Holder.Graph, evaluator.InputImage, roi, Channel);
                }
                else
                {
                    ROIStatistics stat = evaluator.GetStatistics();
                    Value = new StackProfileValue();
                    Value.Set(IndexPos, roiState, stat);

                    bool AddValue = true;

                    // A repeated update at the same time point overwrites the last value instead
                    // of appending, e.g. two mask updates at index 7 leave one value at 7.
                    if (Holder.Graph.Count > 0)
                    {
                        if (Holder.Graph[Holder.Graph.Count - 1].AxisIndex == IndexPos)
                        {
                            AddValue = false;
                        }
                    }

                    if (AddValue)
                    {
                        Holder.Graph.Add(Value);
                    }
                    else
                    {
                        Holder.Graph.Set(Value, Holder.Graph.Count - 1);
                    }

                    if (__JNTraceValues)
                    {
                        Trace.Write(String.Format("ch: {0} i({1}) = {2} ", Channel, IndexPos, stat.MeanValue));
                    }
                }
                // Notifies listeners of this holder once per channel, also after SampleRange.
                Holder.TriggerChange();
            }

            if (__JNTraceValues)
            {
                Trace.WriteLine("");
            }

            return true;
        }

        /// <summary>
        /// Update calculations and push values to result
        /// </summary>
        private void UpdateGraph()
        {
            try
            {
                // Without an image, or when the image is named "AutoFocusHS", the update ends
                // without measuring.
                if ((m_CurrentImage == null) || (m_CurrentImage.GetName() == "AutoFocusHS"))
                {
                    //currentImage cannot be determined msut have been RTi image. skipping evaluation
                    return;
                }

                // Returning on an empty axis keeps CalculateROI from computing Count - 1 on zero.
                if (m_Axis.Count == 0)
                {
                    // no data to be shown
                    return;
                }

                ROIEvaluator evaluator = new ROIEvaluator();

                DMImageDescription imageDescription1 = m_CurrentImage.GetImageDescription();
                // The copy is stripped of all dimensions, and only the first two are added back
                // below, so it describes a single 2D plane.
                DMImageDescription imageDescription = (DMImageDescription)imageDescription1.Clone();
                imageDescription.RemoveAllDimDescriptions();

                // m_LastFrameIndex is updated only after the incomplete-mask catch-up, so that
                // catch-up measures the previous frame.
                UInt32 FramePos = m_LastFrameIndex;
                DimensionVector<ulong> Pos = imageDescription1.CalculateDimPositions(FramePos);

                if (!Pos.Contains(imageDescription1.GetDimensions(int.MaxValue)))
                {
                    return;
                }

                //start position of frame data in bytes (starting from the current stack)
                UInt64 frameStart = 0;

                for (int i = 0; i < imageDescription1.NumberOfDimensions; i++)
                {
                    DMDimensionDescription Dim = imageDescription1.GetDimDescription(i);
                    if (i < 2)
                    {
                        imageDescription.AddDimDescription(Dim);
                    }
                    else
                    {
                        // Byte offset of the plane: each dimension beyond the first two adds
                        // position times byte increment, e.g. Z position 3 at 262144 bytes per
                        // step adds 786432.
                        frameStart += Pos.Get(Dim.DimID) * Dim.MemoryIncrement.BytesInc;
                        //Set NOE to 1 to avoid become I to greater than elements
                        Dim.NumberOfElements = 1;
                    }
                }

                // Every ROI and channel below is measured on this one plane.
                IImage SubImage = m_CurrentImage.GetSubImage(frameStart, imageDescription);

                evaluator.InputImage = SubImage;
                List<ROI> ROIList = new List<ROI>();

                // Builds the same ROI list as PrepareCalculation; a ROI missing there has no
                // holders, and CalculateROI would return false for it.
                ObjectChangeDescription ro = m_ResourceInfoData.ROISetEntry.Value;
                ROISet _ROISet = (ROISet)ro.Object;

                foreach (ROI _ROI in _ROISet)
                {
                    // adding all rois from the list
                    ROIList.Add(_ROI);
                }

                // is background enabled ?
                if (m_ResourceInfoData.ROISetBackgroundEnabled != null && m_ResourceInfoData.ROISetBackgroundEnabled.Value == true)
                {
                    // the background is enabled show it
                    if (m_ResourceInfoData.ROISetEntryBackground != null)
                    {
                        ObjectChangeDescription _ROISetEntryBackground = m_ResourceInfoData.ROISetEntryBackground.Value;
                        if (_ROISetEntryBackground.Object != null)
                        {
                            ROISet _ROISet2 = (ROISet)_ROISetEntryBackground.Object;
                            if (_ROISet2 != null && _ROISet2.Count > 0)
                            {
                                // there is only one background roi
                                ROI _ROI2 = (ROI)_ROISet2[0];
                                // selecting the label 
                                _ROI2.Tag = SelectorName.BackGroundROILabel;

                                ROIList.Add(_ROI2);
                            }
                        }
                    }
                }
                if (__JNTraceValues)
                {
                    Trace.WriteLine("OSZ: Offset = " + frameStart.ToString());
                }

                int nUpdates = 0;
                int countBKG = 0;
                // go through the list
                foreach (ROI List_ROI in ROIList)
                {
                    // On Quantification with ROIs only
                    // Is tool ROI
                    if (((QuanificationLogic.AreaQuantificationROIs & List_ROI.ROIType) != 0) || ((EROIType.eLine & List_ROI.ROIType) != 0))
                    {
                        // Background ROIs are counted whether or not their calculation succeeds.
                        if (List_ROI.Tag == SelectorName.BackGroundROILabel)
                        {
                            countBKG++;
                        }
                        // Excecute calulation
                        // it doesnt matter if the roi is disabled
                        // because it needs maybe to be deleted in the list 
                        bool bCalculate = CalculateROI(evaluator, List_ROI);
                        nUpdates += (bCalculate) ? 1 : 0;
                    }

                }

                // no roi to calculate? global
                if (nUpdates == countBKG)
                {
                    // Frame mode runs when successful updates equal the background count, e.g.
                    // with no ROIs at all (0 equals 0) or with only the background ROI measured.
                    CalculateROI(evaluator, null);
                }
            }
            catch (Exception e)
            {
                // Errors are traced and swallowed, so one failed update does not stop later ones.
                DebugTracer dt = new DebugTracer();
                dt.Write(e);
                dt.Trace();
            }
        }

        /// <summary>
        /// Reset all gathered information in Results
        /// </summary>
        public void Reset()
        {
            // Nulling the axis makes the next enabled update create a new one; m_LastLiveClock is
            // kept.
            m_Axis = null;
            m_LiveClockOffset = 0;
            m_currentAxisPos = 0;
            _CurrentFrameIndex = 0;

            foreach (StackProfileGraphHolder SPG in m_CreatedObjects)
            {
                SPG.Dispose();
            }
            m_CreatedObjects.Clear();
            // Lets the next loaded image set the shared maximum again.
            m_Results.SetMaximalPossibleValue("OnlineStackProfile", 0);
            // Forces CheckCurrentImage to reload for any nonzero viewer id.
            m_LastID = 0;
            SubjectManager.Update();
        }

        void SetMarker()
        {
            // Needs m_Axis to be non-null; it is called only after the update handler has created
            // it.
            bool HasValues = m_Axis.Count != 0;
            double Pos = 0;
            UInt32 PosIndex = 0;

            if (HasValues)
            {
                PosIndex = m_Axis.Count - 1;
                Pos = m_Axis[PosIndex];
            }

            // Now set Markers
            if (PositionMarkers != null)
            {
                // The marker list is replaced by one marker at the newest axis point, disabled and
                // at index 0 while the axis is empty.
                PositionMarker newMarker = new PositionMarker();
                newMarker.Enabled = HasValues;
                newMarker.AxisIndex = PosIndex;
                newMarker.AxisValue = Pos;

                ClonableList<PositionMarker> _PositionMarkers = new ClonableList<PositionMarker>();
                _PositionMarkers.Add(newMarker);
                PositionMarkers.Value = _PositionMarkers;
            }
        }

        protected override void m_Observer_UpdateEvent(object source, EventArgs e)
        {
            try
            {
                // Calculation runs only when it is enabled and PreventUpdate is false.
                bool CalcEnabled =
                    m_ResourceInfoData.CalculationEnabledEntry.Value;
                CalcEnabled &= !PreventUpdate.Value;

                if (!CalcEnabled)
                {
                    // Only a real disable clears results; a block by PreventUpdate alone keeps
                    // them.
                    if (m_ClearResultsOnDisable && !m_ResourceInfoData.CalculationEnabledEntry.Value)
                    {
                        Reset();
                    }
                    return;
                }

                double currentLiveClock = m_AcquisitionLiveClock.Value;
                // A clock running backwards means a new acquisition, e.g. clock 0.2 after 35.0
                // discards the axis and all graphs.
                if (currentLiveClock < m_LastLiveClock)
                {
                    Reset();
                }

                // look for reload
                if (m_Axis == null)
                {
                    // Recreated here after construction or Reset, with seconds as its unit.
                    m_Axis = new Axis_StackProfile();
                    m_Axis.Unit = "s";
                }

                // find out if new image data are avaliable
                bool bNewLiveData = false;
                bool bNewFrame = false;

                if (m_Observer.HasEntryChanged(m_ResourceInfoData.AcquisitionCurrentFrameNr))
                {
                    uint CurrentFrameIndex = m_ResourceInfoData.AcquisitionCurrentFrameNr.Value;
                    // A frame number of 0 is accepted only while the stored index is still 0; once
                    // a nonzero frame has been accepted, a 0 is ignored.
                    if ((CurrentFrameIndex > 0) || (_CurrentFrameIndex == 0))
                    {
                        bNewFrame = true;
                        _CurrentFrameIndex = CurrentFrameIndex;
                    }
                }

                // it is o way the recognizing of the Stack frame pos
                // A possible non Stack acquisition view could set this
                // entry.
                if (m_ResourceInfoData.LiveImageDataCangendEntry != null && _CurrentFrameIndex == 0)
                {
                    // The live-data flag counts as a trigger only while no nonzero frame number
                    // has been accepted.
                    bNewLiveData =
                        m_Observer.HasEntryChanged(m_ResourceInfoData.LiveImageDataCangendEntry);
                }

                // Only these triggers can add an axis point; without one, the code below
                // recalculates at the existing last point.
                if (bNewFrame
                    || m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerCurrentImage)
                    || bNewLiveData
                    || m_Observer.HasEntryChanged(PreventUpdate))
                {
                    // The same nonzero frame again reuses the previous clock, so no new axis point
                    // is added and the last values are overwritten.
                    if ((_CurrentFrameIndex > 0) && (m_LastFrameIndex == _CurrentFrameIndex))
                    {
                        currentLiveClock = m_LastLiveClock;
                    }

                    // If the previous update was postponed by an incomplete channel mask and time
                    // has moved on, that frame is measured now, before the axis grows, so its
                    // values land on its own index.
                    if (m_LastChannelMaskWasNotComplete)
                    {
                        if (m_LastLiveClock != currentLiveClock)
                        {
                            // time to draw a new line
                            PrepareCalculation();
                            UpdateGraph();
                        }
                    }

                    m_LastFrameIndex = _CurrentFrameIndex;
                    CheckCurrentImage();

                    if (m_Axis != null && m_CurrentImage != null)
                    {
                        // With SetFirstTimePointToZero the clock of the first point becomes the
                        // offset, so that point reads 0 s.
                        if ((m_Axis.Count == 0) && m_SetFirstTimePointToZero)
                        {
                            m_LiveClockOffset = currentLiveClock;
                        }

                        // A new axis point needs a changed clock, except for the first point,
                        // which is added even at an unchanged clock.
                        if (m_LastLiveClock != currentLiveClock || m_Axis.Count == 0)
                        {
                            // Is mua stack 
                            if ((m_CurrentImage.GetImageDescription().NumberOfDimensions == 3) &&
                                (m_CurrentImage.GetImageDescription().HasDimension(EDimIdentifier.EDimZ)) &&
                                (m_CurrentImage.GetImageDescription().HasDimension(EDimIdentifier.EDimT)) &&
                                (m_CurrentImage.GetImageDescription().HasDimension(EDimIdentifier.EDimM)))
                            {
                                // Creation of new Position stack: 
                                uint NumberOfElements = (uint)(m_CurrentImage.GetImageDescription().GetDimDescription(EDimIdentifier.EDimT).NumberOfElements);
                                // The stack branch reserves one axis index for each T element at
                                // once.
                                m_Axis.AddIndexRange((int)NumberOfElements);

                                TimeSpan StackStepTime = new TimeSpan();
                                XMLImageProperties xmlProp = new XMLImageProperties(m_CurrentImage);
                                XmlDocument Properties = xmlProp.Document;
                                // The step time comes from the ScannerSettingRecord with
                                // identifier OutTriggerOnStartDeltaTime; without it, all points of
                                // the stack share one time value.
                                XmlNode ScannerSettingNode = Properties.SelectSingleNode("//ScannerSetting");

                                XmlNode TRNode = null;
                                if (ScannerSettingNode != null)
                                {
                                    TRNode = ScannerSettingNode.SelectSingleNode("//ScannerSettingRecord[@Identifier='OutTriggerOnStartDeltaTime']");
                                }
                                if (TRNode != null)
                                {
                                    CultureInfo InfoProvider = new CultureInfo("en-US", false); //neccessary for Parsing c-noation floats, cause some local have wired formating 
                                    StackStepTime = TimeSpan.FromSeconds(double.Parse(TRNode.Attributes["Variant"].InnerText, InfoProvider)); // string time (in s) to timespan 
                                }

                                for (uint i = 0; i < NumberOfElements; i++)
                                {
                                    GlobalAxisPos++;
                                    // Spreads the elements evenly over the step time, e.g. clock 5
                                    // s, offset 0, step 2 s and 4 elements give 5, 5.5, 6 and 6.5.
                                    m_Axis[m_Axis.Count - NumberOfElements + i] = currentLiveClock - m_LiveClockOffset + StackStepTime.TotalSeconds / NumberOfElements * i;
                                }
                                // SampleRange writes its rows starting at this index.
                                m_currentAxisPos = m_Axis.Count - NumberOfElements;
                            }
                            else
                            {
                                m_Axis.AddIndexRange(1);
                                GlobalAxisPos++;
                                // A single-plane image adds one point per clock, e.g. clock 12.5
                                // with offset 10 gives 2.5 s; older graph values are then trimmed.
                                m_Axis[m_Axis.Count - 1] = currentLiveClock - m_LiveClockOffset;
                                CheckGraphSize();
                            }
                        }
                    }

                    // Stored even when no point was added, so the next update compares against
                    // this clock.
                    m_LastLiveClock = currentLiveClock;
                }

                // Holders are synchronized on every enabled update, even without a new axis point,
                // so ROI edits show up at the current time point.
                PrepareCalculation();

                // one more calculation
                // for all channels
                LMSBitArray currentMask =
                    m_AcquisitionCurrentChannelMask.Value;

                // Without a loaded image the mask counts as incomplete; e.g. a full mask of 3 bits
                // against a current mask of 2 bits makes measuring wait for the missing channel.
                m_LastChannelMaskWasNotComplete =
                    m_FullChannelMask != null ?
                        m_FullChannelMask.GetNumberOfSetBits() > currentMask.GetNumberOfSetBits() :
                        true;

                // Measuring only on a complete mask avoids partial frames; a postponed frame is
                // handled by the catch-up step above.
                if (!m_LastChannelMaskWasNotComplete)
                {
                    UpdateGraph();
                }

                SetMarker();
            }
            catch (Exception exception)
            {
                // Any error resets all gathered data, so the next update starts from an empty
                // axis.
                DebugTracer trc = new DebugTracer();
                trc.Write(exception);
                trc.Trace();
                Reset();
            }
        }

        /// <summary>
        /// Updates all the stack range positions below a given roi or channels 
        /// </summary>
        /// <param name="graph">Actual graph</param>
        /// <param name="InputImage">Currently active viewer image</param>
        /// <param name="roi">Current roi</param>
        /// <param name="channel">Current channel index</param>
        unsafe void SampleRange(Graph_StackProfile graph, IImage InputImage, ROI roi, uint channel)
        {

            // Treats the input as a 2D plane whose rows are stack positions, and turns each row
            // into one mean intensity over the ROI's x range.
            DMImageDescription ImageDescr = InputImage.GetImageDescription();
            DMChannelDescription ChannelDescr = ImageDescr.GetChannelDescription((int)channel);

            DMDimensionDescription xAxis = ImageDescr.GetDimDescription(0);
            DMDimensionDescription yAxis = ImageDescr.GetDimDescription(1);

            // The accessor is disposed on both early returns and at the end.
            MemoryAccess memory = InputImage.GetMemory(false);

            // stack is 2d
            uint axislength = (uint)yAxis.NumberOfElements;

            // Flip range!!
            PointF A;
            PointF B;
            PointF T = new PointF();

            // Pixel steps
            uint PixelLength = ChannelDescr.Resolution / 8;

            double IntensityRange;
            // Number of raw levels, e.g. a resolution of 12 bits gives 4096.
            int RangeCount = 1 << (int)ChannelDescr.Resolution;

            // Calc Intensity range
            double Intensity_Min = ChannelDescr.Min;
            double Intensity_Max = ChannelDescr.Max;

            // Value of one raw step, e.g. Min 0 and Max 100 at 8 bits give 100/255 per step.
            IntensityRange = (Intensity_Max - Intensity_Min) / ((double)(RangeCount - 1));

            // is byte alignment ?
            if ((ChannelDescr.Resolution % 8) > 0)
            {
                // Rounds up to whole bytes: 12 bits gives 1 byte, then 2.
                PixelLength++;
            }

            float ImageWidth = (float)xAxis.NumberOfElements;
            float ImageHeight = (float)yAxis.NumberOfElements;

            // Maps world coordinates of the plane to pixel coordinates, with y growing from the
            // top.
            ScaleTransform ScreenMapper = new ScaleTransform();

            // Standard RALVONO Screen space is assumed
            ScreenMapper.DrawingArea = new RectangleF(0, 0, ImageWidth, ImageHeight);
            ScreenMapper.YStart = EnumYOrigin.ydo_Top;

            // World coordinates are -width/2 .. +width/2  
            // and -height/2.. +height/2 this values are equal on state 0 !!
            RectangleF WorldCoordinates = new RectangleF(
                               (float)(-xAxis.Origin - xAxis.Length / 2),
                               (float)(yAxis.Origin - yAxis.Length / 2),
                               (float)xAxis.Length,
                               (float)yAxis.Length
            );

            //check if roi is set, if not take whole x range to the model
            if (roi != null && roi is SingleROI && roi.ROIType == EROIType.eLine)
            {
                // Only a line SingleROI limits the x range, using its first two transformed
                // vertices. Any other case spans the whole world rectangle.
                SingleROI singleROI = roi as SingleROI;
                // Only the first two transformed vertices set the x range.
                PointF[] vert = singleROI.TransformedVertices;

                A = vert[0];
                B = vert[1];
            }
            else
            {
                // Without a line ROI, the whole world rectangle is sampled.
                A = new PointF(WorldCoordinates.Left, WorldCoordinates.Top);
                B = new PointF(WorldCoordinates.Right, WorldCoordinates.Bottom);
            }

            ScreenMapper.WorldCoordinates = WorldCoordinates;
           
            // Draw from A to B is standard
            // elsewise swap 

            bool bNegativROI = A.X > B.X;
            if (bNegativROI)
            {
                // After the swap, A lies left of or at B in world x.
                Swap(ref A, ref B);
            }


            float RoIWorldStart = A.X;
            float RoIWorldEnd = B.X;

            // Careful !!!
            // A defined ROI distortion
            // can effect the visibility.
            // So check those positions
            if (RoIWorldEnd <= WorldCoordinates.Left)
            {
                // ROI right is outside world space
                memory.Dispose();
                // A ROI lying wholly outside the plane adds no values.
                return;
            }
            if (RoIWorldStart >= WorldCoordinates.Right)
            {
                // ROI left is outside world space
                memory.Dispose();
                return;
            }

            // A ROI that is partly outside is clipped to the world edges.
            bool bLeftIntersect = (RoIWorldStart < WorldCoordinates.Left) && (RoIWorldEnd > WorldCoordinates.Left);

            bool bRightIntersect = (RoIWorldStart < WorldCoordinates.Right) && (RoIWorldEnd > WorldCoordinates.Right);


            if (bLeftIntersect)
            {
                A.X = WorldCoordinates.Left;
            }

            if (bRightIntersect)
            {
                B.X = WorldCoordinates.Right;
            }

            // Y spans the full height because each row is sampled separately.
            A.Y = WorldCoordinates.Top;
            B.Y = WorldCoordinates.Bottom;

            // From here on, A and B are pixel coordinates.
            A = ScreenMapper.TransWorldToScreen(A);
            B = ScreenMapper.TransWorldToScreen(B);

            // A - Start Position
            // B - Stop Position

            // Create the graph point

            byte* Data = (byte*)memory.GetMemoryPtr();
            // Moves to the first sample of this channel.
            Data += ChannelDescr.MemoryOffset.BytesInc;

            for (uint Frame = 0; Frame < axislength; Frame++)
            {
                // Each row starts at the smaller pixel x.
                if (A.X < B.X)
                {
                    T.X = A.X;
                }
                else
                {
                    T.X = B.X;
                }


                // Row index scaled to the plane height; since axislength equals the element count,
                // this is Frame itself.
                T.Y = yAxis.NumberOfElements * Frame / ((float)axislength);

                int px = (int)T.X;
                int py = (int)T.Y;

                // Number of pixels averaged, at least 1; e.g. A.X 10.2 and B.X 25.9 give 15 pixels
                // starting at x 10.
                uint range = (uint)Math.Abs(B.X - A.X);
                range = Math.Max(1, range);

                uint intensity = 0;

                // Byte offset of the row's first sample from the x and y increments.
                uint index = (uint)px * (uint)xAxis.MemoryIncrement.BytesInc +
                    (uint)py * (uint)yAxis.MemoryIncrement.BytesInc;

                switch (PixelLength)
                {
                    case 1:
                        {

                            // Sums pixels one x increment apart, then divides by the count to get
                            // the integer mean.
                            for (uint x = 0; x < range; x++)
                            {
                                // Byte are x86
                                intensity += *(Data + index + (xAxis.MemoryIncrement.BytesInc * x));
                            }
                            intensity /= range;
                        }
                        break;
                    case 2:
                        {
                            // Same summation for 16-bit samples read as UInt16.
                            for (uint x = 0; x < range; x++)
                            {
                                // 16 bpp
                                intensity += *(UInt16*)(Data + index + (xAxis.MemoryIncrement.BytesInc * x));
                            }
                            intensity /= range;
                        }
                        break;
                }

                StackProfileValue Val = new StackProfileValue();
                // Rows map onto consecutive axis indices starting at m_currentAxisPos.
                Val.AxisIndex = m_currentAxisPos + Frame;

                // Scales the raw mean into the channel's value range, e.g. a raw mean of 51 at
                // 100/255 per step gives 20.
                Val.MeanValue = Intensity_Min + IntensityRange * intensity;
                // Existing indices are overwritten and new ones appended.
                if (Val.AxisIndex < graph.Count)
                {
                    graph.Set(Val, Val.AxisIndex);
                }
                else
                {
                    graph.Add(Val);
                }

                if (m_currentAxisPos > m_Axis.Count)
                {
                    DebugTracer dt = new DebugTracer();
                    dt.WriteLine("Something wrong in Stack calculator range roi");
                    dt.Trace();
                }
            }

            memory.Dispose();

        }
        void Swap(ref PointF A, ref PointF B)
        {
            // Exchanges the two points through the ref parameters.
            PointF Temp = A;
            A = B;
            B = Temp;
        }
    }
}
