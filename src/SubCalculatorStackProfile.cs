/*
 * Computes stack profiles: for each region of interest and channel, one value per position along a
 * chosen stack dimension, taken across the images below one element and published as curves and
 * tables in result objects. Init gathers the images, sorts them by time stamp into a work list and
 * sets the expected axis length. PrepareCalculation then matches ROIs to graph holders and builds
 * per-channel lookups, and the caller calls OnCalculateSomeSteps until it returns false. That
 * method keeps its cursor in fields, so each call handles a bounded number of frames and resumes
 * where the last one stopped. The shared axis is filled per image as the calculation reaches it.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LMSDataContainerWrapper;
using CommonDataStructures;
using CommonDataStructures.ROIs;
using CommonDataStructures.SISystem;
using CommonDataStructures.Extensions;
using ResLibrary.ViewModel;
using CommonDataStructures.Attachments;
using SoftwarePatterns;

namespace Quantification
{
    ////--------------------------------------------------------------------------------------------------
    ///// <summary>
    ///// SubCalculator for StackProfile Calculations
    ///// </summary>
    ////--------------------------------------------------------------------------------------------------
    internal class SubCalculatorStackProfile : SubCalculatorBase
    {
        /// <summary>
        /// Result store from which CreateHolders obtains the graph and table result objects;
        /// Dispose drops the reference.
        /// </summary>
        private QuantificationResults m_Results;
        /// <summary>
        /// Its Value selects the dimension the profile runs along; it is read afresh in Init,
        /// PrepareCalculation, CheckDimsChanged and every calculation step.
        /// </summary>
        private ITSubjectEntry<EStackProfileDimIdentifier> m_WorkingStackDimension;

        private int m_ElementID;

        // -- variable per channel
        private Axis_StackProfile m_Axis;
        /// <summary>
        /// Largest channel count among the collected images, or 1 when profiling along logical
        /// channels; it sizes m_ChannelList and sets how many holders CreateHolders makes per ROI,
        /// so Init must run before PrepareCalculation.
        /// </summary>
        private int m_NumberOfChannels;
        /// <summary>
        /// Image with the most channels, used only to pick channel colours for new result objects.
        /// </summary>
        private DMImage m_MostChannelsImage;

        private DMImage m_ShadingMatrix;

        //List of generated Data Lists for each Channel
        private List<StackProfileGraphHolder> m_Data = new List<StackProfileGraphHolder>();

        // -- sorted by channel
        private Dictionary<UInt32, StackProfileGraphHolder>[] m_ChannelList;

        /// <summary>
        /// Index into m_SubLoopImageList of the entry being processed; together with the next four
        /// fields it forms the cursor that lets OnCalculateSomeSteps stop and resume.
        /// </summary>
        private UInt32 m_CurrentCalcImage;
        /// <summary>
        /// Position of the next frame to read within the current entry along the stack dimension;
        /// set back to 0 when moving to the next entry.
        /// </summary>
        private UInt32 m_CurrentImageFrame;
        /// <summary>
        /// Index of the point to write in each graph. It advances once per processed frame but not
        /// for frames skipped by a do-not-evaluate attachment, so it can lag behind
        /// m_CurrentGlobalFrameCount.
        /// </summary>
        private UInt32 m_CurrentGraphIndex;
        /// <summary>
        /// Frames passed over all entries so far, skipped ones included; stored as the axis
        /// position of each value and compared with m_MaxNumberOfAxisEntries to end the run.
        /// </summary>
        private UInt32 m_CurrentGlobalFrameCount;
        /// <summary>
        /// Axis position of the first line of the current frame in line-scan mode; it advances by
        /// the number of lines per frame rather than by one.
        /// </summary>
        private UInt32 m_currentAxisPos;

        /// <summary>
        /// Image nodes below m_ElementID that contain the working dimension, in the order the
        /// experiment manager returned them.
        /// </summary>
        private List<DCNode> m_ImageList = new List<DCNode>();
        /// <summary>
        /// Work list the calculation walks: one entry per image, or one per normalized-channel
        /// element, kept sorted by time stamp through AddSubLoopImage.
        /// </summary>
        private List<SubLoopImageNode> m_SubLoopImageList = new List<SubLoopImageNode>();

        /// <summary>
        /// Axis start index of each entry added to the axis, in calculation order; GetAxisInfo adds
        /// a frame offset to it.
        /// </summary>
        private List<UInt64> m_ImageToAxisIndexList = new List<UInt64>();
        /// <summary>
        /// Evaluated ROIs by subject ID; key 0 with a null ROI stands for the whole frame when no
        /// ordinary ROI has holders.
        /// </summary>
        private Dictionary<UInt64, CommonDataStructures.ROIs.ROI> m_ROITable = new Dictionary<UInt64, ROI>();

        /// <summary>
        /// Total axis length expected for all images, computed in Init; the calculation stops once
        /// m_CurrentGlobalFrameCount reaches it.
        /// </summary>
        private UInt32 m_MaxNumberOfAxisEntries;
        /// <summary>
        /// Whether m_FirstTimeStamp has been set, either from the collection in Init or from the
        /// first image stamp that reaches the axis; time axis values are seconds relative to that
        /// stamp.
        /// </summary>
        private Boolean m_bFirstTimeStampFound;
        private DateTime m_FirstTimeStamp = DateTime.Now;
        /// <summary>
        /// Unit of channel 0 of the last image scanned by Init, used as graph unit when values are
        /// absolute.
        /// </summary>
        private String m_ChannelUnit = "";
        /// <summary>
        /// Cleared in Init when any image has fewer time stamps than frames; the logical-T axis
        /// then shows 1-based frame numbers instead of seconds.
        /// </summary>
        private bool m_bLogicalTUsesTimeStamps = true;
        /// <summary>
        /// Last value written to the axis, so an entry without usable time stamps continues the
        /// time axis from where the previous one ended.
        /// </summary>
        private double m_LastTime;
        /// <summary>
        /// Shift subtracted from every line-scan time value when several entries are combined,
        /// taken from the first frame so the axis starts at zero.
        /// </summary>
        private double m_FirstXTOffset;
        /// <summary>
        /// Set when the collection has its own time stamp and Init left out some of its elements;
        /// line-scan axes then keep their offset from the collection stamp instead of starting at
        /// zero.
        /// </summary>
        private Boolean m_bMustUseFirstColTimeStamp;

        /// <summary>
        /// Viewer positions of every non-plane dimension except the working one, as of the last
        /// CheckDimsChanged; used both to detect viewer changes and to pick the plane read in those
        /// dimensions.
        /// </summary>
        private Dictionary<EDimIdentifier, UInt64> m_OtherStackPositions = new Dictionary<EDimIdentifier, UInt64>();
        /// <summary>
        /// Index into m_SubLoopImageList of the entry the viewer shows, or InvalidIndex.
        /// </summary>
        private UInt64 m_CurrentImageIndex = CalculatorStackProfile.InvalidIndex;
        /// <summary>
        /// Viewer position along the working dimension, or for logical T the frame index computed
        /// from all positions; InvalidIndex when unknown.
        /// </summary>
        private UInt64 m_CurrentViewerIndex = CalculatorStackProfile.InvalidIndex;


        /// <summary>
        /// Only stores its inputs and creates an empty axis and an empty channel table; nothing is
        /// calculated until Init and PrepareCalculation have run.
        /// </summary>
        public SubCalculatorStackProfile(QuantificationResults results, LMSQuantityConfiguration systemOfUnits, ITSubjectEntry<EStackProfileDimIdentifier> workingStackDimension, int selectedElementID, int multiImageIndex, int multiImageCount)
        {
            m_Results = results;
            m_WorkingStackDimension = workingStackDimension;
            m_ElementID = selectedElementID;
            _MultiImageIndex = multiImageIndex;
            MultiImageCount = multiImageCount;
            SystemOfUnits = systemOfUnits;

            // First per Calculation variables
            m_ChannelList = new Dictionary<uint, StackProfileGraphHolder>[0];
            m_Data.Clear();

            // Now we are preparing our variable data structures
            m_Axis = new Axis_StackProfile();
            m_NumberOfChannels = 0;
        }

        /// <summary>
        /// Set by CheckDimsChanged (or by Init when that call returns early); InvalidIndex when the
        /// viewed image is not in the work list.
        /// </summary>
        public ulong CurrentImageIndex
        {
            get { return m_CurrentImageIndex; }
        }

        public ulong CurrentViewerIndex
        {
            get
            {
                return m_CurrentViewerIndex;
            }
        }

        public int ElementID
        {
            get { return m_ElementID; }
        }

        /// <summary>
        /// Maps an entry index and a frame within it onto the shared axis: the entry's start index
        /// plus the frame gives the axis index, e.g. starts [0, 10] with imageIndex 1 and
        /// frameIndex 3 give 13. Returns false with index and value 0 when the entry is not yet on
        /// the axis, and false with the computed index but value 0 when that index lies beyond the
        /// axis.
        /// </summary>
        public bool GetAxisInfo(ulong imageIndex, ulong frameIndex, out ulong index, out double value)
        {
            bool result = imageIndex < (ulong)m_ImageToAxisIndexList.Count;
            value = 0;
            index = 0;

            if (result)
            {
                index = m_ImageToAxisIndexList[(int)imageIndex];
                index += frameIndex;
                result = result && index < m_Axis.Count;
                if (result)
                    value = m_Axis[(UInt32)index];
            }

            return result;
        }

        //--------------------------------------------------------------------------------------------------
        /// <summary>
        /// Initializes the internal Objects to Draw Stackprofiles based on the ROI's defined in the 
        /// external list.
        /// </summary>
        /// <param name="listROIs">List of ROI's</param>
        /// <returns>true if at least one graph has to be calculated; false otherwise</returns>
        //--------------------------------------------------------------------------------------------------
        public bool PrepareCalculation(List<ROI> listROIs)
        {
            List<StackProfileGraphHolder> newData = new List<StackProfileGraphHolder>();
            m_ROITable.Clear();

            EStackProfileDimIdentifier lastDim = m_WorkingStackDimension.Value;
            int regionholderCount = 0;

            // Filters ROIs by shape: line-scan profiles use only ROIs with the line flag, all
            // others use ROIs with polygon, rectangle or ellipse flags, or exactly a spline or a
            // line.
            foreach (ROI roi in listROIs)
            {
                if (lastDim == EStackProfileDimIdentifier.eDim_lines)
                {
                    if ((roi.ROIType & EROIType.eLine) == 0)
                        continue;
                }
                else if ((roi.ROIType & (EROIType.ePolygon | EROIType.eRectangle | EROIType.eEllipse)) == 0
                  && roi.ROIType != EROIType.eSpline && roi.ROIType != EROIType.eLine)
                    continue;

                bool createNew = true;
                UInt64 id = roi.SubjectEntry.ID;

                // Dictionary.Add throws when two ROIs share a subject ID, so IDs in listROIs must
                // be unique.
                m_ROITable.Add(id, roi);

                int oldDataLength = m_Data.Count;
                // A ROI has one holder per channel, so the search runs backwards to allow RemoveAt
                // without skipping entries. If the ROI state changed, the old holder stays in
                // m_Data, so the cleanup loop disposes it and createNew makes fresh holders; if
                // unchanged, the holder moves to newData with its curve.
                for (int i = (oldDataLength - 1); i >= 0; i--)
                {
                    StackProfileGraphHolder graph = m_Data[i];

                    if (graph.ROIID == id)
                    {
                        if (graph.LastROIState != roi.SubjectEntry.Status)
                        {
                            createNew = true;
                            graph.LastROIState = 0;
                            graph.SetColor(roi.ROIColor);
                        }
                        else
                        {
                            createNew = false;
                            newData.Add(graph);
                            // Background-ROI holders are counted so that whole-frame holders are
                            // still added below when only background ROIs remain.
                            if (roi.Tag == SelectorName.BackGroundROILabel)
                                regionholderCount++;

                            m_Data.RemoveAt(i);
                        }
                    }
                }

                if (createNew)
                {
                    List<StackProfileGraphHolder> holders = CreateHolders(roi);
                    newData.AddRange(holders);

                    if (roi.Tag == SelectorName.BackGroundROILabel)
                        regionholderCount += holders.Count;
                }
            }

            //clean out all others
            foreach (StackProfileGraphHolder holder in m_Data)
            {
                // What is left in m_Data belongs to ROIs no longer listed or to ROIs whose state
                // changed; their resources are released before the list is replaced.
                holder.Dispose();
            }

            m_Data.Clear();
            m_Data = newData;


            // True when every holder belongs to a background ROI, including when there are none at
            // all; then ID 0 with a null ROI is added so the whole frame is profiled per channel.
            // Example: one background ROI and two channels give two holders and a count of 2, so
            // whole-frame holders are added.
            if (m_Data.Count == regionholderCount)
            {
                m_ROITable.Add(0, null);
                m_Data.AddRange(CreateHolders(null));
            }
            

            // Rebuilt for the current channel count. Only holders whose LastROIState is 0 enter
            // it, and OnCalculateSomeSteps evaluates only holders it finds here; the key is the
            // ROI ID cast to UInt32.
            m_ChannelList = new Dictionary<uint, StackProfileGraphHolder>[m_NumberOfChannels];
            // Init Per channel List  and fill graphs in respect to created ROI's
            bool bChannelUsed = false;
            foreach (StackProfileGraphHolder graph in m_Data)
            {
                if (graph.LastROIState == 0)
                {
                    bChannelUsed = true;
                    if (m_ChannelList[graph.ChannelNumber] == null)
                        m_ChannelList[graph.ChannelNumber] = new Dictionary<UInt32, StackProfileGraphHolder>();

                    m_ChannelList[graph.ChannelNumber].Add((UInt32)graph.ROIID, graph);
                }
            }



            // Resets the cursor so the next OnCalculateSomeSteps starts at the first entry; the
            // axis is kept, and the position check in OnCalculateSomeSteps keeps its values from
            // being appended again.
            m_CurrentGlobalFrameCount = 0;

            m_CurrentCalcImage = 0;
            m_CurrentImageFrame = 0;
            m_CurrentGraphIndex = 0;

            // False when no holder needs calculating.
            if (!bChannelUsed)
                return false;

            return true;
        }

        /// <summary>
        /// Returns true when the viewer shows an unknown image, a position set lacking the image's
        /// dimensions, or a different position along any dimension other than the working one,
        /// meaning the profile must be recomputed; moves along the working dimension only update
        /// m_CurrentViewerIndex. A DMException also counts as a change. When it gets past the early
        /// returns it refreshes m_CurrentViewerIndex, m_CurrentImageIndex and
        /// m_OtherStackPositions.
        /// </summary>
        public bool CheckDimsChanged(int viewerCurrentImageID, DimensionVector<UInt64> viewerDimPositions)
        {           
            try
            {
                DMImage currentImage = DataContainerClient.Instance().GetFactory().GetElement(viewerCurrentImageID) as DMImage;
                if (currentImage == null)
                    return true;

                DMImageDescription imgDesc= currentImage.GetImageDescription();   
                                
                if (!viewerDimPositions.Contains(imgDesc.GetDimensions()))
                    return true;


                m_CurrentViewerIndex = CalculatorStackProfile.InvalidIndex;

                // go through the dimensions and find the one the graph is focused on
                // this also means we have to connect the new calculated index on the dims
                // because a change of every environment positioner invalidates the graph   
                Dictionary<EDimIdentifier, UInt64> otherStackPositions = new Dictionary<EDimIdentifier, UInt64>();
                UInt64 channelPosition = 0;
            
                
                // Starts at 2 because dimensions 0 and 1 form the image plane. The normalized
                // channel position is kept for picking the work-list entry and, unless it is the
                // working dimension, is also stored with the other positions.
                for (int i = 2; i < imgDesc.NumberOfDimensions; i++)
                {
                    DMDimensionDescription desc = imgDesc.GetDimDescription(i);
                    if (desc.DimID == EDimIdentifier.EDimNormalizedChannel)
                    {
                        channelPosition = viewerDimPositions.Get(desc.DimID);
                    }

                    // Compared as integers because the working dimension uses the stack-profile
                    // enum.
                    if ((int)desc.DimID == (int)this.m_WorkingStackDimension.Value)
                    {
                        m_CurrentViewerIndex = viewerDimPositions.Get(desc.DimID);
                        continue;
                    }

                    UInt64 curPosition = viewerDimPositions.Get(desc.DimID);
                    otherStackPositions.Add(desc.DimID, curPosition);
                }

                // Logical T has no dimension of its own, so the viewer index becomes the frame
                // index of all positions; the channel position is zeroed on a clone first, so the
                // caller's vector stays as it is and the channel does not shift the frame index.
                if (m_CurrentViewerIndex == CalculatorStackProfile.InvalidIndex)
                {
                    if (m_WorkingStackDimension.Value == EStackProfileDimIdentifier.eDim_LogicalT)
                    {
                        DimensionVector<UInt64> preparedViewerDimPositions = viewerDimPositions;
                        if (viewerDimPositions.Contains(EDimIdentifier.EDimNormalizedChannel))
                        {
                            preparedViewerDimPositions = viewerDimPositions.Clone() as DimensionVector<UInt64>;
                            preparedViewerDimPositions.Set(EDimIdentifier.EDimNormalizedChannel, 0);
                        }
                        m_CurrentViewerIndex = imgDesc.CalculateImageFrameIndex(preparedViewerDimPositions);
                    }
                }

                m_CurrentImageIndex = CalculatorStackProfile.InvalidIndex;
                UInt64 index = 0;
                // Counts entries up to the first one for the viewed image; an entry with a loop
                // number must also match the viewer's channel position, otherwise the search goes
                // on. Example: entries [A ch0, A ch1, B] with the viewer on A at channel 1 give
                // index 1.
                foreach (var slImg in m_SubLoopImageList)
                {
                    if (slImg.Node.ElementID == viewerCurrentImageID)
                    {
                        if (slImg.LoopNr != UInt64.MaxValue)
                        {
                            if (slImg.LoopNr != channelPosition)
                            {
                                index++;
                                continue;
                            }

                            m_CurrentImageIndex = index;
                            break;
                        }
                        else
                        {
                            m_CurrentImageIndex = index;
                            break;
                        }
                    }
                    index++;
                }

                // now check if the positions are the same
                bool equalPositions = false;
                
                // Positions count as equal only when both maps hold the same keys with the same
                // values; the first call compares against an empty map, so any recorded position
                // reports a change.
                if (otherStackPositions.Count == m_OtherStackPositions.Count)
                {
                    equalPositions = true;
                    foreach (KeyValuePair<EDimIdentifier, UInt64> kvp in otherStackPositions)
                    {
                        if (!m_OtherStackPositions.ContainsKey(kvp.Key))
                        {
                            equalPositions = false;
                            break;
                        }
                        if (kvp.Value != m_OtherStackPositions[kvp.Key])
                        {
                            equalPositions = false;
                            break;
                        }
                    }
                }

                // Stored so the next call compares against this viewer state.
                m_OtherStackPositions = otherStackPositions;

                return !equalPositions;
            }
            catch (DMException)
            {
                // Reading the image or its description failed; the caller is told to recompute.
                return true;
            }
        }

        //--------------------------------------------------------------------------------------------------
        /// <summary>
        /// Initializes this calculator to Calculate Profiles of the Images related to m_ElementID. 
        /// </summary>
        /// <param name="statusEntries">List to Save the Entries of all Stati of involved images and it's datastates</param>
        /// <param name="currentImgID">the Element ID of the Image, currently displayed in the viewer</param>
        /// <param name="viewerDimPositions">the Dimension Positions of all Environment Positioners in the Viewer</param>
        /// <returns>true if there are axis entries to calculate; false otherwise</returns>
        //--------------------------------------------------------------------------------------------------
        public bool Init(ArrayList statusEntries, int currentImgID, DimensionVector<UInt64> viewerDimPositions)
        {            
            // Must run before PrepareCalculation: collects the images, builds the time-sorted work
            // list, sets the time reference and expected axis length and determines the channel
            // count. Returns false for the void dimension or when no axis entries are expected.
            EStackProfileDimIdentifier currentStackPositioner = this.m_WorkingStackDimension.Value;
            if (currentStackPositioner == EStackProfileDimIdentifier.eDim_void)
                return false;

            // Along logical channels every channel becomes a stack position, so one holder per ROI
            // suffices.
            if (currentStackPositioner == EStackProfileDimIdentifier.eDim_LogicalChannel)
                m_NumberOfChannels = 1;



            List<DCNode> elementsToRead = ExperimentManager.CreateInputList(m_ElementID, typeof(DMImage), false);


            m_SubLoopImageList.Clear();
            m_ImageList.Clear();
            m_MostChannelsImage = null;
            DCNode MostChannelsNode = null;



            // Assumed true until an image turns out to lack time stamps.
            m_bLogicalTUsesTimeStamps = true;

            m_ImageToAxisIndexList.Clear();
            m_CurrentImageIndex = CalculatorStackProfile.InvalidIndex;

            foreach (DCNode img in elementsToRead)
            {
                // Only images with at least two dimensions that contain the working dimension take
                // part.
                DMImageDescription imageDescription = img.ImageDescription;
                // process images
                if (imageDescription.NumberOfDimensions >= 2 
                    &&  HasDescriptionDimension(imageDescription, currentStackPositioner))
                {
                    if (currentStackPositioner == EStackProfileDimIdentifier.eDim_LogicalT)
                    {
                        UInt64 numberOfFrames = imageDescription.NumberOfFrames;
                        // Example: 3 stamps, 2 channels and 10 frames give 6 < 10, so the whole
                        // logical-T axis falls back to frame numbers.
                        if (img.TimeStampList.Count * img.ImageDescription.NumberOfChannels < (int)numberOfFrames)
                        {
                            m_bLogicalTUsesTimeStamps = false;
                        }
                    }

                    if (img.ElementID == currentImgID)
                    {
                        // Index within m_ImageList; the CheckDimsChanged call at the end replaces
                        // it with the index into m_SubLoopImageList unless that call returns
                        // early.
                        m_CurrentImageIndex = (UInt64)m_ImageList.Count;
                    }

                    m_ImageList.Add(img);
                }
            }

            // find the image with the most channels
            if (m_ImageList.Count > 0)
                MostChannelsNode = m_ImageList[0];

            // Per-run time-axis state is reset so the axis of this run does not depend on a
            // previous one.
            m_bFirstTimeStampFound = false;
            m_FirstTimeStamp = DateTime.Now;
            m_LastTime = 0;
            m_MaxNumberOfAxisEntries = 0;
            m_FirstXTOffset = 0.0;
            m_bMustUseFirstColTimeStamp = false;

            {
                // use the time stamp of the collection as reference, if there is one
                try
                {
                    DMObject element = DataContainerClient.Instance().GetFactory().GetElement(m_ElementID);
                    DMCollection collection = element as DMCollection;
                    // A collection time stamp becomes the common zero of all time axes; if the
                    // element cannot be read, the empty catch leaves the reference at the current
                    // time with the found flag cleared.
                    if (collection != null && collection.HasTimeStamp())
                    {
                        m_FirstTimeStamp = collection.GetTimeStamp();
                        m_bFirstTimeStampFound = true;
                        m_bMustUseFirstColTimeStamp = elementsToRead.Count > m_ImageList.Count;
                    }
                }
                catch
                {
                }

                foreach (DCNode img in m_ImageList)
                {
                    // Two status entries per image, memory status first, then data status.
                    statusEntries.Add(img.MemoryStatus);
                    statusEntries.Add(img.DataStatus);

                    DMImageDescription imageDescription = img.ImageDescription;

                    if(currentStackPositioner == EStackProfileDimIdentifier.eDim_LogicalT)
                    {
                        UInt64 numberOfFrames = imageDescription.NumberOfFrames;

                        // Logical T adds one axis entry per frame of the image.
                        m_MaxNumberOfAxisEntries += (UInt32)numberOfFrames;                    
                    }
                    else
                    {
                        DMDimensionDescription dimDesc = null;
                        dimDesc = GetDimDescription(imageDescription, currentStackPositioner);
                        // Otherwise the image adds one entry per element of the working dimension,
                        // times the normalized-channel count when that dimension exists and the
                        // profile does not run along the loop, because each channel element
                        // becomes its own work-list entry.
                        int iZ = (int)dimDesc.NumberOfElements;

                        if(imageDescription.HasDimension(EDimIdentifier.EDimNormalizedChannel) && currentStackPositioner != EStackProfileDimIdentifier.eDim_loop)
                        {
                            DMDimensionDescription channelDimDesc = imageDescription.GetDimDescription(EDimIdentifier.EDimNormalizedChannel);
                            iZ *= (int)channelDimDesc.NumberOfElements;
                        }




                        // For line scans an NA dimension adds one entry per line, so its count is
                        // multiplied by the T elements: 5 frames of 512 lines give 2560 entries.
                        // In any other NA case the returned description's DimID is set to None.
                        if (dimDesc.DimID == EDimIdentifier.EDimNA)
                        {                           
                            if (currentStackPositioner == EStackProfileDimIdentifier.eDim_lines && img.ImageDescription.HasDimension(EDimIdentifier.EDimT))
                                iZ *= (int)img.ImageDescription.GetDimDescription(EDimIdentifier.EDimT).NumberOfElements;
                            else
                                dimDesc.DimID = LMSDataContainerWrapper.EDimIdentifier.EDimNone;
                        }

                        m_MaxNumberOfAxisEntries += (UInt32)iZ;
                    }

                    if (imageDescription.HasDimension(EDimIdentifier.EDimNormalizedChannel) && currentStackPositioner != EStackProfileDimIdentifier.eDim_loop)
                    {
                        // Images with a normalized-channel dimension are split into one work-list
                        // entry per element that has a time stamp; elements beyond the time-stamp
                        // list get no entry. Other images give a single entry carrying their first
                        // time stamp, or DateTime.MinValue, which sorts it to the front.
                        DMImage subLoopImage = img.GetDataContainerElement() as DMImage;

                        ArrayList times = subLoopImage.GetTimeStampList(0, null, EDimIdentifier.EDimNormalizedChannel);
                        DMDimensionDescription channelDimDesc = imageDescription.GetDimDescription(EDimIdentifier.EDimNormalizedChannel);
                        for (UInt64 i = 0; i < channelDimDesc.NumberOfElements; i++)
                        {
                            if (i < (UInt64)times.Count)
                            {
                                DateTime curDate = (DateTime)times[(int)i];
                                AddSubLoopImage(new SubLoopImageNode(img, i, curDate, UInt64.MaxValue));
                            }
                        }                       
                    }
                    else
                    {
                        DateTime timeStamp = DateTime.MinValue;
                        if (img.TimeStampList.Count > 0)
                            timeStamp = (DateTime)img.TimeStampList[0];
                        AddSubLoopImage(new SubLoopImageNode(img, UInt64.MaxValue,timeStamp, UInt64.MaxValue));
                    }

                    // Overwritten for every image, so the unit of the last image wins.
                    m_ChannelUnit = imageDescription.NumberOfChannels > 0 ? imageDescription.GetChannelDescription(0).Unit : "";

                    // The image with the most channels decides m_NumberOfChannels and the colour
                    // source; the count only grows here, and Dispose sets it back to 0.
                    if (currentStackPositioner != EStackProfileDimIdentifier.eDim_LogicalChannel)
                    {
                        if (imageDescription.NumberOfChannels > m_NumberOfChannels)
                        {
                            m_NumberOfChannels = imageDescription.NumberOfChannels;
                            MostChannelsNode = img;
                        }
                    }

                    // Reset for each image, so after the loop it holds the largest channel maximum
                    // of the last image only; it is the 100 % reference for relative values.
                    MaxPossibleValue = 0;
                    for (int i = 0; i < imageDescription.NumberOfChannels; i++)
                    {
                        MaxPossibleValue = Math.Max(MaxPossibleValue, imageDescription.GetChannelDescription(i).Max);
                    }
                }

                // Resolved once here so CreateHolders can take channel colours from it.
                if (MostChannelsNode != null)
                    m_MostChannelsImage = DataContainerClient.Instance().GetFactory().GetElement(MostChannelsNode.ElementID) as DMImage;

                // init axis
                m_Axis.ExpectedCount = m_MaxNumberOfAxisEntries;

                // perform initial check dims
                // otherwise we get trouble initializing the comparison arbiters
                CheckDimsChanged(currentImgID, viewerDimPositions);

                // False when no axis entries are expected; the CheckDimsChanged call before this
                // also records the other-dimension viewer positions that OnCalculateSomeSteps uses
                // to choose planes.
                return m_MaxNumberOfAxisEntries != 0;
            }
        }

        //--------------------------------------------------------------------------------------------------
        /// <summary>
        /// implements the IDisposeable Interface. responsible to free all resources
        /// </summary>
        //--------------------------------------------------------------------------------------------------
        public override void Dispose()
        {
            // Releases holders and drops image references; m_Axis, m_ChannelList, m_ROITable and
            // the cursor are left as they are.
            m_Results = null;

            m_SubLoopImageList.Clear();
            m_ImageList.Clear();

            m_MostChannelsImage = null;

            foreach (StackProfileGraphHolder holder in m_Data)
            {
                holder.Dispose();
            }
            m_Data.Clear();


            m_NumberOfChannels = 0;
            m_ChannelUnit = "";
            m_ShadingMatrix = null;
        }

        public void ResetGraphStatus()
        {
            // Setting LastROIState to 0 makes the next PrepareCalculation put every holder into
            // m_ChannelList, so all of them are evaluated again.
            foreach (StackProfileGraphHolder holder in m_Data)
            {
                holder.LastROIState = 0;
                holder.Graph.ResetStatus();
            }
        }

        #region Profile Calculation Methods
        //----------------------------------------------------------------------------------------
        /// <summary>
        /// This method analyses the Given Graph 
        /// </summary>
        /// <param name="Holder"></param>
        //----------------------------------------------------------------------------------------
        private void AnalyseGraph(StackProfileGraphHolder Holder) 
        {   
            // Fills the result table from two sources: the graph's own analysis gives mean, pixel
            // count and pixel sum, and GraphAnalyse gives length, extremes and their positions,
            // centre of mass and spread, each converted through SystemOfUnits in axis or intensity
            // units.
            StackProfileAnalyseResult ar = Holder.Graph.Analyse();

            Holder.Table.MeanValue.SetValue(ar.MeanValue, Holder.IntensityUnit, 1, SystemOfUnits);
            Holder.Table.PixelCount.SetValue(ar.PixelCount, "pixel", 1, 0);
            Holder.Table.PixelSum.SetValue(ar.PixelSum, Holder.IntensityUnit, 1, SystemOfUnits);

            GraphAnalyse a = new GraphAnalyse(Holder.Graph);

            Holder.Table.PhysicalLength.SetValue(a.PhysicalLength, Holder.Graph.Axis.Unit, 1, SystemOfUnits);
            Holder.Table.NumberOfFrames.Set((Int32)a.NumberOfPixels);
            Holder.Table.MinAmplitude.SetValue(a.MinAmplitude, Holder.Graph.Unit, 1, SystemOfUnits);
            Holder.Table.MaxAmplitude.SetValue(a.MaxAmplitude, Holder.Graph.Unit, 1, SystemOfUnits);
            Holder.Table.PosMin.SetValue(a.PosMin, Holder.Graph.Axis.Unit, 1, SystemOfUnits);
            Holder.Table.PosMax.SetValue(a.PosMax, Holder.Graph.Axis.Unit, 1, SystemOfUnits);
            Holder.Table.CenterOfMassPos.SetValue(a.CenterOfMassPos, Holder.Graph.Axis.Unit, 1, SystemOfUnits);
            Holder.Table.Variance.SetValue(a.Variance, Holder.Graph.Unit, 1, SystemOfUnits);
            Holder.Table.Average_Deviation.SetValue(a.Average_Deviation, Holder.Graph.Unit, 1, SystemOfUnits);
            Holder.Table.Standard_Deviation.SetValue(a.Standard_Deviation, Holder.Graph.Unit, 1, SystemOfUnits);

            // The ROI area unit is dimension 0 of the first image, squared through the exponent 2,
            // so m_ImageList must not be empty here; a zero area or pixel count is left unset
            // rather than shown as 0.
            string unit = m_ImageList[0].ImageDescription.GetDimDescription(0).Unit;
            if (ar.RoiArea != 0.0)
                Holder.Table.RoiArea.SetValue(ar.RoiArea, unit, 2, SystemOfUnits);
            if (ar.RoiPixelCount != 0.0)
                Holder.Table.RoiPixelCount.SetValue(ar.RoiPixelCount, "pixel", 1, SystemOfUnits);

            // Listeners are notified once all table values are written.
            Holder.TriggerChange();
        }

        private void AnalyseGraphs(List<StackProfileGraphHolder> HolderList)
        {
            foreach (StackProfileGraphHolder holder in HolderList)
            {
                AnalyseGraph(holder);
            }
        }

        //----------------------------------------------------------------------------------------
        /// <summary>
        /// Calculates the Partial Stackprofile starting at the given Position according to
        /// On the input images and the ROI's defined.
        /// </summary>
        /// <returns const="true">if calculation is not yet finished</returns>
        /// <returns const="false">if there is no data to process. and on finished calculation</returns>
        //----------------------------------------------------------------------------------------
        public bool OnCalculateSomeSteps()
        {
            // Each call processes a limited number of frames, analyses the holders it touched,
            // refreshes the view and returns true while work remains; the final call marks holders
            // as current and returns false. Returns false at once when no axis exists or when
            // m_ChannelList was built for a different channel count, in which case
            // PrepareCalculation must run again after Init.
            if (m_Axis == null)
                return false;

            if (m_ChannelList.Length != m_NumberOfChannels)
                return false;

            UInt32 MaxFramesToRunThrough = m_MaxNumberOfAxisEntries;

            // Budget: 15 frames per call while under 100 frames are done, then 45. The check uses
            // >, so one more frame than the budget runs: with 15 the return comes before the 17th
            // frame.
            UInt32 calcCounter = 0;
            // the factor is used to calculate more steps before updateing the view
            UInt32 CNT_CALC_MAX = (UInt32)((m_CurrentGlobalFrameCount < 100) ? 15 : 45);

            // A fresh start processes only 6 frames and sets the line-scan axis position back to
            // 0.
            if (m_CurrentCalcImage == 0 && m_CurrentImageFrame == 0)
            {
                CNT_CALC_MAX = 5;
                m_currentAxisPos = 0;
            }        

            //used for result tables
            List<StackProfileGraphHolder> HolderList = new List<StackProfileGraphHolder>();
            Dictionary<ulong, ROIEvaluator> evaluators = new Dictionary<ulong, ROIEvaluator>();

            // Evaluators are built for every ROI on each call and share the shading matrix; only
            // their input image and channel change per frame.
            foreach(KeyValuePair<ulong, ROI> kvp in m_ROITable)
            {
                ROIEvaluator ev = new ROIEvaluator();
                ev.ROI = kvp.Value;
                ev.ShadingMatrix = m_ShadingMatrix;
                evaluators.Add(kvp.Key, ev);
            }

            // Walks entries from the saved cursor; the global frame count ends the whole run, even
            // in the middle of an entry.
            while (m_CurrentCalcImage < (UInt64)m_SubLoopImageList.Count)
            {
                if (m_CurrentGlobalFrameCount >= MaxFramesToRunThrough)
                    break;

                SubLoopImageNode node = m_SubLoopImageList[(int)m_CurrentCalcImage];

                DMObject tempObj = null;
                try
                {
                    // Any failure to fetch the element is swallowed; a missing or non-image
                    // element is skipped and the cursor moves on to the next entry.
                    tempObj = DataContainerClient.Instance().GetFactory().GetElement(node.Node.ElementID);
                }
                catch
                {
                }

                // Type check for image data casting
                DMImage CurrentDMImage = tempObj as DMImage;
                if (CurrentDMImage != null)
                {
                    CommonDataStructures.Attachments.DoNotEvaluateAttachment att = new CommonDataStructures.Attachments.DoNotEvaluateAttachment();
                    // The do-not-evaluate attachment, when present, names frames and channels to
                    // leave out in time stacks and lines to leave out in line scans.
                    bool hasAttach = CurrentDMImage.GetAttachment(att);

                    // update axis
                    // Retrieve stack dimension
                    EStackProfileDimIdentifier CurrentDim = m_WorkingStackDimension.Value;

                    // Check number of frames as a basis for following axis arrangements
                    if (m_CurrentImageFrame == 0)
                    {
                        // Axis values are appended only when the axis has not yet reached this
                        // position, so resuming or recalculating after PrepareCalculation does not
                        // append an entry twice. Line scans compare with the line position because
                        // each frame spans many axis entries.
                        bool checkIndex = true;
                        if (CurrentDim == EStackProfileDimIdentifier.eDim_lines)
                            checkIndex = m_Axis.Count <= m_currentAxisPos;
                        else
                            checkIndex = m_Axis.Count <= m_CurrentGlobalFrameCount;
                        if(checkIndex)
                            AddImageToAxis(CurrentDMImage, node.LoopNr);
                    }
                 
                    DMImageDescription imgDesc = CurrentDMImage.GetImageDescription();
                    DMImageDescription localImageDesc = (DMImageDescription)imgDesc.Clone();
                    UInt64 offsetByte = 0;

                    // A channel-split entry reads only its channel: the channel dimension is
                    // removed from a cloned description and the start moves by its stride times
                    // the loop number, e.g. 1,048,576 bytes per element and loop 2 give an offset
                    // of 2,097,152.
                    if (node.LoopNr != UInt64.MaxValue)
                    {
                        localImageDesc.RemoveDimDescription(EDimIdentifier.EDimNormalizedChannel);
                        DMDimensionDescription loopDesc = imgDesc.GetDimDescription(EDimIdentifier.EDimNormalizedChannel);
                        offsetByte = loopDesc.MemoryIncrement.BytesInc * node.LoopNr;
                    }
                             

                    IImage CurrentImage = CurrentDMImage.GetSubImage(offsetByte, localImageDesc);

                    // Compute offsets to points in memory
                    UInt64 numberOfElems = 0;
                    UInt64 spaceIncrement = 0;
                    DMDimensionDescription cycleDimDesc = null;

                    // Logical T steps by frame index; every other dimension steps by the byte
                    // stride of its description.
                    if (CurrentDim == EStackProfileDimIdentifier.eDim_LogicalT)
                    {
                        numberOfElems = localImageDesc.NumberOfFrames;
                    }
                    else
                    {
                        if (HasDescriptionDimension(localImageDesc, CurrentDim))
                        {
                            cycleDimDesc = GetDimDescription(localImageDesc, CurrentDim);
                        }

                        // Without a description for the working dimension the run ends: touched
                        // holders are analysed and false is returned without marking holders as
                        // current.
                        if (cycleDimDesc == null)
                        {
                            // interrupt
                            AnalyseGraphs(HolderList);
                            return false;
                        }

                        numberOfElems = cycleDimDesc.NumberOfElements;
                        // Calculate Z cycle
                        spaceIncrement = cycleDimDesc.MemoryIncrement.BytesInc;
                    }

                    // The per-frame view keeps only the two plane dimensions, so each sub-image
                    // read below is one plane; along logical channels it also keeps only channel
                    // 0, because the stride of the virtual channel dimension moves on to the next
                    // channel.
                    DMImageDescription desc = CurrentImage.GetImageDescription();
                    desc.RemoveAllDimDescriptions();
                    desc.AddDimDescription(localImageDesc.GetDimDescription(0), false);
                    desc.AddDimDescription(localImageDesc.GetDimDescription(1), false);

                    if (CurrentDim == EStackProfileDimIdentifier.eDim_LogicalChannel)
                    {
                        desc.RemoveAllChannelDescriptions();
                        desc.AddChannelDescription(localImageDesc.GetChannelDescription(0), false);
                    }

                    // Start offset of the frame at which a resumed call continues.
                    UInt64 offDepthByte = 0;
                    if (cycleDimDesc != null)
                        offDepthByte = spaceIncrement * m_CurrentImageFrame;

                    if (CurrentDim != EStackProfileDimIdentifier.eDim_lines && CurrentDim != EStackProfileDimIdentifier.eDim_LogicalT)
                    {
                        // Other non-plane dimensions stay at the viewer positions recorded by
                        // CheckDimsChanged, clamped to the last element, e.g. position 12 in a
                        // 10-plane dimension reads plane 9; each key is cast to the stack-profile
                        // enum by value.
                        foreach(KeyValuePair<EDimIdentifier, ulong> kvp in m_OtherStackPositions)
                        {
                            EStackProfileDimIdentifier dim = (EStackProfileDimIdentifier)kvp.Key;
                            UInt64 index = kvp.Value;
                            // Calculate influence of other dimensions
                            if (HasDescriptionDimension(localImageDesc, dim))
                            {
                                LMSDataContainerWrapper.DMDimensionDescription otherDim = GetDimDescription(localImageDesc, dim);
                                if (index >= otherDim.NumberOfElements)
                                    index = otherDim.NumberOfElements - 1;

                                offDepthByte += otherDim.MemoryIncrement.BytesInc * index;
                            }
                        }
                    }

                    for (UInt64 zCounter = m_CurrentImageFrame; zCounter < numberOfElems; zCounter++)
                    {
                        if (CurrentDim == EStackProfileDimIdentifier.eDim_LogicalT)
                        {
                            // Logical T takes each frame's offset from the description instead of
                            // adding a stride.
                            offDepthByte = localImageDesc.CalculateFrameOffset(m_CurrentImageFrame);
                        }

                        // Create channel bit array

                        CommonDataStructures.LMSBitArray channelMask = new LMSBitArray(false);

                        // For time stacks with an attachment, frames in [StartPos,
                        // StartPos+NumberOfFrames) use its channel mask, and a frame whose mask
                        // covers all channels is skipped without a graph point. NumberOfFrames 0
                        // marks a pause between frames, and both branches store the same index:
                        // StartPos 7 after 30 earlier frames gives 36, from local frame 6 or from
                        // local frame 7.
                        if (CurrentDim == EStackProfileDimIdentifier.eDim_t && hasAttach)
                        {
                            if (att.StartPos <= m_CurrentImageFrame)
                            {
                                int currentrelframe = (int)m_CurrentImageFrame - (int)att.StartPos;
                                if (currentrelframe == 0 && att.NumberOfFrames == 0)
                                {
                                    m_Axis.ExtraPause  = new ExtraPauseInfo((int)m_CurrentGlobalFrameCount - 1, att.ChannelMask);
                                }

                                if (currentrelframe < (int)att.NumberOfFrames)
                                {
                                    channelMask = att.ChannelMask;
                                    CommonDataStructures.LMSBitArray BA = new LMSBitArray(localImageDesc.NumberOfChannels, true);
                                    if (BA.SameBitsSet(channelMask))
                                    {
                                        // all channels are excluded: skip this frame
                                        offDepthByte += spaceIncrement;
                                        // Skipped frames advance the global count and the frame
                                        // cursor but neither m_CurrentGraphIndex nor calcCounter.
                                        m_CurrentGlobalFrameCount++;
                                        m_CurrentImageFrame++;
                                        continue;
                                    }
                                }
                            }
                            else if (att.StartPos == m_CurrentImageFrame + 1 && att.NumberOfFrames == 0)
                            {
                                m_Axis.ExtraPause = new ExtraPauseInfo((int)m_CurrentGlobalFrameCount, att.ChannelMask);                                    
                            }
                        }
                        
                        // Check out user interface update interval
                        if (calcCounter > CNT_CALC_MAX)
                        {
                            // Update user interface
                            AnalyseGraphs(HolderList);
                            SubjectManager.Update();
                            // Returning before this frame is read leaves m_CurrentImageFrame on
                            // it, so the next call starts with it.
                            return true;
                        }
                        
                        // cycle along the dimension.

                        // if sampled all elements, stop processing entire experiment
                        if (m_CurrentGlobalFrameCount >= MaxFramesToRunThrough)
                            break;


                        LMSDataContainerWrapper.IImage inputImg;
                        // The plane, or line-scan frame, at the computed offset, shared by all
                        // ROIs and channels of this frame.
                        inputImg = CurrentImage.GetSubImage(offDepthByte, desc);

                        foreach (KeyValuePair<ulong, ROI> kvp in m_ROITable)
                        {
                            // Evaluate single ROI Graphs

                            ROIEvaluator evaluator = evaluators[kvp.Key];
                            evaluator.InputImage = inputImg;

                            UInt64 id = kvp.Key;
                            // A null ROI (whole frame) keeps state 1, the value its holders
                            // receive at the end; whole-frame runs also lower the budget to 1 for
                            // the first five frames, and to 5 or 20 afterwards.
                            UInt64 currentRoiState = 1; // initialize with invalid value
                            if(evaluator.ROI != null)
                                currentRoiState = evaluator.ROI.SubjectEntry.Status;
                            else if (m_CurrentGlobalFrameCount < 5)
                                CNT_CALC_MAX = 1;
                            else
                                CNT_CALC_MAX = (UInt32)((m_CurrentGlobalFrameCount < 100) ? 5 : 20);

                            // Calculate and save computation points
                            UInt32 numChannels = 1;
                            // Along logical channels each step is read as a single channel, so
                            // only channel 0 is evaluated.
                            if (CurrentDim != EStackProfileDimIdentifier.eDim_LogicalChannel)
                                numChannels = (UInt32)localImageDesc.NumberOfChannels;

                            for (UInt32 iMemChannelCounter = 0; iMemChannelCounter < numChannels; iMemChannelCounter++)
                            {
                                // Channels masked by the attachment, channels without a holder for
                                // this ROI, and points already computed for the current ROI state
                                // are skipped.
                                if (channelMask.Get((int)iMemChannelCounter))
                                    continue;

                                if (m_ChannelList[iMemChannelCounter] == null || !m_ChannelList[iMemChannelCounter].ContainsKey((UInt32)id))
                                    continue;

                                evaluator.ChannelNumber = iMemChannelCounter;

                                StackProfileGraphHolder graphHolder = m_ChannelList[iMemChannelCounter][(UInt32)id];
                                if (graphHolder.Graph.Get(m_CurrentGraphIndex).LastROIState == currentRoiState)
                                    continue;

                                // Non-line profiles store one statistics value per frame at the
                                // global frame position; an existing point at m_CurrentGraphIndex
                                // is overwritten, otherwise the value is appended.
                                if (CurrentDim != EStackProfileDimIdentifier.eDim_lines)
                                {
                                    ROIStatistics stats = evaluator.GetStatistics();

                                    StackProfileValue spVal = new StackProfileValue();
                                    spVal.Set(m_CurrentGlobalFrameCount, currentRoiState, stats);

                                    if (CreateRelativeValues)
                                        CalculateRelativeValues(ref spVal, MaxPossibleValue);

                                    if (m_CurrentGraphIndex < graphHolder.Graph.Count)
                                        graphHolder.Graph.Set(spVal, m_CurrentGraphIndex);
                                    else
                                        graphHolder.Graph.Add(spVal);
                                }
                                else if(CurrentDim == EStackProfileDimIdentifier.eDim_lines)
                                {
                                    // Line scans append one value per line through SampleRange;
                                    // the attachment is cleared after the first call, so its line
                                    // range and channel mask apply only to the first channel and
                                    // ROI sampled in this entry.
                                    SampleRange(graphHolder.Graph, evaluator.InputImage, evaluator.ROI, iMemChannelCounter, att);
                                    att = null;
                                }


                                graphHolder.IntensityUnit = inputImg.GetImageDescription().GetChannelDescription((int)iMemChannelCounter).Unit;

                                // Collected once per holder so each touched holder is analysed
                                // once per call.
                                if (!HolderList.Contains(graphHolder))
                                    HolderList.Add(graphHolder);
                            }
                        }                        

                        // Increment computed frames
                        offDepthByte += spaceIncrement;
                        m_CurrentGlobalFrameCount++;
                        m_CurrentGraphIndex++;

                        // sepcial handling for line scan
                        if (CurrentDim == EStackProfileDimIdentifier.eDim_lines && inputImg.GetImageDescription().HasDimension(LMSDataContainerWrapper.EDimIdentifier.EDimT))
                        {
                            // A line-scan frame covers as many axis entries as it has lines, e.g.
                            // 512.
                            m_currentAxisPos += (UInt32)inputImg.GetImageDescription().GetDimDescription(LMSDataContainerWrapper.EDimIdentifier.EDimT).NumberOfElements;
                        }
                            
                        calcCounter++;

                        m_CurrentImageFrame++;
                    }

                    // Continue with next Image
                    m_CurrentImageFrame = 0;
                }

                // The next entry starts at frame 0; an unreadable entry advances the cursor all
                // the same.
                m_CurrentCalcImage++;
            }

            // After all entries, each holder in the channel lists records its ROI state (1 for the
            // whole frame); PrepareCalculation reuses holders whose state still matches, and the
            // per-point check skips points computed for that state.
            if (m_ChannelList != null)
            {
                for (UInt32 iMemChannelCounter = 0; iMemChannelCounter < m_NumberOfChannels; iMemChannelCounter++)
                {
                    if (m_ChannelList[iMemChannelCounter] == null)
                        continue;

                    foreach (StackProfileGraphHolder holder in m_ChannelList[iMemChannelCounter].Values)
                    {
                        ROI roi = m_ROITable[holder.ROIID];
                        if (roi != null)
                            holder.LastROIState = roi.SubjectEntry.Status;
                        else
                            holder.LastROIState = 1;
                    }
                }
            }

            // Final analysis and view refresh; false tells the caller the run is complete.
            AnalyseGraphs(HolderList);
            SubjectManager.Update();
            return false;
        }

        bool AddImageToAxisForLogicalT(DMImage Img, UInt64 LoopNr)
        {
            // Appends one axis entry per frame of the entry and records where it starts in
            // m_ImageToAxisIndexList; the channel dimension is removed for channel-split entries
            // so frames are counted per channel.
            DMImageDescription imgDesc = Img.GetImageDescription();
            if (LoopNr != UInt64.MaxValue)
            {
                imgDesc.RemoveDimDescription(EDimIdentifier.EDimNormalizedChannel);
            }

            UInt64 frames = imgDesc.NumberOfFrames;
            UInt32 index = m_Axis.Count;

            m_ImageToAxisIndexList.Add(m_Axis.Count);
            m_Axis.AddIndexRange((int)frames);
            
            UInt32 j = 0;

            // Without time stamps the entries are 1-based frame numbers continuing the axis: 20
            // existing entries and 5 frames give 21 to 25.
            if (!m_bLogicalTUsesTimeStamps)
            {
                m_Axis.Unit = "Frames";

                for (int i = 0; i < (int)frames; i++)
                {
                    m_Axis[index + j] = index + j + 1;
                    j++;
                }

                return true;

            }
            else
            {
                // With time stamps each frame gets its seconds since the common reference, the
                // first stamp seen becoming that reference if none exists yet; fewer stamps than
                // frames return false, leaving the appended range unfilled by this method.
                m_Axis.Unit = "s";

                ArrayList timeStamps;
                if (LoopNr != UInt64.MaxValue)
                {
                    timeStamps = Img.GetReducedTimeStampList(0, LMSDataContainerWrapper.EDimIdentifier.EDimNormalizedChannel, LoopNr, true);
                }
                else
                {
                    timeStamps = Img.GetTimeStampList(0, null, LMSDataContainerWrapper.EDimIdentifier.EDimNone);
                }
                if (timeStamps.Count > 0 && timeStamps.Count >= (int)frames)
                {
                    DateTime start = (DateTime)timeStamps[0];

                    if (!m_bFirstTimeStampFound == true)
                    {
                        m_bFirstTimeStampFound = true;
                        m_FirstTimeStamp = start;
                    }

                    DateTime actual = start;
                    for (int i = 0; i < (int)frames; i++)
                    {
                        if (i < timeStamps.Count)
                            actual = (DateTime)timeStamps[i];
                        TimeSpan spanActual = actual.Subtract(m_FirstTimeStamp);
                        m_Axis[index + j] = spanActual.TotalSeconds;
                        j++;
                    }
                }
                else
                {
                  // image has no timestamps. some error.
                  return false;                    
                }
            }

            return true;
        }

        Boolean AddImageToAxis(DMImage Img, UInt64 LoopNr)
        {
            // Appends this entry's positions to the shared axis and records its start index; how
            // values are computed depends on whether the work list has one entry or several and on
            // the dimension type. Logical T is handled separately, and the void dimension adds
            // nothing.
            EStackProfileDimIdentifier CurrentDim = m_WorkingStackDimension.Value;
            if (CurrentDim == EStackProfileDimIdentifier.eDim_void)
            {
                return false;
            }

            if (CurrentDim == EStackProfileDimIdentifier.eDim_LogicalT)
            {
                return AddImageToAxisForLogicalT(Img, LoopNr);
            }

            DoNotEvaluateAttachment att = new DoNotEvaluateAttachment();
            bool hasAtt = Img.GetAttachment(att);
            // An attachment found at the entry's start, with a start inside the expected axis, is
            // turned into an absolute axis position (40 existing entries and StartPos 3 give 43),
            // tagged with the sequential flag from the hardware settings and registered on the
            // axis by name.
            if (hasAtt && m_CurrentImageFrame == 0 && ((long)m_Axis.Count + att.StartPos) < m_MaxNumberOfAxisEntries)
            {
                // calculate real start position (relative to all frames)
                XMLAnalysator_HardwareSettings attachment = new XMLAnalysator_HardwareSettings(Img);
                bool isSequential = attachment.GetIsSequential();

                att.StartPos = att.StartPos + (int)m_Axis.Count;
                att.IsSequential = isSequential;

                m_Axis.AddAttachment(att.Name, att);

            }

            DMImageDescription imgDesc = Img.GetImageDescription();
            if (LoopNr != UInt64.MaxValue)
            {
                imgDesc.RemoveDimDescription(EDimIdentifier.EDimNormalizedChannel);
            }

            DMDimensionDescription dimDesc = null;
            dimDesc = GetDimDescription(imgDesc, CurrentDim);

            // Same length rule as in Init: a line scan contributes lines times T elements, and
            // other NA descriptions are relabelled None.
            int zLength = (int)dimDesc.NumberOfElements;
            if (dimDesc.DimID == EDimIdentifier.EDimNA)
            {
                if(CurrentDim == EStackProfileDimIdentifier.eDim_lines && imgDesc.HasDimension(EDimIdentifier.EDimT))                
                    zLength *= (int)imgDesc.GetDimDescription(EDimIdentifier.EDimT).NumberOfElements;
                else
                    dimDesc.DimID = LMSDataContainerWrapper.EDimIdentifier.EDimNone;
            }

            UInt32 index = m_Axis.Count;

            m_ImageToAxisIndexList.Add(m_Axis.Count);
            m_Axis.AddIndexRange(zLength);

            // With both bounds at -1 the tests i < indStart || i > indEnd hold for every
            // non-negative i, so no element is left out.
            Int32 indStart = -1;
            Int32 indEnd = -1;

            #region Axis values of this image
            // A single entry fills the axis from its own dimension: 1-based indices when the
            // dimension has no length, physical positions for L and H, time stamps for T, per-line
            // times for line scans, and distance from the origin otherwise.
            if (m_SubLoopImageList.Count == 1)
            {
                if (dimDesc.Length == 0)
                {
                    m_Axis.Unit = "";
                    for (UInt32 i = 0; i < dimDesc.NumberOfElements; i++)
                    {
                        m_Axis[index + i] = index + i + 1;
                    }
                }
                else
                {
                    m_Axis.Unit = dimDesc.Unit;
                    bool bAxisFilled = true;
                    switch (dimDesc.DimID)
                    {
                        case EDimIdentifier.EDimL:
                        case EDimIdentifier.EDimH:
                            {
                                for (UInt32 iCounter = 0; iCounter < dimDesc.NumberOfElements; iCounter++)
                                {
                                    m_Axis[index + iCounter] = dimDesc.GetPhysicalValueOfElement(iCounter);
                                }
                                break;
                            }
                        case EDimIdentifier.EDimT:
                            {
                                Dictionary<EDimIdentifier, UInt64> dimToSearch = new Dictionary<EDimIdentifier, ulong>();
                                if (LoopNr != UInt64.MaxValue)
                                {
                                    dimToSearch.Add(EDimIdentifier.EDimNormalizedChannel, LoopNr);
                                }
                                ArrayList times = Img.GetTimeStampList(0, dimToSearch, EDimIdentifier.EDimT);

                                // At most one stamp may be missing; the last known stamp then
                                // repeats, e.g. 4 elements and 3 stamps give element 3 the time of
                                // stamp 2.
                                if (times.Count > 0 && times.Count >= ((int)dimDesc.NumberOfElements) - 1)
                                {
                                    DateTime start = (DateTime)times[0];

                                    if (!m_bFirstTimeStampFound == true)
                                    {
                                        m_bFirstTimeStampFound = true;
                                        m_FirstTimeStamp = start;
                                    }

                                    UInt32 iCounter = 0;

                                    DateTime actual = start;
                                    for (Int32 i = 0; i < (int)dimDesc.NumberOfElements; i++)
                                    {
                                        if (i < times.Count)
                                            actual = (DateTime)times[i];
                                        if (i < indStart || i > indEnd)
                                        {
                                            TimeSpan spanActual = actual.Subtract(m_FirstTimeStamp);
                                            m_Axis[index + iCounter] = spanActual.TotalSeconds;
                                            iCounter++;
                                        }
                                    }
                                }
                                else
                                {
                                    bAxisFilled = false;
                                }
                                break;
                            }
                        case EDimIdentifier.EDimNA:
                            {
                                m_Axis.Unit = "s";

                                Dictionary<EDimIdentifier, UInt64> dimToSearch = new Dictionary<EDimIdentifier, ulong>();
                                if (LoopNr != UInt64.MaxValue)
                                {
                                    dimToSearch.Add(EDimIdentifier.EDimNormalizedChannel, LoopNr);
                                }
                                ArrayList timeStamps = Img.GetTimeStampList(0, dimToSearch, EDimIdentifier.EDimNA);

                                DateTime start = new DateTime(0);
                                if (timeStamps.Count > 0)
                                    start = (DateTime)timeStamps[0];

                                if (!m_bFirstTimeStampFound == true)
                                {
                                    m_bFirstTimeStampFound = true;
                                    m_FirstTimeStamp = start;
                                }

                                DateTime actual = m_FirstTimeStamp;

                                UInt32 iCounter = 0;
                                // The frame period starts as the T length in seconds and shrinks
                                // to the smallest gap between consecutive stamps; lineTimeStep
                                // divides it by the line count.
                                TimeSpan dimLength = TimeSpan.FromSeconds(imgDesc.GetDimDescription(EDimIdentifier.EDimT).Length);
                                double fullDimLength = dimLength.TotalSeconds;

                                // calculate minimum frame distance
                                for (int i = 1; i < (int)dimDesc.NumberOfElements; i++)
                                {
                                    if (timeStamps.Count > 0 && i < timeStamps.Count)
                                    {
                                        DateTime oldFrameTime = (DateTime)timeStamps[i - 1];
                                        DateTime newFrameTime = (DateTime)timeStamps[i];
                                        TimeSpan frameDiff = newFrameTime.Subtract(oldFrameTime);
                                        if (frameDiff.TotalSeconds < fullDimLength)
                                            fullDimLength = frameDiff.TotalSeconds;
                                    }
                                }

                                // Unless the collection stamp must be kept, the first frame's
                                // start becomes the offset so the axis begins at 0.
                                bool bMustReset = !m_bMustUseFirstColTimeStamp;
                                double tOffset = 0.0;

                                for (int i = 0; i < (int)dimDesc.NumberOfElements; i++)
                                {
                                    if (timeStamps.Count > 0 && i < timeStamps.Count)
                                        actual = (DateTime)timeStamps[i];



                                    if (i < indStart || i > indEnd)
                                    {
                                        TimeSpan diffTime = actual.Subtract(m_FirstTimeStamp);

                                        UInt64 lineCount = imgDesc.GetDimDescription(EDimIdentifier.EDimT).NumberOfElements;
                                        double lineTimeStep = (lineCount > 0) ? fullDimLength / lineCount : 0.0;
                                        // Each stamp is taken as the end of its frame, since
                                        // lineCount*lineTimeStep equals the period. Example: T
                                        // length 1 s, 100 lines and stamps at 0, 0.5 and 1.0 s
                                        // give period 0.5 and step 0.005; the first frame starts
                                        // at -0.5, which becomes the offset, so its lines get 0 to
                                        // 0.495 and the next frame starts at 0.5.
                                        double secondsFromZero = diffTime.TotalSeconds - lineCount * lineTimeStep;

                                        if (bMustReset)
                                        {
                                            tOffset = secondsFromZero;
                                            bMustReset = false;
                                        }
                                        secondsFromZero -= tOffset;

                                        for (UInt64 j = 0; j < lineCount; j++)
                                        {
                                            m_Axis[index + iCounter] = secondsFromZero;
                                            secondsFromZero += lineTimeStep;
                                            m_LastTime = m_Axis[index + iCounter];
                                            iCounter++;
                                        }
                                    }
                                }
                                break;
                            }
                        default:
                            {
                                bAxisFilled = false;
                                break;
                            }
                    }

                    // Fallback for other dimensions or for T with too few stamps: absolute
                    // distance from the dimension origin, shifted by the image's first stamp
                    // relative to the reference when the collection stamp must be used.
                    if (!bAxisFilled)
                    {
                        UInt32 iCounter = 0;
                        Double tOffset = 0;
                        if (m_bMustUseFirstColTimeStamp)
                        {
                            ArrayList timeStamps = Img.GetTimeStampList();
                            DateTime actual = timeStamps.Count > 0 ? (DateTime)timeStamps[0] : new DateTime(0);
                            TimeSpan diffTime = actual.Subtract(m_FirstTimeStamp);
                            tOffset = diffTime.TotalSeconds;
                        }
                        for (UInt32 i = 0; i < dimDesc.NumberOfElements; i++)
                        {
                            if (i < indStart || i > indEnd)
                            {
                                m_Axis[index + iCounter] =
                                Math.Abs(dimDesc.GetPhysicalValueOfElement(i) - dimDesc.Origin) + tOffset;
                                iCounter++;
                            }
                        }
                    }
                }
            }
            else if (dimDesc.DimID == EDimIdentifier.EDimT)
            {
                // With several entries, T continues the shared time axis: stamps relative to the
                // reference when enough exist, otherwise physical positions added to m_LastTime so
                // each entry follows the previous one.
                m_Axis.Unit = dimDesc.Unit;
                Dictionary<EDimIdentifier, UInt64> dimToSearch = new Dictionary<EDimIdentifier, ulong>();
                if (LoopNr != UInt64.MaxValue)
                {
                    dimToSearch.Add(EDimIdentifier.EDimNormalizedChannel, LoopNr);
                }
                ArrayList times = Img.GetTimeStampList(0, dimToSearch, EDimIdentifier.EDimT);
                
                //last try
                if (times.Count == 0 && dimDesc.NumberOfElements == 1)
                {
                    // A single-element T without T stamps falls back to the image's general
                    // time-stamp list.
                    times = Img.GetTimeStampList();
                }

                if (times.Count > 0 && times.Count >= ((int)dimDesc.NumberOfElements) - 1)
                {
                    DateTime start = (DateTime)times[0];

                    if (!m_bFirstTimeStampFound == true)
                    {
                        m_bFirstTimeStampFound = true;
                        m_FirstTimeStamp = start;
                    }

                    UInt32 iCounter = 0;

                    DateTime actual = start;
                    for (Int32 i = 0; i < (int)dimDesc.NumberOfElements; i++)
                    {
                        if (i < times.Count)
                            actual = (DateTime)times[i];
                        if (i < indStart || i > indEnd)
                        {
                            TimeSpan spanActual = actual.Subtract(m_FirstTimeStamp);
                            m_Axis[index + iCounter] = spanActual.TotalSeconds;
                            m_LastTime = m_Axis[index + iCounter];
                            iCounter++;
                        }
                    }
                }
                else
                {
                    UInt32 iCounter = 0;
                    Double lastTime = m_LastTime;
                    for (UInt32 i = 0; i < dimDesc.NumberOfElements; i++)
                    {
                        if ((Int32)i < indStart || (Int32)i > indEnd)
                        {
                            // Example: m_LastTime 10 s with positions 0, 2 and 4 s and origin 0
                            // gives 10, 12 and 14, and m_LastTime ends at 14.
                            m_Axis[index + iCounter] =
                              Math.Abs(lastTime + dimDesc.GetPhysicalValueOfElement(i) - dimDesc.Origin);
                            m_LastTime = m_Axis[index + iCounter];
                            // iCounter is used for correct indexations during this loop!
                            iCounter++;
                        }
                    }
                }

            }
            else if (dimDesc.DimID == EDimIdentifier.EDimNA)
            {
                m_Axis.Unit = "s";
                Dictionary<EDimIdentifier, UInt64> dimToSearch = new Dictionary<EDimIdentifier, ulong>();
                if (LoopNr != UInt64.MaxValue)
                {
                    dimToSearch.Add(EDimIdentifier.EDimNormalizedChannel, LoopNr);
                }
                ArrayList timeStamps = Img.GetTimeStampList(0, dimToSearch, EDimIdentifier.EDimNA);

                DateTime start = new DateTime(0);
                if (timeStamps.Count > 0)
                    start = (DateTime)timeStamps[0];

                // With several entries the line-scan offset lives in m_FirstXTOffset across
                // entries and is reset only for the entry at axis start (unless the collection
                // stamp must be kept) or when this entry supplies the first reference stamp. The
                // period here is the full T length, not the smallest stamp gap.
                bool bMustReset = !m_bMustUseFirstColTimeStamp ? index == 0 : false;

                if (!m_bFirstTimeStampFound == true)
                {
                    bMustReset = true;                 
                    m_FirstXTOffset = 0.0;
                    m_bFirstTimeStampFound = true;
                    m_FirstTimeStamp = start;
                }

                DateTime actual = start;
                TimeSpan dimLength = TimeSpan.FromSeconds(imgDesc.GetDimDescription(EDimIdentifier.EDimT).Length);

                UInt32 iCounter = 0;

                for (int i = 0; i < (int)dimDesc.NumberOfElements; i++)
                {
                    if (i < timeStamps.Count)
                        actual = (DateTime)timeStamps[i];
                    if (i < indStart || i > indEnd)
                    {
                        TimeSpan diffTime = actual.Subtract(m_FirstTimeStamp);

                        UInt64 lineCount = imgDesc.GetDimDescription(EDimIdentifier.EDimT).NumberOfElements;
                        double lineTimeStep = (lineCount > 0) ? dimLength.TotalSeconds / lineCount : 0.0;
                        double secondsFromZero = diffTime.TotalSeconds - lineCount * lineTimeStep;                        

                        if (bMustReset)
                        {
                            m_FirstXTOffset = secondsFromZero;
                            bMustReset = false;
                        }
                        secondsFromZero -= m_FirstXTOffset;

                        for (UInt64 j = 0; j < lineCount; j++)
                        {
                            m_Axis[index + iCounter] = secondsFromZero;
                            secondsFromZero += lineTimeStep;
                            m_LastTime = m_Axis[index + iCounter];
                            iCounter++;
                        }
                    }
                }
            }
            else
            {
                // Any other dimension across several entries is numbered 1-based along the whole
                // axis.
                for (UInt32 i = 0; i < dimDesc.NumberOfElements; i++)
                {
                    m_Axis[index + i] = index + i + 1;
                }
            }
            #endregion
            return true;
        }

        private void AddSubLoopImage(SubLoopImageNode SLIN)
        {
            // Insertion by time stamp: the node goes before the first one with a later stamp, so
            // equal stamps keep their arrival order.
            for (int i = 0; i < m_SubLoopImageList.Count; i++)
            {
                SubLoopImageNode curNode = m_SubLoopImageList[i];
                if (SLIN.TimeStamp < curNode.TimeStamp)
                {
                    m_SubLoopImageList.Insert(i, SLIN);
                    return;
                }
            }
            m_SubLoopImageList.Add(SLIN);

        }

        /// <summary>
        /// Checks if a desired Dimension is discribed in a DMImageDescription. If the desired dimension Dim is ETChannel, it is first investigated,
        /// if the channel description is valid. Otherwise the algorithm iterates through the Dimensions of ImageDescription
        /// until the desired dimension is found (return true) or all dimensions in ImageDescription were not the desired dim (returns false).
        /// </summary>
        /// <param name="Desc">Given DMImageDescription.</param>
        /// <param name="dimID">dimID</param>
        /// <returns>
        /// Returns true if the given dimID was found within the ImageDescription.
        /// </returns>
        public static Boolean HasDescriptionDimension(DMImageDescription Desc, EStackProfileDimIdentifier dimID)
        {
            // Logical channels need at least one channel.
            if (dimID == EStackProfileDimIdentifier.eDim_LogicalChannel)
            {
                if (Desc.NumberOfChannels > 0)
                    return true;

                return false;
            }
            else if (dimID == EStackProfileDimIdentifier.eDim_LogicalT)
            {
                // Logical T needs more than one dimension; with one it falls through to false.
                if (Desc.NumberOfDimensions > 1)
                    return true;
            }
            else if (dimID == EStackProfileDimIdentifier.eDim_lines)
            {
                // A line scan is recognised by T being dimension 1, i.e. a plane of x against
                // time.
                DMDimensionDescription desc2 = Desc.GetDimDescription(1);
                return desc2.DimID == EDimIdentifier.EDimT;
            }
            else if (Desc.HasDimension(dimID))
            {
                //check if dimId exists at indices 0 or 1

                for (int i = 0; i < 2; i++)
                {
                    // A dimension that forms the image plane at index 0 or 1 cannot be stacked.
                    if ((int)Desc.GetDimDescription(i).DimID == (int)dimID)
                        return false;
                }

                return true;
            }
            else if (dimID == EStackProfileDimIdentifier.eDim_t)
            {
                // HW Counter is only T dimension in ImageDesciption
                // => profile calculator doesnt work
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the DMDimensionDescription corresponding to the given dimID out of the given DMImageDescription.
        /// </summary>
        /// <param name="Desc">Given DMImageDescription.</param>
        /// <param name="dimID">dimID</param>
        /// <returns>DMDimensionDescription</returns>
        public static DMDimensionDescription GetDimDescription(DMImageDescription Desc, EStackProfileDimIdentifier dimID)
        {
            // Builds a virtual dimension over the channels. When channel 0 starts at offset 0, no
            // channel has a bit offset and the byte gap between neighbours is constant and not
            // negative, it has one element per channel with that gap as stride; otherwise one
            // element with stride 0, so only channel 0 is read. Example: offsets 0, 2, 4 give 3
            // elements of stride 2; 0, 2, 6 give one element.
            if (dimID == EStackProfileDimIdentifier.eDim_LogicalChannel)
            {
                if (Desc.NumberOfChannels > 0)
                {
                    DMDimensionDescription VirtualChannelDescDim = new DMDimensionDescription();
                    VirtualChannelDescDim.DimID = EDimIdentifier.EDimNone;
                    VirtualChannelDescDim.Length = 0;
                    VirtualChannelDescDim.NumberOfElements = 1;
                    VirtualChannelDescDim.Origin = 1;
                    VirtualChannelDescDim.MemoryIncrement.BytesInc = 0;
                    VirtualChannelDescDim.MemoryIncrement.BitInc = 0;

                    bool isContinous = true;

                    int deltaBytes = 0;
                    for (int i = 1; i < Desc.NumberOfChannels; i++)
                    {
                        var prevPropCollection = Desc.GetChannelDescription(i - 1);
                        var channelPropCollection = Desc.GetChannelDescription(i);
                        if (channelPropCollection.MemoryOffset.BitInc != 0)
                        {
                            isContinous = false;
                        }

                        if (i == 1)
                        {
                            if (prevPropCollection.MemoryOffset.BitInc > 0 || prevPropCollection.MemoryOffset.BytesInc > 0)
                            {
                                isContinous = false;
                            }
                            deltaBytes = (int)channelPropCollection.MemoryOffset.BytesInc - (int)prevPropCollection.MemoryOffset.BytesInc;
                            if (deltaBytes < 0)
                            {
                                isContinous = false;
                            }
                        }
                        else
                        {
                            int deltaBytesNew = (int)channelPropCollection.MemoryOffset.BytesInc - (int)prevPropCollection.MemoryOffset.BytesInc;
                            if (deltaBytes != deltaBytesNew)
                            {
                                isContinous = false;
                            }
                        }

                        if (!isContinous)
                            break;
                    }

                    if (isContinous)
                    {
                        VirtualChannelDescDim.NumberOfElements = (UInt32)Desc.NumberOfChannels;
                        VirtualChannelDescDim.MemoryIncrement.BytesInc = (UInt32)deltaBytes;
                    }
                    return VirtualChannelDescDim;
                }

                // Throws when there are no channels; HasDescriptionDimension already screens such
                // images out in Init.
                throw new Exception("Stack Profile: No channel");
            }
            else if (dimID == EStackProfileDimIdentifier.eDim_t)
            {
                // Without a real T dimension a time stack reads one frame: a synthetic T dimension
                // with one element and stride 0.
                if (!Desc.HasDimension(dimID))
                {
                    DMDimensionDescription LineScanDim = new DMDimensionDescription();
                    LineScanDim.DimID = EDimIdentifier.EDimT;
                    LineScanDim.Length = 0;
                    LineScanDim.NumberOfElements = 1;
                    LineScanDim.Origin = 0;
                    LineScanDim.MemoryIncrement.BytesInc = 0;
                    LineScanDim.MemoryIncrement.BitInc = 0;
                    return LineScanDim;
                }
            }
            else if (dimID == EStackProfileDimIdentifier.eDim_lines)
            {
                // Line scans use the NA dimension when present; otherwise a synthetic NA dimension
                // of one element and stride 0 treats the image as a single frame of lines.
                if (Desc.HasDimension(EDimIdentifier.EDimNA))
                {
                    return Desc.GetDimDescription(EDimIdentifier.EDimNA);
                }                
                else if (!Desc.HasDimension(dimID))
                {
                    DMDimensionDescription LineScanDim = new DMDimensionDescription();
                    LineScanDim.DimID = EDimIdentifier.EDimNA;
                    LineScanDim.Length = 1;
                    LineScanDim.NumberOfElements = 1;
                    LineScanDim.Origin = 0;
                    LineScanDim.MemoryIncrement.BytesInc = 0;
                    LineScanDim.MemoryIncrement.BitInc = 0;
                    return LineScanDim;
                }

            }

            // All other cases return a clone of the image's description, whose DimID callers may
            // overwrite.
            DMDimensionDescription dimDesc = Desc.GetDimDescription(dimID);
            return (DMDimensionDescription)dimDesc.Clone();
        }

        /// <summary>
        /// Samples one line-scan frame: for each line, a row along dimension 1, it averages the
        /// pixels of one channel between two x positions, the end points of a line ROI or else the
        /// full width, and appends one value per line at m_currentAxisPos plus the row.
        /// </summary>
        private void SampleRange(Graph_StackProfile graph, IImage InputImage, ROI roi, UInt32 channel, DoNotEvaluateAttachment DNE_Att)
        {
            // Progress marker reported by the trace in the catch block.
            int test = 0;
            MemoryAccess mem = null;
            try
            {
                
                DMImageDescription imgdesc = InputImage.GetImageDescription();
                DMChannelDescription channelDesc = imgdesc.GetChannelDescription((int)channel);
                DMDimensionDescription xSpace = imgdesc.GetDimDescription(0);
                DMDimensionDescription ySpace = imgdesc.GetDimDescription(1);

                test = 1;
                mem = InputImage.GetMemory(false);
                test = 2;
                UInt32 N1 = (UInt32)ySpace.NumberOfElements;

                // Bytes per pixel round up, e.g. 12-bit data gives 12/8 = 1 plus 1 for the
                // remainder, so 2; only 1 and 2 bytes are summed below, and other sizes leave sum
                // and mean at 0.
                UInt32 bytesPerPixel = channelDesc.Resolution / 8;
                
                test = 3;
                // Raw levels map linearly onto the channel range: for 12 bits with min 0 and max
                // 4095 the step is 4095/4095 = 1.
                int numLevels = 1 << (int)channelDesc.Resolution;
                double minIntens = channelDesc.Min;
                double deltaIntens = (channelDesc.Max - channelDesc.Min) / (numLevels - 1);

                test = 4;
                if (channelDesc.Resolution % 8 > 0)
                    bytesPerPixel++;

                ScaleTransform st = new ScaleTransform();
                st.DrawingArea = new RectangleF(0, 0, xSpace.NumberOfElements, ySpace.NumberOfElements);
                st.YStart = EnumYOrigin.ydo_Top;

                // World rectangle of the frame in physical units, centred on the negated x origin
                // and on the y origin.
                RectangleF WorldCoordR = new RectangleF(
                  (float)(-xSpace.Origin - xSpace.Length / 2),
                  (float)(ySpace.Origin - ySpace.Length / 2), 
                  (float)xSpace.Length, 
                  (float)ySpace.Length);

                PointF Pa, Pb;
                test = 5;
                if (roi != null && roi is SingleROI && roi.ROIType == EROIType.eLine)
                {
                    SingleROI slroi = roi as SingleROI;
                    PointF[] linePoints = slroi.TransformedVertices;
                    Pa = linePoints[0];
                    Pb = linePoints[1];
                }
                else
                {
                    Pa = new PointF(WorldCoordR.Left, WorldCoordR.Top);
                    Pb = new PointF(WorldCoordR.Right, WorldCoordR.Bottom);
                }
                test = 6;
                st.WorldCoordinates = WorldCoordR;

                // Check if the whole Line intersects the bitmap.
                Boolean Swapped = Pa.X > Pb.X;
                // End points are ordered by x so the clipping below can treat Pa as the left end.
                if (Swapped)
                    Swap(ref Pa, ref Pb);

                Single fXa = Pa.X;
                Single fXb = Pb.X;

                // A ROI lying wholly left or right of the frame samples nothing; the memory is
                // released and no values are appended for this frame.
                if (fXb <= WorldCoordR.Left || fXa >= WorldCoordR.Right)
                {
                    mem.Dispose();
                    return;
                }

                Boolean bLeftIsOutOfRange = fXa < WorldCoordR.Left && fXb > WorldCoordR.Left;
                Boolean bRightIsOutOfRange = fXa < WorldCoordR.Right && fXb > WorldCoordR.Right;

                if (bLeftIsOutOfRange)
                    Pa.X = WorldCoordR.Left;
                if (bRightIsOutOfRange)
                    Pb.X = WorldCoordR.Right;

                // Only the x extent of the ROI is used; y always spans the whole frame so every
                // line is sampled.
                Pa.Y = WorldCoordR.Top;
                Pb.Y = WorldCoordR.Bottom;

                test = 7;
                Pa = st.TransWorldToScreen(Pa);
                Pb = st.TransWorldToScreen(Pb);
                test = 8;
                // Sample pixels on the image

                LMSBitArray regionChSteps = new LMSBitArray(false);

                UInt32 rangeA = (UInt32)ySpace.NumberOfElements;
                UInt32 rangeB = rangeA;

                // With an attachment covering lines, rows from StartPos up to
                // StartPos+NumberOfFrames are not sampled for channels set in its mask.
                if (DNE_Att != null && DNE_Att.NumberOfFrames > 0)
                {
                    rangeA = (UInt32)DNE_Att.StartPos;
                    rangeB = rangeA + (UInt32)DNE_Att.NumberOfFrames;
                    regionChSteps = DNE_Att.ChannelMask;
                }
                test = 9;
                unsafe
                {
                    byte* BCurrent = (byte*)mem.GetMemoryPtr();
                    BCurrent += channelDesc.MemoryOffset.BytesInc;

                    for (UInt32 hindCounter = 0; hindCounter < N1; hindCounter++)
                    {
                        test = 10;
                        // lines of excluded channels within the attachment range are not sampled
                        if (regionChSteps.Get((int)channel) && hindCounter >= rangeA && hindCounter < rangeB)
                            continue;

                        Single xminD;
                        if (Pa.X < Pb.X)
                        {
                            xminD = Pa.X;
                        }
                        else
                        {
                            xminD = Pb.X;
                        }

                        test = 11;
                        // N1 equals ySpace.NumberOfElements, so this yields the row itself.
                        Single N2f = (Single)ySpace.NumberOfElements * (Single)hindCounter / (Single)N1;

                        test = 12;
                        // x0i = Width, yi = Height
                        Int32 x0i = (Int32)xminD;
                        Int32 yi = (Int32)N2f;

                        // The pixel count is the x distance in screen pixels, at least 1; the
                        // address is start column and row times their byte strides, e.g. column 10
                        // and row 3 with strides 2 and 1024 give 3092.
                        UInt32 N2 = (UInt32)Math.Abs(Pb.X - Pa.X);
                        N2 = Math.Max(1u, N2);

                        UInt32 mean = 0;
                        UInt32 sum = 0;
                        UInt32 addr = (UInt32)x0i * (UInt32)xSpace.MemoryIncrement.BytesInc + (UInt32)yi * (UInt32)ySpace.MemoryIncrement.BytesInc;
                        UInt64 offset = 0;

                        test = 13;
                        switch (bytesPerPixel)
                        {
                            case 1:
                                for (UInt32 xcounter = 0; xcounter < N2; xcounter++)
                                {
                                    sum += *(BCurrent + (int)addr + offset);
                                    offset += xSpace.MemoryIncrement.BytesInc;
                                }
                                // Integer division, so the mean is truncated before scaling.
                                mean = sum / N2;
                                break;
                            case 2:
                                for (UInt32 xcounter = 0; xcounter < N2; xcounter++)
                                {
                                    sum += *(UInt16*)(BCurrent + (int)addr + offset);
                                    offset += xSpace.MemoryIncrement.BytesInc;
                                }
                                mean = sum / N2;
                                break;
                        }

                        test = 14;
                        StackProfileValue value = new StackProfileValue();
                        value.AxisIndex = m_currentAxisPos + hindCounter;
                        value.MeanValue = minIntens + deltaIntens * mean;
                        value.PixelCount = N2;
                        value.PixelSum = sum;

                        if (CreateRelativeValues)
                            CalculateRelativeValues(ref value, MaxPossibleValue);

                        // For a single ROI the area in pixels is measured and stored with every
                        // line's value.
                        if (roi is SingleROI)
                        {
                            ROIMeasurement m = new ROIMeasurement(roi as SingleROI, imgdesc, 1.0);
                            ROIMeasurementResults results = m.Calculate();
                            value.RoiPixelCount = results.AreaSizePixel;
                        }

                        graph.Add(value);
                        test = 15;
                        // Only traces a diagnostic when the axis index exceeds the axis length;
                        // the value has already been appended.
                        if (m_currentAxisPos + hindCounter > m_Axis.Count)
                        {
                            DebugTracer _DW = new DebugTracer();
                            _DW.WriteLine("Something wrong in Stack calculator range roi");
                            _DW.WriteLine("Cur: {0} Count:{1}", m_currentAxisPos + hindCounter, m_Axis.Count);
                            _DW.Trace();
                        }
                    }
                }
                mem.Dispose();
            }
            catch (Exception ex)
            {
                DebugTracer dt = new DebugTracer();
                dt.WriteLine("Something wrong in Stack calculator range roi");
                dt.WriteLine("Test: {0}", test);
                dt.Write(ex);                
                dt.Trace();
                // Releases the memory and rethrows, so the failure reaches the calculation loop.
                if (mem != null)
                    mem.Dispose();
                throw;
            }
        }

        private void Swap(ref PointF A, ref PointF B)
        {
            PointF Temp = A;
            A = B;
            B = Temp;
        }
        #endregion






        #region Graph/Holder/Color Generation Methods
        //----------------------------------------------------------------------------------------
        /// <summary>
        /// Creates Holders for each and every channel in m_NumberOfChannels and the selected ROI
        /// using Axis_StackProfile.
        /// </summary>
        /// <param name="roi">Region of interest to be used.</param>
        /// 
        /// <returns>List of Holders to be used for next calculations.</returns>
        //----------------------------------------------------------------------------------------
        private List<StackProfileGraphHolder> CreateHolders(ROI roi)
        {
            // ID 0 stands for the whole frame, matching the null entry in m_ROITable.
            UInt64 id = 0;
            if (roi != null)
                id = roi.SubjectEntry.ID;

            List<StackProfileGraphHolder> holders = new List<StackProfileGraphHolder>();

            EStackProfileDimIdentifier dim = m_WorkingStackDimension.Value;

            // One holder per channel; with m_NumberOfChannels 0, as before Init found an image,
            // the list is empty.
            for (int channel = 0; channel < m_NumberOfChannels; channel++)
            {
                // The key... must be like this always.
                Hashtable selectAbles = new Hashtable();
                string name = LanguageService.Instance.GetLocalizedString("ChartName_Frame");
                if (roi != null)
                    name = roi.UniqueIDName;
                selectAbles.Add(SelectorName.ROIs, name);

                // The channel selector names the whole channel range along logical channels, a
                // spectrum for single-channel lambda stacks, and the individual channel otherwise.
                if (dim == EStackProfileDimIdentifier.eDim_LogicalChannel)
                {
                    selectAbles.Add(SelectorName.Channels, LanguageService.Instance.GetLocalizedString("ChartName_Channels"));
                }
                else if (dim == EStackProfileDimIdentifier.eDim_lambda && m_NumberOfChannels == 1)
                {
                    selectAbles.Add(SelectorName.Channels, "Spectrum");
                }
                else if (dim == EStackProfileDimIdentifier.eDim_lambda_excitation && m_NumberOfChannels == 1)
                {
                    selectAbles.Add(SelectorName.Channels, "Exc. Spectrum");
                }
                else
                {
                    selectAbles.Add(SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(_MultiImageIndex, channel, false));
                }

                // Curve and table get separate result objects built from the same selectors.
                ResultObject graphResult = m_Results.CreateResultObject(selectAbles, CalculatorStackProfile.CalculatorResultName);

                graphResult.Name = QuantifySelectionInfo.CreateName(selectAbles);
                Color col = QuantificationColor.Default;
                if (roi != null)
                    col = roi.ROIColor;

                graphResult.SetSelectorColor(SelectorName.ROIs, col);
                graphResult.SetSelectorColor(SelectorName.Channels, ChannelColorAnalyser.GetChannelColor(m_MostChannelsImage, channel, MultiImageIndex, MultiImageCount));
                // The line style cycles through the first five DashStyle values by channel, Solid,
                // Dash, Dot, DashDot and DashDotDot, so channel 5 is Solid again.
                graphResult.SetSelectorLineStyle(SelectorName.Channels, (System.Drawing.Drawing2D.DashStyle)(channel % 5));


                ResultObject tableResult = m_Results.CreateResultObject(selectAbles, CalculatorStackProfile.CalculatorResultName);
                tableResult.SetSelectorColor(SelectorName.ROIs, col);
                tableResult.SetSelectorColor(SelectorName.Channels, ChannelColorAnalyser.GetChannelColor(m_MostChannelsImage, channel, MultiImageIndex, MultiImageCount));
                tableResult.SetSelectorColor(SelectorName.ROIs, col);


                StackProfileGraphHolder holder = new StackProfileGraphHolder(graphResult, tableResult);
                holder.ChannelNumber = channel;
                holder.ROIID = id;
 
                // Every graph shares m_Axis, so the axis filled during calculation serves all
                // holders.
                holder.Graph = new Graph_StackProfile(m_Axis, dim, channel);
                holder.Table = new Table_StackProfile();

                holder.Graph.Unit = CreateRelativeValues ? "%" : m_ChannelUnit;

                holder.Graph.Label = LanguageService.Instance.GetLocalizedString( CreateRelativeValues ? "ID_CalculatorOnlineStackProfile_RelativeLabel" : "ID_CalculatorOnlineStackProfile_Label");


                holders.Add(holder);
            }

            return holders;
        }
        
        void CalculateRelativeValues(ref StackProfileValue value, double maxPossibleValue)
        {
        	// Percentage of the largest possible channel value, e.g. mean 1024 with maximum 4095
        	// gives about 25.0; a maximum of 0 yields infinity or NaN in double arithmetic.
        	value.MeanValue = value.MeanValue / maxPossibleValue * 100.0;
        }

        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Updates the string result for one StackProfileHolder. It is accomplished within
        /// this calculation class, for we have to convert all m_CurrentSystemOfUnits for the strings
        /// and other conversions.
        /// </summary>
        /// <param name="Holder">Specific StackProfileHolder for updating.</param>
        /// 
        /// <returns>Nothing.</returns>
        //---------------------------------------------------------------------------------------
        private void UpdateTable(StackProfileGraphHolder Holder)
        {
            // Rebuilds the value strings in the current system of units, then notifies listeners.
            Holder.Table.UpdateValueStrings(SystemOfUnits);
            Holder.TriggerChange();
        }

        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Updates all string results from all held StackprofileHolder. It is accomplished within
        /// this calculation class, for we have to convert all m_CurrentSystemOfUnits for the strings
        /// and other conversions.
        /// </summary>
        /// 
        /// <returns>Nothing</returns>
        //---------------------------------------------------------------------------------------
        public void UpdateTables()
        {
            // Covers every held holder, not only those calculated in the last run.
            foreach (Quantification.StackProfileGraphHolder stackProfileGraphHolder in m_Data)
            {
                UpdateTable(stackProfileGraphHolder);
            }
        }
        #endregion
    }
}
