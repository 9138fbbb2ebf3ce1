/*
 * Provides bases for calculators that produce results for one image frame and a set of ROIs.
 * SubCalculatorBase tracks the multi-image index, whether values are relative to the largest
 * possible value, and an outdated flag that such changes raise. SubCalculatorSingleFrame loads the
 * image in Reset, watches its data status, and cuts out the frame at the current dimension
 * position. UpdateOutputs has the derived class create results per ROI and keeps them keyed by ROI
 * subject ID, so they can be disposed once the ROI goes away. The outdated flag is cleared only
 * after outputs were actually created.
 */
using System;
using System.Collections;
using CommonDataStructures.ROIs;
using CommonDataStructures;
using CommonDataStructures.Extensions;
using LMSDataContainerWrapper;
using SoftwarePatterns;
using ImageProcessing;

namespace Quantification
{
    public abstract class SubCalculatorBase : IDisposable
    {
        /// <summary>
        /// Starts at the value for which CalculatorBase builds no image prefix.
        /// </summary>
        protected int _MultiImageIndex = CalculatorBase.InvalidMultiImageIndex;

        public int MultiImageIndex
        {
            get
            {
                return _MultiImageIndex;
            }
            set 
            {
                // Any other index marks results outdated. Assigning the current index leaves the
                // flag as it is.
                _ResultsOutdated |= (_MultiImageIndex != value);
                _MultiImageIndex = value;
            }
        }

        public int MultiImageCount { get; set; }

        /// <summary>
        /// Starts true so the first output pass computes every ROI.
        /// </summary>
        protected bool _ResultsOutdated = true;
        protected bool _CreateRelativeValues = false;
        public bool CreateRelativeValues
        {
            protected get 
            {
                // if the maximum is 0, no relative values are needed
                return MaxPossibleValue != 0 && this._CreateRelativeValues; 
            }
            set 
            {
                // Because the getter includes the MaxPossibleValue check, the old and new values
                // are effective values. With MaxPossibleValue 0, setting true leaves the flag as
                // it is.
                bool oldValue = CreateRelativeValues;
                this._CreateRelativeValues = value;
                // if nothing changed, the flag stays as it is
                _ResultsOutdated |= (CreateRelativeValues != oldValue);
            }
        }

        //we need a system to have correct output
        public CommonDataStructures.SISystem.LMSQuantityConfiguration SystemOfUnits { protected get; set; }

        protected SubCalculatorBase()
        {
        }

        /// <summary>
        /// Set by index, relative-value and frame changes; cleared in CreateOutputs(ROI,
        /// ROIToChannelInfo) only when outputs were created.
        /// </summary>
        public bool NeedsRecalculation { get { return _ResultsOutdated; } }

        /// <summary>
        /// Set in Reset from CalculateMaxPossibleValue; a value of 0 turns relative values off.
        /// </summary>
        public double MaxPossibleValue { get; protected set; }
        public double MinPossibleValue { get; protected set; }

        /// <summary>
        /// With relative values the range is reported as 0 to 100 instead of the raw range, for
        /// example 0 to 100 instead of 0 to 4095.
        /// </summary>
        public double MaxPossibleValueUsed
        {
            get
            {
                if (CreateRelativeValues)
                    return 100.0;
                else
                    return MaxPossibleValue;
            }
        }
        public double MinPossibleValueUsed
        {
            get
            {
                if (CreateRelativeValues)
                    return 0;
                else
                    return MinPossibleValue;
            }
        }

        public abstract void Dispose();
    }

    /// <summary>
    /// Produces results for a single frame of one image: the derived class supplies the per-ROI
    /// calculation and names, and this class handles image loading, frame extraction, observer
    /// updates and the lifetime of result objects.
    /// </summary>
    public abstract class SubCalculatorSingleFrame : SubCalculatorBase
    {
        /// <summary>
        /// One filter instance is reused; ResetSubImage sets its input image before each GetFrame
        /// call.
        /// </summary>
        protected ImageProcessing.FrameFilter _FrameFilter = new ImageProcessing.FrameFilter();
        protected QuantificationResults m_Results;
        protected DMImage m_CurrentImage = null;
        protected IImage m_CurrentSubImage = null;
        /// <summary>
        /// Selects the frame; ResetSubImage only extracts a frame when these positions contain the
        /// image's dimensions.
        /// </summary>
        protected DimensionVector<ulong> _CurrentDimPositions = null;

