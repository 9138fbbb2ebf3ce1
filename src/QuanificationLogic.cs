/*
 * Builds one shared quantification controller. It takes the viewer, acquisition and ROI subject
 * entries from a QuantifySourceData and hands them to a set of quantify tools: line profile,
 * histogram, PSF, stack profile, online stack profile, 1D images, colocalization, motion vector
 * field, object tracker and full frame histogram. It then exposes their result collections. Three
 * validators react to entry changes: one turns live acquisition changes into a counter, one adapts
 * the allowed ROI types and the chosen intensity tool as ROIs and acquisitions change, and one
 * sets PreventUpdate on each tool from the chosen tool and the enabled state. Create must run once
 * before Instance is read, and Dispose releases the validators, the stack profile and the motion
 * vector field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonDataStructures;
using ImageProcessing;
using LMSDataContainerWrapper;
using ResLibrary.ViewModel;
using LAS.UI.Messaging.Interfaces;
using SoftwarePatterns;
using TCSLIB;
using CommonDataStructures.ROIs;

namespace Quantification
{
    /// <summary>
    /// Singleton. The constructor is private, Create builds the single instance and Instance
    /// returns it. It owns the subject entries that select the tool and trigger calculation, and it
    /// forwards the source entries to every tool it creates.
    /// </summary>
    public class QuanificationLogic : IDisposable
    {
        #region data

        /// <summary>
        /// Assigned only by Create, so Instance returns null until Create has run.
        /// </summary>
        private static QuanificationLogic m_Instance = null;

        /// <summary>
        /// ROI type flag sets combined with bitwise OR. GetAvailableROITypes hands one of the two
        /// sets to the quantification ROI set depending on the intensity tool.
        /// </summary>
        public static LMSDataContainerWrapper.EROIType LineQuantificationROIs = LMSDataContainerWrapper.EROIType.eLine | LMSDataContainerWrapper.EROIType.ePolyline;
        public static LMSDataContainerWrapper.EROIType AreaQuantificationROIs = LMSDataContainerWrapper.EROIType.eRectangle | LMSDataContainerWrapper.EROIType.eEllipse | 
                                                                                LMSDataContainerWrapper.EROIType.ePolygon| LMSDataContainerWrapper.EROIType.eSpline;
        /// <summary>
        /// Union of the line and area sets.
        /// </summary>
        public static LMSDataContainerWrapper.EROIType AllQuantificationROIs = LineQuantificationROIs | AreaQuantificationROIs;

        /// <summary>
        /// Subject that owns every entry created in this class through CreateEntry.
        /// </summary>
        private ISubject SubjectQuantification;

        /// <summary>
        /// Single-frame intensity tools. CheckToolUpdates lets each of them update only while its
        /// own intensity tool is chosen.
        /// </summary>
        private QuantifyLineProfile m_LineProfile;
        private QuantifyHistogram m_Histogram;
        private QuantifyPSF m_PSF;

        /// <summary>
        /// The online stack profile and the 1D image tool are both given
        /// m_StackProfile.ResultsCollection, so all three work on one result collection.
        /// </summary>
        private QuantifyStackProfile m_StackProfile;
        private QuantifyOnlineStackProfile m_OnlineStackProfile;

        /// <summary>
        /// Motion and colocalization tools, gated by the quantification type rather than the
        /// intensity tool.
        /// </summary>
        private QuantifyMotionVectorField m_MotionVectorField;
        private QuantifyColocalization m_Colocalization;

        private Quantify1DImage m_1DImages;
        private QuantifyCurrentFullFrameHistogram m_FullFrameHistogram;

        /// <summary>
        /// Built from the whole QuantifySourceData. Its results are only passed through by
        /// TrackingResults and TrackingResultsCollection.
        /// </summary>
        private QuantificationObjectTracker m_ObjectTracker;

        /// <summary>
        /// Callback signature forwarded by AddROIToSpectralDB. The constructor stores whatever
        /// Create received, including null.
        /// </summary>
        public delegate void DelegateAddROIToSpectralDB(IGraph TheGraph, string ANameSuggestion, Boolean Emission);
        private DelegateAddROIToSpectralDB m_AddROIToSpectralDB;

        private QuantifySourceData m_QuantifySourceData;

        /// <summary>
        /// Bundle of entries handed to the UI through QuantifyEntries. Because it is a struct, the
        /// getter returns a copy: assigning a field of that copy never changes m_QuantifyEntries,
        /// while the entry objects it refers to are shared.
        /// </summary>
        public struct SQuantifySubjectEntries
        {
            public ChartSubjectEntries          LineProfileEntries;
            public ChartSubjectEntries          StackProfileEntries;
            public ChartSubjectEntries          HistogramEntries;
            public ChartSubjectEntries          PSFEntries;
            public ChartSubjectEntries          MotionVectorSpeedEntries;
            public ChartSubjectEntries          MotionVectorDirectionEntries;
            /// <summary>
            /// The same entry objects as m_StackDimensionArray and m_WorkingStackDimension, which
            /// are also passed to the stack profile tool.
            /// </summary>
            public ITSubjectEntry<EStackProfileDimIdentifier[]> StackDimensionArray;
            public ITSubjectEntry<EStackProfileDimIdentifier>   WorkingStackDimension;
            /// <summary>
            /// CreateQuantifySubject takes these from LineProfileEntries and then assigns them to
            /// every chart entry set, so one sorting and one show state apply to all these charts.
            /// </summary>
            public ITSubjectEntry<EQuantifyDisplaySort>         Sorting;
            public ITSubjectEntry<bool>                         Sorting_SplitOtherCharts;
            public ITSubjectEntry<bool>                         Show_SplitOtherCharts;
            public ITSubjectEntry<bool>                         Sorting_ShowImageGallery;
            public ITSubjectEntry<bool>                         Show_ShowImageGallery;
            public ITSubjectEntry<EQuantifyIntensityToolType>   CurrentIntensityTool;
            public ITSubjectEntry<EQuantifyMotionToolType>      CurrentMotionTool;
            /// <summary>
            /// The same entry as m_QuantificationType. It is shared with the colocalization and
            /// motion vector tools.
            /// </summary>
            public ITSubjectEntry<EQuantification>              QuantificationType;
            public ITSubjectEntry<bool>                         CalculatorRepositoryActiveState;
            public ITSubjectEntry<EROIChannelCalculatorType>    CurrentCalculator;
            public QuantifyPSFSubjectNode                       PSFParameters;
        };
        private SQuantifySubjectEntries                         m_QuantifyEntries;

        private ITSubjectEntry<EQuantification>         m_QuantificationType;
        /// <summary>
        /// Change counter. It receives m_LiveUpdateCount whenever live update is enabled, and it is
        /// given to each tool as LiveImageDataCangendEntry and to each child channel validator.
        /// </summary>
        private ITSubjectEntry<int>                     m_ImageDataCangendEntry;
        /// <summary>
        /// Mirrors LiveUpdateEnabled. While false, CheckToolUpdates sets PreventUpdate on every
        /// tool.
        /// </summary>
        private ITSubjectEntry<bool>                    m_CalculationEnabledEntry;
        /// <summary>
        /// When its Reference is true, OnLiveUpdateValidator counts only live cycle or channel mask
        /// changes, not in-frame position changes. It is also passed to every ChartSubjectEntries.
        /// </summary>
        private ITSubjectEntry<bool>                    m_LazyLiveCalculationEntry;
        private ITSubjectEntry<int>                     m_ShadingMatrixIDEntry;
        private ITSubjectEntry<EStackProfileDimIdentifier[]> m_StackDimensionArray;
        private ITSubjectEntry<EStackProfileDimIdentifier> m_WorkingStackDimension;
        /// <summary>
        /// Set only through LiveUpdateEnabled. It decides whether the live counter is published to
        /// m_ImageDataCangendEntry.
        /// </summary>
        private bool                                    m_bLiveUpdateEnabled;
        private IValidator                              m_LiveUpdateValidator;
        /// <summary>
        /// Child validators, built once by CreateChildValidator and released by
        /// DisposeChildValidators.
        /// </summary>
        private QuantifyChannnelROIValidator            m_LineProfileValidator;
        private QuantifyChannnelROIValidator            m_StackProfileValidator;
        private QuantifyChannnelROIValidator            m_HistogramValidator;
        private QuantifyChannnelROIValidator            m_PSFValidator;
        private QuantifyCalculationValidator            m_StackProfileCalculationValidator;

        /// <summary>
        /// Counts live updates even while publishing is off, so enabling live update publishes the
        /// latest count at once.
        /// </summary>
        private int                                     m_LiveUpdateCount;
        private ITSubjectEntry<string>                  m_HelpID;

        private IValidator                              m_CurrentROITypeValidator;
        private IValidator                              m_CheckToolStateValidator;

        /// <summary>
        /// Snapshot of the last seen ROI set: counts and summed subject entry statuses of line and
        /// area ROIs. They start at zero and are compared on the next ROI change in
        /// OnROITypeUpdateValidator.
        /// </summary>
        private int                                     m_NumberOfLineROIs;
        private int                                     m_NumberOfAreaROIs;
        private ulong                                   m_StateLineROIs;
        private ulong                                   m_StateAreaROIs;
        /// <summary>
        /// Last area tool (stack profile or histogram) that was chosen. It is restored when area
        /// ROIs show up while the line profile is active, and it starts at histogram.
        /// </summary>
        private EQuantifyIntensityToolType              m_LastAreaType = EQuantifyIntensityToolType.eHistogram;

        private IMessageNotificator                     _MessageNotificator;

        #endregion //data


        /// <summary>
        /// The order of steps matters. The three single-frame tools must exist before
        /// CreateQuantifySubject reads their Oversampling, DiscreteValues and Parameters.
        /// CreateChildValidator needs those entries and the stack profile results. The two later
        /// validators register entries that only exist after CreateQuantifySubject.
        /// </summary>
        private QuanificationLogic(QuantifySourceData ResourceInfo, IMessageNotificator messageNotificator, DelegateAddROIToSpectralDB AddROIToSpectralDB)
        {
            m_AddROIToSpectralDB = AddROIToSpectralDB;

            SubjectQuantification   = SubjectManager.CreateSubject("SubjectQuantification");
            // Initial state: intensity quantification, counter 0, calculation and lazy live
            // calculation off, shading matrix ID 0.
            m_QuantificationType    = SubjectQuantification.CreateEntry<EQuantification>("QuantificationType", EQuantification.eIntensity);
            m_ImageDataCangendEntry = SubjectQuantification.CreateEntry<int>("ImageDataCangendEntry", 0);
            m_CalculationEnabledEntry = SubjectQuantification.CreateEntry<bool>("CalculationEnabledEntry", false);
            m_LazyLiveCalculationEntry = SubjectQuantification.CreateEntry<bool>("LazyLiveCalculationEntry", false);
            m_ShadingMatrixIDEntry  = SubjectQuantification.CreateEntry<int>("ShadingMatrixIDEntry", 0);

            // Starts with an empty dimension array and eDim_void as the working dimension. Both
            // entries are handed to the stack profile tool below.
            m_StackDimensionArray   = SubjectQuantification.CreateEntry<EStackProfileDimIdentifier[]>("StackDimensionArray", new EStackProfileDimIdentifier[0]);
            m_WorkingStackDimension = SubjectQuantification.CreateEntry<EStackProfileDimIdentifier>("WorkingStackDimension", EStackProfileDimIdentifier.eDim_void);

            m_HelpID = ResourceInfo.HelpID;
    
            m_QuantifySourceData = ResourceInfo;

            // Starts from the default value and copies the source entries across, so fields not
            // set below keep their default.
            CalculatorSourceData SourceData;
            SourceData = default(CalculatorSourceData);

            SourceData.ViewerInputElementID = ResourceInfo.ViewerInputElementID;
            SourceData.ViewerCurrentImage = ResourceInfo.ViewerCurrentImage;
            SourceData.ViewerDimPositions = ResourceInfo.ViewerDimPositions;
            SourceData.ROISetEntry = ResourceInfo.ROISetEntry;
            SourceData.ROISetEntryBackground = ResourceInfo.ROISetEntryBackground;
            SourceData.ROISetBackgroundEnabled = ResourceInfo.ROISetBackgroundEnabled;
            // The tools are given this class's own counter and enabled entries rather than ones
            // from ResourceInfo. This lets the validator logic here decide when they recalculate.
            SourceData.LiveImageDataCangendEntry = m_ImageDataCangendEntry;
            SourceData.CalculationEnabledEntry = m_CalculationEnabledEntry;
            SourceData.AcquisitionCurrentInFramePos = ResourceInfo.AcquisitionCurrentInFramePos;
            SourceData.AcquisitionCurrentFrameNr = ResourceInfo.AcquisitionCurrentFrameNr;
            SourceData.AcquisitionCurrentDCImageID = ResourceInfo.AcquisitionCurrentDCImageID;
            SourceData.AcquisitionCurrentChannelMask = ResourceInfo.AcquisitionCurrentChannelMask;
            // The shading matrix ID likewise comes from this class's entry, which callers reach
            // through ShadingMatrixIDEntry.
            SourceData.ShadingMatrixID = m_ShadingMatrixIDEntry;
            SourceData.SystemOfUnits = ResourceInfo.SystemOfUnits;

            // For Colocalization
            SourceData.ViewerAllInputElementIDs = ResourceInfo.ViewerAllInputElementIDs;
            SourceData.ViewerAllCurrentImages = ResourceInfo.ViewerAllCurrentImages;
            SourceData.ViewerAllDimPositions = ResourceInfo.ViewerAllDimPositions;
            
            // Any change of in-frame position, live cycle or channel mask fires
            // OnLiveUpdateValidator.
            m_LiveUpdateValidator = SubjectManager.CreateValidator("QuanificationLogic_LiveUpdateValidator");
            m_LiveUpdateValidator.Register(ResourceInfo.AcquisitionCurrentInFramePos);
            m_LiveUpdateValidator.Register(ResourceInfo.AcquisitionCurrentLiveCycle);
            m_LiveUpdateValidator.Register(ResourceInfo.AcquisitionCurrentChannelMask);
            m_LiveUpdateValidator.UpdateEvent += new ObserverUpdateHandler(OnLiveUpdateValidator);

            m_LineProfile   = new QuantifyLineProfile(SourceData);
            m_Histogram     = new QuantifyHistogram(SourceData);
            m_PSF = new QuantifyPSF(SourceData);
            // The stack profile also gets the acquisition image ID, the two dimension entries and
            // the message notificator. Null is passed as its second argument.
            m_StackProfile  = new QuantifyStackProfile(SourceData,
                                                   null,
                                                   ResourceInfo.AcquisitionCurrentDCImageID,
                                                   m_StackDimensionArray,
                                                   m_WorkingStackDimension,
                                                   messageNotificator);
            // Shares the stack profile's result collection. The two flags make it clear that
            // collection when disabled and start its time axis at zero.
            m_OnlineStackProfile = new QuantifyOnlineStackProfile(SourceData,
                                                                  ResourceInfo.AcquisitionCurrentDCParentID,
                                                                  ResourceInfo.AcquisitionLiveClock,
                                                                  m_StackProfile.ResultsCollection);
            m_OnlineStackProfile.ClearResultsOnDisable = true;
            m_OnlineStackProfile.SetFirstTimePointToZero = true;
            m_1DImages      = new Quantify1DImage(SourceData,
                                                  ResourceInfo.AcquisitionCurrentDCParentID,
                                                  m_StackProfile.ResultsCollection);
            m_Colocalization = new QuantifyColocalization(SourceData, m_QuantificationType, 
                                                          ResourceInfo.ViewerActiveChannelMask,
                                                          ResourceInfo.ViewerFilterPlugins, 
                                                          ResourceInfo.ViewerScatterplotMatrix);
      
            // Built only from ResourceInfo entries, not from SourceData, so it does not take part
            // in the counter and enabled gating above.
            m_FullFrameHistogram = new QuantifyCurrentFullFrameHistogram(
                                    ResourceInfo.ViewerCurrentImage, 
                                    ResourceInfo.ViewerDimPositions,
                                    ResourceInfo.ViewerFocusedChannelMask,
                                    ResourceInfo.AcquisitionCurrentLiveCycle,
                                    ResourceInfo.AcquisitionCurrentChannelMask,
                                    ResourceInfo.ROISetEntryScaling,
                                    ResourceInfo.ROIScalingEnabled,
                                    ResourceInfo.ScanUpdateCurrentImageID,
                                    ResourceInfo.LiveAcquisitionChannelOffset,
                                    ResourceInfo.ViewerChannelCount,
                                    ResourceInfo.ViewerSplitRGB,
                                    ResourceInfo.SystemOfUnits);

            // Must run before CreateChildValidator and before the two validators below, which use
            // the entries it creates.
            CreateQuantifySubject();
            CreateChildValidator();

            // Fires OnROITypeUpdateValidator when the intensity tool, motion tool, ROI set or
            // acquisition parent ID changes.
            m_CurrentROITypeValidator = SubjectManager.CreateValidator("QuanificationLogic_ROITypeValidator");
            m_CurrentROITypeValidator.Register(m_QuantifyEntries.CurrentIntensityTool);
            m_CurrentROITypeValidator.Register(m_QuantifyEntries.CurrentMotionTool);
            m_CurrentROITypeValidator.Register(ResourceInfo.ROISetEntry);
            m_CurrentROITypeValidator.Register(ResourceInfo.AcquisitionCurrentDCParentID);
            m_CurrentROITypeValidator.UpdateEvent += new ObserverUpdateHandler(OnROITypeUpdateValidator);

            // Fires OnCheckToolStateValidator when the quantification type, either tool choice or
            // the enabled state changes.
            m_CheckToolStateValidator = SubjectManager.CreateValidator("QuanificationLogic_CheckToolStateValidator");
            m_CheckToolStateValidator.Register(m_QuantifyEntries.QuantificationType);
            m_CheckToolStateValidator.Register(m_QuantifyEntries.CurrentIntensityTool);
            m_CheckToolStateValidator.Register(m_QuantifyEntries.CurrentMotionTool);
            m_CheckToolStateValidator.Register(m_CalculationEnabledEntry);
            // ATL mode is registered only when the hardware server state exists. Without it, mode
            // changes do not retrigger the tool check.
            if( HWServerConnection.ServerStateNode_Root.Instance != null )
                m_CheckToolStateValidator.Register(HWServerConnection.ServerStateNode_Root.Instance.Acquire.ATL.ATLMode);
            m_CheckToolStateValidator.UpdateEvent += new ObserverUpdateHandler(OnCheckToolStateValidator);
            m_CheckToolStateValidator.Priority -= 10;   // lower priority than other validators

            // Created after CreateQuantifySubject because it takes the CurrentMotionTool and
            // QuantificationType entries.
            m_MotionVectorField = new QuantifyMotionVectorField(SourceData, m_QuantifyEntries.CurrentMotionTool, m_QuantifyEntries.QuantificationType);

            m_ObjectTracker     = new QuantificationObjectTracker(ResourceInfo);

            _MessageNotificator = messageNotificator;
        
            // With the initial eLineProfile tool, this sets both Show_SplitOtherCharts and
            // Show_ShowImageGallery to false.
            CheckStackProfile();    // first CheckStackProfile call is needed before Update() is called
            SubjectManager.Update();
        }

        /// <summary>
        /// Dispose QuanificationLogic
        /// </summary>
        public void Dispose()
        {
            // Child validators go first, then this class's own validators. For each of these, the
            // handler is removed, the validator is disposed and the field is set to null, so a
            // repeated Dispose skips it.
            DisposeChildValidators();

            if (m_LiveUpdateValidator != null)
            {
                // Removing a newly created delegate works because delegates compare equal when
                // target and method match.
                m_LiveUpdateValidator.UpdateEvent -= new ObserverUpdateHandler(OnLiveUpdateValidator);
                m_LiveUpdateValidator.Dispose();
                m_LiveUpdateValidator = null;
            }

            if (m_CurrentROITypeValidator != null)
            {
                m_CurrentROITypeValidator.UpdateEvent -= new ObserverUpdateHandler(OnROITypeUpdateValidator);
                m_CurrentROITypeValidator.Dispose();
                m_CurrentROITypeValidator = null;
            }

            if (m_CheckToolStateValidator != null)
            {
                m_CheckToolStateValidator.UpdateEvent -= new ObserverUpdateHandler(OnCheckToolStateValidator);
                m_CheckToolStateValidator.Dispose();
                m_CheckToolStateValidator = null;
            }

            if (m_StackProfile != null)
                m_StackProfile.Dispose();

            if (m_MotionVectorField != null)
                m_MotionVectorField.Dispose();
        }

        /// <summary>
        /// Only the first call constructs. Later calls are ignored, together with their arguments.
        /// </summary>
        public static void Create(QuantifySourceData ResourceInfo, IMessageNotificator messageNotificator, DelegateAddROIToSpectralDB AddROIToSpectralDB)
        {
            if (m_Instance == null)
            {
                m_Instance = new QuanificationLogic(ResourceInfo, messageNotificator, AddROIToSpectralDB);
            }
        }

        /// <summary>
        /// Does nothing when Create received no callback.
        /// </summary>
        public void AddROIToSpectralDB(IGraph TheGraph, string ANameSuggestion, Boolean Emission)
        {
            if (m_AddROIToSpectralDB != null)
            {
                m_AddROIToSpectralDB(TheGraph, ANameSuggestion, Emission);
            }
        }

        /// <summary>
        /// Singleton Instance of QuanificationLogic
        /// </summary>
        public static QuanificationLogic Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// In the default mode every validator update counts. In lazy mode only a live cycle or
        /// channel mask change counts. Example: count 5, publishing off, three qualifying updates
        /// give 8 with the entry unchanged, and setting LiveUpdateEnabled to true then writes 8.
        /// </summary>
        private void OnLiveUpdateValidator(object sender, EventArgs e)
        {
            bool boLiveUpdate = true;
            if (m_LazyLiveCalculationEntry.Reference)
            {
                boLiveUpdate = m_LiveUpdateValidator.HasEntryChanged(m_QuantifySourceData.AcquisitionCurrentLiveCycle)
                            || m_LiveUpdateValidator.HasEntryChanged(m_QuantifySourceData.AcquisitionCurrentChannelMask);
            }
            if (boLiveUpdate) 
                ++m_LiveUpdateCount;

            if (m_bLiveUpdateEnabled)
                m_ImageDataCangendEntry.Value = m_LiveUpdateCount;
        }

        /// <summary>
        /// A tool gets PreventUpdate true when the quantification type differs, when an intensity
        /// tool is not the chosen one, or when calculation is disabled. For motion and
        /// colocalization the intensity argument has no effect.
        /// </summary>
        private void CheckToolUpdates(QuantifyBase quantifyTool, EQuantification requiredTool, EQuantifyIntensityToolType requiredIntensityToolType)
        {
            bool bShouldBeInvalid = false;
            // Example: intensity type, histogram chosen, calculation on. The histogram gets false,
            // while the line profile, PSF, both stack profiles, motion and colocalization get
            // true.
            bShouldBeInvalid |= m_QuantifyEntries.QuantificationType.Value != requiredTool;
            if (requiredTool == EQuantification.eIntensity)
                bShouldBeInvalid |= m_QuantifyEntries.CurrentIntensityTool.Value != requiredIntensityToolType;
            bShouldBeInvalid |= m_CalculationEnabledEntry.Value == false;
            quantifyTool.PreventUpdate.Value = bShouldBeInvalid;
        }

        /// <summary>
        /// Recomputes which extra chart options the UI may show. It is called from the constructor,
        /// the tool state validator and an intensity tool change.
        /// </summary>
        private void CheckStackProfile()
        {
            EQuantifyIntensityToolType CurrentIntensityToolType = m_QuantifyEntries.CurrentIntensityTool.Value;
            // Without a hardware server state (the constructor allows it) the ATL mode counts as none.
            EATLUIMode eATLUIMode = EATLUIMode.None;
            if( HWServerConnection.ServerStateNode_Root.Instance != null )
                eATLUIMode = (EATLUIMode)HWServerConnection.ServerStateNode_Root.Instance.Acquire.ATL.ATLMode.Value;
            // Online mode means the ATL mode is ESTED. Any other mode, or a missing server state,
            // leaves the image gallery hidden.
            bool boWorkingInOnlineMode = eATLUIMode == EATLUIMode.ESTED;
            // Splitting other charts is offered only for the stack profile. The image gallery
            // additionally needs online mode, so a stack profile in ATL mode None shows split
            // charts but no gallery.
            m_QuantifyEntries.Show_SplitOtherCharts.Value = CurrentIntensityToolType == EQuantifyIntensityToolType.eStackProfile;
            m_QuantifyEntries.Show_ShowImageGallery.Value = CurrentIntensityToolType == EQuantifyIntensityToolType.eStackProfile && boWorkingInOnlineMode;
        }

        private void OnCheckToolStateValidator(object sender, EventArgs e)
        {
            // Show options are refreshed first, then every tool is gated. Both stack profile tools
            // share the same requirement, so they are enabled and disabled together.
            CheckStackProfile();
            CheckToolUpdates(m_StackProfile,          EQuantification.eIntensity, EQuantifyIntensityToolType.eStackProfile);
            CheckToolUpdates(m_OnlineStackProfile,    EQuantification.eIntensity, EQuantifyIntensityToolType.eStackProfile);
            CheckToolUpdates(m_LineProfile,           EQuantification.eIntensity, EQuantifyIntensityToolType.eLineProfile);
            CheckToolUpdates(m_Histogram,             EQuantification.eIntensity, EQuantifyIntensityToolType.eHistogram);
            CheckToolUpdates(m_PSF,                   EQuantification.eIntensity, EQuantifyIntensityToolType.ePSF);
            CheckToolUpdates(m_MotionVectorField,     EQuantification.eMotion,    EQuantifyIntensityToolType.eLineProfile);
            CheckToolUpdates(m_Colocalization,        EQuantification.eColocalization, EQuantifyIntensityToolType.eLineProfile);
        }

        /// <summary>
        /// Keeps the quantification ROI set's allowed ROI type in step with the chosen intensity
        /// tool, resets the stack profile axis when a new acquisition starts, and works out from
        /// the ROI counts and statuses whether line or area ROIs were just added or edited, and
        /// switches the intensity tool to fit them.
        /// </summary>
        private void OnROITypeUpdateValidator(object sender, EventArgs e)
        {
            // These flags record whether line or area ROIs were just added or edited. They decide
            // the tool switch at the end.
            bool  boWarningLine  = false;
            bool  boWarningArea  = false;

            // check ROI Type
            if (m_CurrentROITypeValidator.HasEntryChanged(m_QuantifyEntries.CurrentIntensityTool))
            {
                EQuantifyIntensityToolType CurrentIntensityToolType = m_QuantifyEntries.CurrentIntensityTool.Value;
                if (CurrentIntensityToolType == EQuantifyIntensityToolType.eStackProfile
                  || CurrentIntensityToolType == EQuantifyIntensityToolType.eHistogram)
                    m_LastAreaType = CurrentIntensityToolType;
                CheckStackProfile();

                // Example: eLineProfile gives line and polyline, while stack profile, histogram or
                // PSF give rectangle, ellipse, polygon and spline.
                LMSDataContainerWrapper.EROIType ROIType = GetAvailableROITypes(CurrentIntensityToolType);
                ROISet QuantficationROIs = ROIRepository.Instance.GetROISet(ROIRepository.ROISetID_Quantification);
                if (ROIType != QuantficationROIs.ROIType)
                {
                    QuantficationROIs.ROIType = ROIType;
                    // The status is increased only when the type really changed, so the ROI set
                    // status moves once per actual change.
                    ++m_QuantifySourceData.CurrentROISetStatus.Value;
                }
            }

            // The result is dropped. A motion tool change on its own leads to nothing here, since
            // the ROI check below then returns.
            m_CurrentROITypeValidator.HasEntryChanged(m_QuantifyEntries.CurrentMotionTool);

            if (m_CurrentROITypeValidator.HasEntryChanged(m_QuantifySourceData.AcquisitionCurrentDCParentID))
            {
                UInt32 ImageID = m_QuantifySourceData.AcquisitionCurrentDCParentID.Value;
                // A parent ID of 0 is not treated as a new acquisition. For any other ID the stack
                // profile X axis is reset to 0..10 with auto scaling off, and the area flag is
                // raised so the ROI set is re-examined below even if it did not change; a line profile
                // then gives way to the stack profile.
                if (ImageID != 0)
                {
                    GlobalChartDimensions StartingChartDimensions = new GlobalChartDimensions();
                    StartingChartDimensions.GlobalXMin = 0;
                    StartingChartDimensions.GlobalXMax = 10;
                    StartingChartDimensions.ViewXMin = 0;
                    StartingChartDimensions.ViewXMax = 10;
                    m_QuantifyEntries.StackProfileEntries.GlobalChartDimensionEntry.Value = StartingChartDimensions;
                    m_QuantifyEntries.StackProfileEntries.XAutoScalingTypeEntry.Value = EAutoScalingType.eAutoOff;
                    boWarningArea = true;
                    m_LastAreaType = EQuantifyIntensityToolType.eStackProfile;
                }
            }

            // check ROI
            if (!m_CurrentROITypeValidator.HasEntryChanged(m_QuantifySourceData.ROISetEntry) && !boWarningArea)
            {
                return;
            }

            // The entry value carries the ROI set as its Object. The cast throws if it holds
            // anything else.
            ObjectChangeDescription ocd = m_QuantifySourceData.ROISetEntry.Value;
            ROISet NewChanges = (ROISet)ocd.Object;

            int NumberOfCurrentLineROIs = 0;
            int NumberOfCurrentAreaROIs = 0;
            ulong StateLineROIs = 0;
            ulong StateAreaROIs = 0;
            // Any ROI without the line or polyline bit counts as an area ROI. Each ROI's status is
            // added to its group's sum, so a status change normally changes that sum.
            foreach (ROI CurrentROI in NewChanges)
            {
                if ((CurrentROI.ROIType & (EROIType.ePolyline | EROIType.eLine)) != (EROIType)0)
                {
                    ++NumberOfCurrentLineROIs;
                    StateLineROIs += CurrentROI.SubjectEntry.Status;
                }
                else
                {
                    ++NumberOfCurrentAreaROIs;
                    StateAreaROIs += CurrentROI.SubjectEntry.Status;
                }
            }

            // With equal counts, a sum that moved alone marks that kind as edited. If both sums
            // moved, neither is flagged. With unequal counts, a kind whose count grew is flagged
            // unless both counts changed.
            bool bSameNumberOfROIs = NumberOfCurrentLineROIs == m_NumberOfLineROIs && NumberOfCurrentAreaROIs == m_NumberOfAreaROIs;
            bool bAllNumbersChanged = NumberOfCurrentLineROIs != m_NumberOfLineROIs && NumberOfCurrentAreaROIs != m_NumberOfAreaROIs;
            bool bAllStatesChanged = StateLineROIs != m_StateLineROIs && StateAreaROIs != m_StateAreaROIs;
            // Example: snapshot 1 line and 2 areas, now 1 line and 3 areas. Counts differ, not all
            // changed and the area count grew, so the area flag is set. Going from 1 and 2 to 2
            // and 3 flags nothing here.
            if(bSameNumberOfROIs)
            {
                if(!bAllStatesChanged)
                {
                    if(StateLineROIs != m_StateLineROIs)
                        boWarningLine = true;
                    if(StateAreaROIs != m_StateAreaROIs)
                        boWarningArea = true;
                }
            }
            else if(!bAllNumbersChanged)
            {
                if(NumberOfCurrentLineROIs > m_NumberOfLineROIs)
                    boWarningLine = true;
                if(NumberOfCurrentAreaROIs > m_NumberOfAreaROIs)
                    boWarningArea = true;
            }
            // A set holding only one kind always flags that kind. For example, 0 areas and 2 lines
            // set the line flag even when nothing else changed.
            if(NumberOfCurrentAreaROIs == 0 && NumberOfCurrentLineROIs > 0)
                boWarningLine = true;
            if(NumberOfCurrentLineROIs == 0 && NumberOfCurrentAreaROIs > 0)
                boWarningArea = true;

            // The snapshot is saved before the tool is switched, so the next call compares against
            // this ROI set.
            m_StateLineROIs = StateLineROIs;
            m_StateAreaROIs = StateAreaROIs;
            m_NumberOfLineROIs = NumberOfCurrentLineROIs;
            m_NumberOfAreaROIs = NumberOfCurrentAreaROIs;


            // The stack profile is left as it is: it works on line ROIs too (on a line scan only on
            // those).
            if(boWarningLine && m_QuantifyEntries.CurrentIntensityTool.Value != EQuantifyIntensityToolType.eStackProfile)
            {
                // Only the line profile is chosen here.
                m_QuantifyEntries.CurrentIntensityTool.Value = EQuantifyIntensityToolType.eLineProfile;
            }
            // When both flags are set, the area rule wins. Example: histogram active, last area
            // type histogram, both flags set. The line rule switches to line profile, then the
            // area rule switches back to histogram.
            if(boWarningArea)
            {
                EQuantifyIntensityToolType IntensityType = m_QuantifyEntries.CurrentIntensityTool.Value;
                // The three area-capable tools are kept. Any other current tool, such as the line
                // profile, is replaced by the last area type.
                if (IntensityType != EQuantifyIntensityToolType.eHistogram
                    && IntensityType != EQuantifyIntensityToolType.eStackProfile
                    && IntensityType != EQuantifyIntensityToolType.ePSF)
                {
                    m_QuantifyEntries.CurrentIntensityTool.Value = m_LastAreaType;
                }
            }
        }

        /// <summary>
        /// Creates the chart entry sets and the tool choice entries. All six chart sets share the
        /// lazy live calculation entry.
        /// </summary>
        private void CreateQuantifySubject()
        {
            m_QuantifyEntries.LineProfileEntries = new ChartSubjectEntries(CalculatorLineProfile.CalculatorResultName, m_LazyLiveCalculationEntry);
            m_QuantifyEntries.StackProfileEntries = new ChartSubjectEntries(CalculatorStackProfile.CalculatorResultName, m_LazyLiveCalculationEntry);
            m_QuantifyEntries.HistogramEntries = new ChartSubjectEntries(CalculatorHistogram.CalculatorResultName, m_LazyLiveCalculationEntry);
            m_QuantifyEntries.PSFEntries = new ChartSubjectEntries(CalculatorPSF.CalculatorResultName, m_LazyLiveCalculationEntry);
            m_QuantifyEntries.MotionVectorSpeedEntries = new ChartSubjectEntries("MotionVectorChartSpeed", m_LazyLiveCalculationEntry);
            m_QuantifyEntries.MotionVectorDirectionEntries = new ChartSubjectEntries("MotionVectorChartDirection", m_LazyLiveCalculationEntry);

            // The shared sorting and show entries are first taken from the line profile chart set.
            m_QuantifyEntries.Sorting = m_QuantifyEntries.LineProfileEntries.Sorting;
            m_QuantifyEntries.Sorting_SplitOtherCharts = m_QuantifyEntries.LineProfileEntries.Sorting_SplitOtherCharts;
            m_QuantifyEntries.Show_SplitOtherCharts = m_QuantifyEntries.LineProfileEntries.Show_SplitOtherCharts;
            m_QuantifyEntries.Sorting_ShowImageGallery = m_QuantifyEntries.LineProfileEntries.Sorting_ShowImageGallery;
            m_QuantifyEntries.Show_ShowImageGallery = m_QuantifyEntries.LineProfileEntries.Show_ShowImageGallery;

            // The shared entries are then assigned to each chart set listed. For the line profile
            // this reassigns its own entries, and the others now refer to the same objects.
            m_QuantifyEntries.LineProfileEntries.Sorting = m_QuantifyEntries.Sorting;
            m_QuantifyEntries.LineProfileEntries.Sorting_SplitOtherCharts = m_QuantifyEntries.Sorting_SplitOtherCharts;
            m_QuantifyEntries.LineProfileEntries.Show_SplitOtherCharts = m_QuantifyEntries.Show_SplitOtherCharts;
            m_QuantifyEntries.LineProfileEntries.Sorting_ShowImageGallery = m_QuantifyEntries.Sorting_ShowImageGallery;
            m_QuantifyEntries.LineProfileEntries.Show_ShowImageGallery = m_QuantifyEntries.Show_ShowImageGallery;
            m_QuantifyEntries.StackProfileEntries.Sorting = m_QuantifyEntries.Sorting;
            m_QuantifyEntries.StackProfileEntries.Sorting_SplitOtherCharts = m_QuantifyEntries.Sorting_SplitOtherCharts;
            m_QuantifyEntries.StackProfileEntries.Show_SplitOtherCharts = m_QuantifyEntries.Show_SplitOtherCharts;
            m_QuantifyEntries.StackProfileEntries.Sorting_ShowImageGallery = m_QuantifyEntries.Sorting_ShowImageGallery;
            m_QuantifyEntries.StackProfileEntries.Show_ShowImageGallery = m_QuantifyEntries.Show_ShowImageGallery;
            m_QuantifyEntries.HistogramEntries.Sorting = m_QuantifyEntries.Sorting;
            m_QuantifyEntries.HistogramEntries.Sorting_SplitOtherCharts = m_QuantifyEntries.Sorting_SplitOtherCharts;
            m_QuantifyEntries.HistogramEntries.Show_SplitOtherCharts = m_QuantifyEntries.Show_SplitOtherCharts;
            m_QuantifyEntries.HistogramEntries.Sorting_ShowImageGallery = m_QuantifyEntries.Sorting_ShowImageGallery;
            m_QuantifyEntries.HistogramEntries.Show_ShowImageGallery = m_QuantifyEntries.Show_ShowImageGallery;
            m_QuantifyEntries.PSFEntries.Sorting = m_QuantifyEntries.Sorting;
            m_QuantifyEntries.PSFEntries.Sorting_SplitOtherCharts = m_QuantifyEntries.Sorting_SplitOtherCharts;
            m_QuantifyEntries.PSFEntries.Show_SplitOtherCharts = m_QuantifyEntries.Show_SplitOtherCharts;
            m_QuantifyEntries.PSFEntries.Sorting_ShowImageGallery = m_QuantifyEntries.Sorting_ShowImageGallery;
            m_QuantifyEntries.PSFEntries.Show_ShowImageGallery = m_QuantifyEntries.Show_ShowImageGallery;
            m_QuantifyEntries.MotionVectorSpeedEntries.Sorting = m_QuantifyEntries.Sorting;
            m_QuantifyEntries.MotionVectorSpeedEntries.Sorting_SplitOtherCharts = m_QuantifyEntries.Sorting_SplitOtherCharts;
            m_QuantifyEntries.MotionVectorSpeedEntries.Show_SplitOtherCharts = m_QuantifyEntries.Show_SplitOtherCharts;
            m_QuantifyEntries.MotionVectorSpeedEntries.Sorting_ShowImageGallery = m_QuantifyEntries.Sorting_ShowImageGallery;
            m_QuantifyEntries.MotionVectorSpeedEntries.Show_ShowImageGallery = m_QuantifyEntries.Show_ShowImageGallery;

            // Line oversampling and histogram discrete values are the tools' own entries, so UI
            // edits reach the tools directly.
            m_QuantifyEntries.LineProfileEntries.Oversampling = m_LineProfile.Oversampling;
            m_QuantifyEntries.HistogramEntries.DiscreteValues = m_Histogram.DiscreteValues;
            
            // The intensity tool starts as line profile and the motion tool as vector. Both are
            // created on SubjectQuantification.
            m_QuantifyEntries.CurrentIntensityTool = SubjectQuantification.CreateEntry<EQuantifyIntensityToolType>("CurrentIntensityTool", 
                                                                                                            EQuantifyIntensityToolType.eLineProfile);
            m_QuantifyEntries.CurrentMotionTool = SubjectQuantification.CreateEntry<EQuantifyMotionToolType>("CurrentMotionTool",
                                                                                                EQuantifyMotionToolType.eVector);
            // Reuses the entry created in the constructor instead of making a second one.
            m_QuantifyEntries.QuantificationType = m_QuantificationType;
            m_QuantifyEntries.CalculatorRepositoryActiveState = SubjectQuantification.CreateEntry<bool>("CalculatorRepositoryActiveState", false);
            m_QuantifyEntries.StackDimensionArray = m_StackDimensionArray;
            m_QuantifyEntries.WorkingStackDimension = m_WorkingStackDimension;

            // The calculator choice entry is named CurrentQuantifyCalculator and starts at eNone.
            m_QuantifyEntries.CurrentCalculator = SubjectQuantification.CreateEntry<EROIChannelCalculatorType>("CurrentQuantifyCalculator", EROIChannelCalculatorType.eNone);

            m_QuantifyEntries.PSFParameters = m_PSF.Parameters;
        }

        /// <summary>
        /// Each validator is built only when its field is null, so a second call keeps the existing
        /// ones. The four channel and ROI validators share the sorting entry and the change
        /// counter, and each is tied to its tool's channel results and result collection.
        /// </summary>
        private void CreateChildValidator()
        {
            if (m_LineProfileValidator == null)
            {
                m_LineProfileValidator = new QuantifyChannnelROIValidator(m_QuantifyEntries.Sorting,
                                                                          m_QuantifyEntries.LineProfileEntries.ROISelection,
                                                                          m_QuantifyEntries.LineProfileEntries.ChannelSelection,
                                                                          m_QuantifyEntries.LineProfileEntries.OtherGraphSelection,
                                                                          m_QuantifyEntries.LineProfileEntries.GlobalChartDimensionEntry,
                                                                          m_QuantifyEntries.LineProfileEntries.XAutoScalingTypeEntry,
                                                                          m_LineProfile.ROIChannelResults,
                                                                          m_LineProfile.ResultsCollection,
                                                                          m_ImageDataCangendEntry);
                m_LineProfileValidator.Name = "LineProfileValidator";
            }

            if (m_StackProfileValidator == null)
            {
                m_StackProfileValidator = new QuantifyChannnelROIValidator(m_QuantifyEntries.Sorting,
                                                                           m_QuantifyEntries.StackProfileEntries.ROISelection,
                                                                           m_QuantifyEntries.StackProfileEntries.ChannelSelection,
                                                                           m_QuantifyEntries.StackProfileEntries.OtherGraphSelection,
                                                                           m_QuantifyEntries.StackProfileEntries.GlobalChartDimensionEntry,
                                                                           m_QuantifyEntries.StackProfileEntries.XAutoScalingTypeEntry,
                                                                           m_StackProfile.ROIChannelResults,
                                                                           m_StackProfile.ResultsCollection,
                                                                           m_ImageDataCangendEntry);
                m_StackProfileValidator.Name = "StackProfileValidator";
            }

            if (m_HistogramValidator == null)
            {
                m_HistogramValidator = new QuantifyChannnelROIValidator(m_QuantifyEntries.Sorting,
                                                                          m_QuantifyEntries.HistogramEntries.ROISelection,
                                                                          m_QuantifyEntries.HistogramEntries.ChannelSelection,
                                                                          m_QuantifyEntries.HistogramEntries.OtherGraphSelection,
                                                                          m_QuantifyEntries.HistogramEntries.GlobalChartDimensionEntry,
                                                                          m_QuantifyEntries.HistogramEntries.XAutoScalingTypeEntry,
                                                                          m_Histogram.ROIChannelResults,
                                                                          m_Histogram.ResultsCollection,
                                                                          m_ImageDataCangendEntry);
                m_HistogramValidator.Name = "HistogramValidator";
            }

            if (m_PSFValidator == null)
            {
                m_PSFValidator = new QuantifyChannnelROIValidator(m_QuantifyEntries.Sorting,
                                                                          m_QuantifyEntries.PSFEntries.ROISelection,
                                                                          m_QuantifyEntries.PSFEntries.ChannelSelection,
                                                                          m_QuantifyEntries.PSFEntries.OtherGraphSelection,
                                                                          m_QuantifyEntries.PSFEntries.GlobalChartDimensionEntry,
                                                                          m_QuantifyEntries.PSFEntries.XAutoScalingTypeEntry,
                                                                          m_PSF.ROIChannelResults,
                                                                          m_PSF.ResultsCollection,
                                                                          m_ImageDataCangendEntry);
                m_PSFValidator.Name = "PSFValidator";
            }

            if (m_StackProfileCalculationValidator == null)
            {
                // Ties the viewer input element and the ROI set to the stack profile results,
                // their subject entry and the stack profile calculator selection.
                m_StackProfileCalculationValidator = new QuantifyCalculationValidator(m_QuantifySourceData.ViewerInputElementID,
                                                                                      m_QuantifySourceData.ROISetEntry,
                                                                                      StackProfileResults,
                                                                                      StackProfileResults.SubjectEntry,
                                                                                      m_QuantifyEntries.StackProfileEntries.CalculatorSelection);
            }
        }

        /// <summary>
        /// Disposes each child validator and sets its field to null, so CreateChildValidator would
        /// build it again.
        /// </summary>
        private void DisposeChildValidators()
        {
            if (m_LineProfileValidator != null)
            {
                m_LineProfileValidator.Dispose();
                m_LineProfileValidator = null;
            }
            if (m_StackProfileValidator != null)
            {
                m_StackProfileValidator.Dispose();
                m_StackProfileValidator = null;
            }
            if (m_HistogramValidator != null)
            {
                m_HistogramValidator.Dispose();
                m_HistogramValidator = null;
            }
            if (m_PSFValidator != null)
            {
                m_PSFValidator.Dispose();
                m_PSFValidator = null;
            }

            if (m_StackProfileCalculationValidator != null)
            {
                m_StackProfileCalculationValidator.Dispose();
                m_StackProfileCalculationValidator = null;
            }
        }

        /// <summary>
        /// Returns the localized name of the quantification type. Values not handled in the switch
        /// give an empty string.
        /// </summary>
        public static string GetQuantificationToolName(EQuantification eQuant)
        {
            string strResult = string.Empty;
            switch (eQuant)
            {
                case EQuantification.eNone: 
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationTool_None");
                    break;
                case EQuantification.eIntensity: 
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationTool_Intensity");
                    break;
                case EQuantification.eMotion:
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationTool_Motion");
                    break;
                case EQuantification.eColocalization:
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationTool_Colocalization");
                    break;
            }
            return strResult;
        }
        /// <summary>
        /// Returns the localized name of the intensity tool. Values not handled in the switch give
        /// an empty string.
        /// </summary>
        public static string GetIntensityToolName(EQuantifyIntensityToolType eIntensityTool)
        {
            string strResult = string.Empty;
            switch (eIntensityTool)
            {
                case EQuantifyIntensityToolType.eLineProfile: 
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationIntensityTool_LineProfile");
                    break;
                case EQuantifyIntensityToolType.eStackProfile: 
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationIntensityTool_StackProfile");
                    break;
                case EQuantifyIntensityToolType.eHistogram:
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationIntensityTool_Histogram");
                    break;
                case EQuantifyIntensityToolType.ePSF:
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationIntensityTool_PSF");
                    break;
            }
            return strResult;
        }
        /// <summary>
        /// Returns the localized name of the motion tool. Values not handled in the switch give an
        /// empty string.
        /// </summary>
        public static string GetMotionToolName(EQuantifyMotionToolType eMotionTool)
        {
            string strResult = string.Empty;
            switch (eMotionTool)
            {
                case EQuantifyMotionToolType.eObject: 
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationMotionTool_Object");
                    break;
                case EQuantifyMotionToolType.eVector: 
                    strResult = LanguageService.Instance.GetLocalizedString("ID_QuantificationMotionTool_Vector");
                    break;
            }
            return strResult;
        }

        /// <summary>
        /// Public access to the counter that tells tools and validators that live image data
        /// changed.
        /// </summary>
        public ITSubjectEntry<int> ImageDataCangendEntry
        {
            get { return m_ImageDataCangendEntry; }
        }

        /// <summary>
        /// Reflects LiveUpdateEnabled. It is written by the setter there.
        /// </summary>
        public ITSubjectEntry<bool> CalculationEnabledEntry
        {
            get { return m_CalculationEnabledEntry; }
        }

        /// <summary>
        /// The line profile gets the line set. Every other value, including stack profile,
        /// histogram and PSF, gets the area set.
        /// </summary>
        public static EROIType GetAvailableROITypes(EQuantifyIntensityToolType currentIntensityTool)
        {
            EROIType ROITypes = AllQuantificationROIs;
            switch (currentIntensityTool)
            {
                case EQuantifyIntensityToolType.eLineProfile:
                    ROITypes = LineQuantificationROIs;
                    break;
                default:
                    ROITypes = AreaQuantificationROIs;
                    break;
            }
            return ROITypes;
        }

        /// <summary>
        /// Line profile data
        /// </summary>
        public QuantificationResultsCollection LineProfileResults
        {
            get { return m_LineProfile.ResultsCollection; }
        }

        /// <summary>
        /// Stack profile data
        /// </summary>
        public QuantificationResultsCollection StackProfileResults
        {
            // This collection is also used by the online stack profile and the 1D image tool, and
            // it feeds the stack profile calculation validator.
            get { return m_StackProfile.ResultsCollection; }
        }

        /// <summary>
        /// Current full frame histogram data
        /// </summary>
        public QuantifyCurrentFullFrameHistogram FullFrameHistogram
        {
            get { return m_FullFrameHistogram; }
        }

        /// <summary>
        /// Observer of stack profile results
        /// </summary>
        public SortedList StackProfileResultObservers
        {
            // Passes through the stack profile's observer list.
            get { return m_StackProfile.StackProfileCalculationObservers; }
        }

        /// <summary>
        /// Vectorfield data
        /// </summary>
        public QuantificationResults MotionVectorFieldResults
        {
            // Vector field, speed and direction results all come from the one motion vector field
            // tool.
            get { return m_MotionVectorField.VectorFieldResults; }
        }

        /// <summary>
        /// Speed data
        /// </summary>
        public QuantificationResults SpeedResults
        {
            get { return m_MotionVectorField.SpeedResults; }
        }

        /// <summary>
        /// Direction data
        /// </summary>
        public QuantificationResults DirectionResults
        {
            get { return m_MotionVectorField.DirectionResults; }
        }

        /// <summary>
        /// Tracking Results
        /// </summary>
        public QuantificationResults TrackingResults
        {
            get { return m_ObjectTracker.TrackingResults; }
        }
        /// <summary>
        /// Tracking Results Collection
        /// </summary>
        public QuantificationResultsCollection TrackingResultsCollection
        {
            get { return m_ObjectTracker.TrackingResultsCollection; }
        }


        /// <summary>
        /// histogram data
        /// </summary>
        public QuantificationResultsCollection HistogramResults
        {
            get { return m_Histogram.ResultsCollection; }
        }

        /// <summary>
        /// PSF data
        /// </summary>
        public QuantificationResultsCollection PSFResults
        {
            get { return m_PSF.ResultsCollection; }
        }
        
        /// <summary>
        /// Shading matrix ID
        /// </summary>
        public ITSubjectEntry<int> ShadingMatrixIDEntry
        {
            get { return m_ShadingMatrixIDEntry; }
        }

        /// <summary>
        /// Enabling teh current live source for live calcultion
        /// </summary>
        public bool LiveUpdateEnabled
        {
            // Only stores and reflects the flag.
            get { return m_bLiveUpdateEnabled; }
            set 
            {
                // The setter also writes the calculation enabled entry, which triggers the tool
                // state check. Enabling publishes the stored live count and runs a subject manager
                // update, while disabling leaves the counter entry as it is.
                m_bLiveUpdateEnabled = value;
                m_CalculationEnabledEntry.Value = m_bLiveUpdateEnabled;

                if (m_bLiveUpdateEnabled)
                {
                    m_ImageDataCangendEntry.Value = m_LiveUpdateCount;
                    SubjectManager.Update();
                }
            }
        }

        /// <summary>
        /// Colocalization
        /// </summary>
        public QuantificationResultsCollection ColocalizationResults
        {
            get { return m_Colocalization.ResultsCollection; }
        }

        /// <summary>
        /// The current help ID
        /// </summary>
        public ITSubjectEntry<string> HelpID
        {
            get { return m_HelpID; }
        }

        /// <summary>
        /// Quantification subject entries
        /// </summary>
        public SQuantifySubjectEntries QuantifyEntries
        {
            // Returns a copy of the struct, whose entry references are shared with this instance.
            get { return m_QuantifyEntries; }
        }

        /// <summary>
        /// Quantification calculator resource info
        /// </summary>
        public QuantifySourceData SourceData
        {
            get { return m_QuantifySourceData; }
        }

        /// <summary>
        /// Current tool name
        /// </summary>
        public string CurrentToolName
        {
            get 
            {
                // Intensity and motion return the name of the chosen sub-tool. None and
                // colocalization fall back to the quantification type's own name.
                EQuantification eQuantification = QuantifyEntries.QuantificationType.Value;
                
                switch (eQuantification)
                {
                    case EQuantification.eIntensity:
                        return GetIntensityToolName(QuantifyEntries.CurrentIntensityTool.Value);
                    case EQuantification.eMotion:
                        return GetMotionToolName(QuantifyEntries.CurrentMotionTool.Value);
                    default:
                        return GetQuantificationToolName(eQuantification);
                }
            }
        }

        /// <summary>
        /// Gets the quantification message notification service.
        /// </summary>
        public IMessageNotificator MessageNotificator
        {
            // The notificator given to Create. The same object is passed to the stack profile
            // tool.
            get { return _MessageNotificator; }
        }
    }
}
