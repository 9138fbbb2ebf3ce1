/*
 * Collects typed subject entries for viewer, acquisition and quantification state under the fixed
 * subject name QuantifySourceData, using both read-only and writable entry types. The constructor
 * passes that name to SubjectNode and then calls InitializeEntries. InitializeEntries creates
 * entries through the inherited m_Subject only for the multi-image fields. Every other entry field
 * keeps its null default within this class.
 */
using System;
using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using ImageProcessing;
using Microsoft.Win32;
using System.Windows.Forms;
using SISystemTranslation = CommonDataStructures.SISystem.LMSQuantityConfiguration;
using SoftwarePatterns;


namespace Quantification
{
    public class QuantifySourceData : SubjectNode
    {
        public QuantifySourceData( ) : base( "QuantifySourceData" )
        {
            InitializeEntries( );
        }

        #region Subject Entries 

        #region Viewer
        public ITSubjectEntryReadOnly<int> ViewerInputElementID;
        public ITSubjectEntryReadOnly<int> ViewerCurrentImage;
        public ITSubjectEntryReadOnly<DimensionVector<ulong>> ViewerDimPositions;
        public ITSubjectEntryReadOnly<byte[,]> ViewerScatterplotMatrix;
        public ITSubjectEntryReadOnly<EScatterplotLookupMode> ViewerScatterplotLookUpMode;
        public ITSubjectEntryReadOnly<LMSBitArray> ViewerActiveChannelMask;
        public ITSubjectEntryReadOnly<ClonableList<FilterPlugin>> ViewerFilterPlugins;
        public ITSubjectEntry<LMSBitArray> ViewerFocusedChannelMask;
        public ITSubjectEntry<ObjectChangeDescription> ROISetEntry;
        public ITSubjectEntry<ObjectChangeDescription> ROISetEntryScaling;
        public ITSubjectEntry<ObjectChangeDescription> ROISetEntryBackground;
        public ITSubjectEntry<bool> ROISetBackgroundEnabled;
        public ITSubjectEntry<ulong> CurrentROISetStatus;
        public ITSubjectEntry<bool> ROIScalingEnabled;
        public ITSubjectEntryReadOnly<int> ScanUpdateCurrentImageID;
        public ITSubjectEntry<uint> LiveAcquisitionChannelOffset;
        public ITSubjectEntryReadOnly<int> ViewerChannelCount;
        public ITSubjectEntryReadOnly<bool> ViewerSplitRGB;

        #endregion

        #region Acquisition
        public ITSubjectEntryReadOnly<uint> AcquisitionCurrentInFramePos;
        public ITSubjectEntryReadOnly<uint> AcquisitionCurrentLiveCycle;
        public ITSubjectEntryReadOnly<uint> AcquisitionCurrentFrameNr;
        public ITSubjectEntryReadOnly<uint> AcquisitionCurrentDCImageID;
        public ITSubjectEntryReadOnly<LMSBitArray> AcquisitionCurrentChannelMask;
        public ITSubjectEntryReadOnly<double> AcquisitionLiveClock;
        public ITSubjectEntryReadOnly<uint> AcquisitionCurrentDCParentID;

        #endregion

        #region quantification
        public ITSubjectEntry<string> HelpID;
        public ITSubjectEntry<double> Progress;
        public ITSubjectEntryReadOnly<int> ImagePlaneRealWorldRectChanged;
        public ITSubjectEntryReadOnly<int> ScanState;
        /// <summary>
        /// The SISystemTranslation alias is declared in the using directives and stands for
        /// CommonDataStructures.SISystem.LMSQuantityConfiguration.
        /// </summary>
        public ITSubjectEntryReadOnly<SISystemTranslation> SystemOfUnits;
        public ITSubjectEntry<bool> MultiImageModeActive;
        public ITSubjectEntry<ClonableList<int>> ViewerAllInputElementIDs;
        public ITSubjectEntry<ClonableList<int>> ViewerAllCurrentImages;
        public ITSubjectEntry<ClonableList<DimensionVector<ulong>>> ViewerAllDimPositions;
                
        #endregion

        

        #endregion

        #region private methods
        /// <summary>
        /// Creates just four entries: MultiImageModeActive, which starts false, and the three
        /// ViewerAll lists. The three lists each start empty and each get their own new
        /// ClonableList instance.
        /// </summary>
        private void InitializeEntries( )
        {
            MultiImageModeActive = m_Subject.CreateEntry( "MultiImageModeActive",false );
            ViewerAllInputElementIDs = m_Subject.CreateEntry( "ViewerAllInputElementIDs", new ClonableList<int>( ) );
            ViewerAllCurrentImages = m_Subject.CreateEntry( "ViewerAllCurrentImages", new ClonableList<int>( ) );
            ViewerAllDimPositions = m_Subject.CreateEntry( "ViewerAllDimPositions", new ClonableList<DimensionVector<ulong>>( ) );
        }

        
        #endregion
    }
}