        protected ITSubjectEntryReadOnly<uint> m_ImageDataStatusEntry = null;
        protected IObserver _Observer;

        /// <summary>
        /// Maps ROI subject IDs to the ROIToChannelInfo holding that ROI's result objects;
        /// UpdateOutputs rebuilds it and swaps it in.
        /// </summary>
        private Hashtable m_ROIToChannelsMap = new Hashtable();

        public abstract string CalculatorTypeGraphName
        {
            get;
        }
        public abstract string CalculatorTypeTableName
        {
            get;
        }


        /// <summary>
        /// The observer must exist before Reset, because Reset registers the image's data status
        /// entry with it.
        /// </summary>
        public SubCalculatorSingleFrame(int multiImageIndex, int multiImageCount, QuantificationResults results, int currentImageID, DimensionVector<ulong> currentDimePos, CommonDataStructures.SISystem.LMSQuantityConfiguration systemOfUnits)
        {
            MultiImageIndex = multiImageIndex;
            MultiImageCount = multiImageCount;
            SystemOfUnits = systemOfUnits;

            m_Results = results;

            _CurrentDimPositions = currentDimePos;

            _Observer = SubjectManager.CreateObserver(this.GetType().ToString());
            _Observer.UpdateEvent += new ObserverUpdateHandler(this.OnObserverUpdateEvent);

            Reset(currentImageID);
        }

        /// <summary>
        /// Results are disposed first, and the status entry is unregistered before the observer is
        /// disposed. The loaded image is owned and disposed; the sub image is only dropped.
        /// </summary>
        public override void Dispose()
        {
            ResetROIs();

            if (m_ImageDataStatusEntry != null)
            {
                _Observer.UnRegister(m_ImageDataStatusEntry);
                m_ImageDataStatusEntry = null;
            }

            if (_Observer != null)
            {
                _Observer.UpdateEvent -= new ObserverUpdateHandler(this.OnObserverUpdateEvent);
                _Observer.Dispose();
                _Observer = null;
            }

            m_CurrentSubImage = null;

            if (m_CurrentImage != null)
                m_CurrentImage.Dispose();
            m_CurrentImage = null;
            m_Results = null;
        }

        protected QuantificationResults Results
        {
            get { return m_Results; }
        }

        public int CurrentImageID
        {
            // 0 stands for no image, the same value Reset treats as no image.
            get { return m_CurrentImage == null ? 0 : m_CurrentImage.ElementID; }
        }

        public DimensionVector<ulong> CurrentDimPosition
        {
            get { return this._CurrentDimPositions; }
            // A changed position extracts the frame again and marks the results outdated through
            // ResetSubImage.
            set
            {
                if (_CurrentDimPositions != value)
                {
                    _CurrentDimPositions = value;
                    ResetSubImage();
                }
            }
        }

        /// <summary>
        /// Defaults to false, so no outputs are created until it is set.
        /// </summary>
        public bool EnableCalculation { get; set; }

        /// <summary>
        /// Moves the entries of ROIs that are still present and pass roiFilter into a new map and
        /// recalculates those whose subject status changed, or all of them when results are
        /// outdated. Entries left in the old map belong to ROIs that disappeared or no longer pass
        /// the filter; ResetROIs disposes their results before the new map replaces the old one.
        /// Without an image the map is left unchanged.
        /// </summary>
        public void UpdateOutputs(EROIType roiFilter, ObjectChangeDescription OCD)
        {
            if (m_CurrentImage == null)
                return;

            ROISet roiSet = (ROISet)OCD.Object;
            Hashtable newROIToChannelMap = new Hashtable();
            // Read once: creating the outputs of one ROI clears the flag for the ROIs after it.
            bool bResultsOutdated = NeedsRecalculation;

            // split already reserved and freed resources
            foreach (ROI roi in roiSet)
            {
                // roiFilter is a bit mask; an ROI passes if any of its type bits is set in it.
                if ((roiFilter & roi.ROIType) > 0)
                {
                    bool bDoCalculation = true;
                    ulong SubjectID = roi.SubjectEntry.ID;
                    if (m_ROIToChannelsMap.Contains(SubjectID))
                    {
                        ROIToChannelInfo info = (ROIToChannelInfo)m_ROIToChannelsMap[SubjectID];
                        newROIToChannelMap.Add(SubjectID, info);
                        if (roi.SubjectEntry.Status == info.LastROISate)
                            bDoCalculation = false;
                        // Removing the reused entry keeps ResetROIs below from disposing results
                        // that are still in use.
                        m_ROIToChannelsMap.Remove(SubjectID);
                    }

                    if (bDoCalculation || bResultsOutdated)
                    {
                        ROIToChannelInfo newInfo = null;
                        bool bFreed = false;
                        // An entry carried over from the old map is already in the new map and is
                        // not added again; a second Hashtable.Add with the same key would throw.
                        if (newROIToChannelMap.Contains(SubjectID))
                        {
                            bFreed = true;
                            newInfo = (ROIToChannelInfo)newROIToChannelMap[SubjectID];
                        }
                        else
                            newInfo = new ROIToChannelInfo();

                        if (bDoCalculation || bResultsOutdated)
                            CreateOutputs(roi, newInfo);

                        if (!bFreed)
                        {
                            newROIToChannelMap.Add(SubjectID, newInfo);
                        }
                    }
                }
            }

            // At this point the old map holds only entries with no matching ROI, so only their
            // results are disposed.
            ResetROIs();

            m_ROIToChannelsMap = newROIToChannelMap;
        }

        protected abstract void CreateOutputs(int multiImageIndex, ROI roi, ROIToChannelInfo Info);

        /// <summary>
        /// The ROI and info last passed in; the observer callback recalculates only this pair when
        /// data status changes.
        /// </summary>
        ROI _Roi;
        ROIToChannelInfo _RoiChannelInfo;
        public void CreateOutputs(ROI roi, ROIToChannelInfo info)
        {
            _Roi = roi;
            _RoiChannelInfo = info;
            if (m_CurrentSubImage != null)
            {
                bool createdOutputs = this.CreateOutputs();
                // The flag is cleared only if outputs were created; when calculation is disabled
                // or the ROI is gone, it stays set.
                _ResultsOutdated = !createdOutputs && _ResultsOutdated;
            }
        }

        /// <summary>
        /// Event destination for changes in the elements which is watched regarding there data status.
        /// </summary>
        /// <param name="source">Object that raises the event.</param>
        /// <param name="e">Arguments for the event that is passed to the receiver of the event.</param>
        private void OnObserverUpdateEvent(object source, EventArgs e)
        {
            // A data status change extracts the frame again before the remembered ROI is
            // recalculated.
            if (_Observer.HasEntryChanged(this.m_ImageDataStatusEntry))
            {
                ResetSubImage();
            }
            CreateOutputs();
        }

        private bool CreateOutputs()
        {
            bool createdOutputs = false;
            // Needs calculation enabled, a remembered ROI that is not disposed, its info and an
            // extracted frame.
            if (EnableCalculation && _Roi != null && !_Roi.Disposed && _RoiChannelInfo != null)
            {
                if (m_CurrentSubImage != null)
                {
                    CreateOutputs(MultiImageIndex, _Roi, _RoiChannelInfo);
                    createdOutputs = true;
                }
            }
            return createdOutputs;
        }

        /// <summary>
        /// Disposes every result object of every ROI entry and empties the map, so all outputs must
        /// be created again.
        /// </summary>
        public void ResetROIs()
        {
            foreach (ROIToChannelInfo roiToChannel in m_ROIToChannelsMap.Values)
            {
                foreach (ResultObject resultObject in roiToChannel.ChannelGraphResults)
                    resultObject.Dispose();
                foreach (ResultObject resultObject in roiToChannel.ChannelTableResults)
                    resultObject.Dispose();
                foreach (ResultObject resultObject in roiToChannel.OtherResults)
                    resultObject.Dispose();

                roiToChannel.ChannelGraphResults.Clear();
                roiToChannel.ChannelTableResults.Clear();
                roiToChannel.OtherResults.Clear();
            }
            m_ROIToChannelsMap.Clear();
        }

        /// <summary>
        /// Clearing the recorded status makes the next UpdateOutputs recalculate each ROI whose
        /// subject status is not 0.
        /// </summary>
        public void ResetROIState()
        {
            foreach (ROIToChannelInfo info in m_ROIToChannelsMap.Values)
            {
                info.LastROISate = 0;
            }
        }

        /// <summary>
        /// Drops all ROI results and releases the previous image before loading the new one. ID 0
        /// leaves the calculator without an image. The data status entry is registered only if it
        /// is valid. An element that is not a DMImage is disposed, and a DMException leaves the
        /// calculator without an image.
        /// </summary>
        public void Reset(int currentImageID)
        {
            try
            {

                ResetROIs();

                m_CurrentSubImage = null; // reference not owned
                if (m_CurrentImage != null)
                    m_CurrentImage.Dispose();
                m_CurrentImage = null;

                if (currentImageID == 0)
                    return;

                if (m_ImageDataStatusEntry != null)
                {
                    _Observer.UnRegister(m_ImageDataStatusEntry);
                    m_ImageDataStatusEntry = null;
                }
                CommonDataStructures.DCNode node = ExperimentManager.GetNode(currentImageID);
                if (node != null)
                {
                    m_ImageDataStatusEntry = node.DataStatus;
                    if (m_ImageDataStatusEntry != null && m_ImageDataStatusEntry.IsValid)
                        _Observer.Register(m_ImageDataStatusEntry);
                }

                DMObject DMobj = DataContainerClient.Instance().GetFactory().GetElement(currentImageID);
                if (DMobj is DMImage)
                {
                    m_CurrentImage = (DMImage)DMobj;
                    // Computed before ResetSubImage so the value range is up to date once the
                    // frame exists.
                    MaxPossibleValue = CalculateMaxPossibleValue();
                    ResetSubImage();
                }
                else if (DMobj != null)
                    DMobj.Dispose();
            }
            catch (DMException)
            {

            }
        }

        /// <summary>
        /// Largest channel maximum of the image, so channels with maxima 255 and 4095 give 4095;
        /// without an image the result is 0.
        /// </summary>
        protected virtual double CalculateMaxPossibleValue()
        {
            double retVal = 0;
            DMImageDescription desc = (m_CurrentImage == null) ? null : m_CurrentImage.GetImageDescription();
            for (int i = 0; desc != null && i < desc.NumberOfChannels; ++i)
            {
                retVal = Math.Max(retVal, desc.GetChannelDescription(i).Max);
            }
            return retVal;
        }

        /// <summary>
        /// The frame is cleared first, so every early return leaves no frame and outputs are
        /// skipped. Those returns also leave the outdated flag unchanged. An extraction error is
        /// traced and likewise leaves no frame.
        /// </summary>
        private void ResetSubImage()
        {
            m_CurrentSubImage = null;
            if (m_CurrentImage == null)
                return;
            DMImageDescription imgDesc = m_CurrentImage.GetImageDescription();
            if (!_CurrentDimPositions.Contains(imgDesc.GetDimensions()))
                return;
            try
            {
                _FrameFilter.InputImage = m_CurrentImage;
                m_CurrentSubImage = _FrameFilter.GetFrame(_CurrentDimPositions);
            }
            catch (Exception e)
            {
                SoftwarePatterns.LMSTrace.Exception(e);
            }
            // Reached after every extraction attempt, successful or not, so the next pass
            // recalculates all ROIs.
            _ResultsOutdated = true;
        }

    }
}
