using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using CommonDataStructures.SISystem;
using SoftwarePatterns;

namespace Quantification
{
	/// <summary>
	/// This struct contains all data that is needed by the calculator (read only)
	/// and is taken from the application and needs to be subscribable.
	/// Subscribable by set.
	/// </summary>
	public struct CalculatorSourceData
	{
		/// <summary>
		/// Viewer entries are read only: the calculator observes them but cannot set them.
		/// </summary>
		public ITSubjectEntryReadOnly<int> ViewerInputElementID;
		public ITSubjectEntryReadOnly<int> ViewerCurrentImage;
		public ITSubjectEntryReadOnly<DimensionVector<ulong>> ViewerDimPositions;
		/// <summary>
		/// The ROI entries, background switch, shading matrix and live image entries are writable,
		/// so subscribers may also set them.
		/// </summary>
		public ITSubjectEntry<ObjectChangeDescription> ROISetEntry;
		public ITSubjectEntry<ObjectChangeDescription> ROISetEntryBackground; 
		public ITSubjectEntry<bool> ROISetBackgroundEnabled;
		public ITSubjectEntry<int> ShadingMatrixID;
		public ITSubjectEntry<int> LiveImageDataCangendEntry;
		/// <summary>
		/// Read only; calculators can observe whether calculation is enabled but cannot change it.
		/// </summary>
		public ITSubjectEntryReadOnly<bool> CalculationEnabledEntry;
		/// <summary>
		/// Entry with position of current line within frame when acquiring data
		/// </summary>
		public ITSubjectEntryReadOnly<uint> AcquisitionCurrentInFramePos;
		/// <summary>
		/// Entry with number of current frame when acquiring data
		/// </summary>
		public ITSubjectEntryReadOnly<uint> AcquisitionCurrentFrameNr;
		/// <summary>
		/// Entry with actual DCImage ID
		/// </summary>
		public ITSubjectEntryReadOnly<uint> AcquisitionCurrentDCImageID;
		/// <summary>
		/// Entry with actual channel mask
		/// </summary>
		public ITSubjectEntryReadOnly<LMSBitArray> AcquisitionCurrentChannelMask;
		/// <summary>
		/// Entry with system of units
		/// </summary>
		public ITSubjectEntryReadOnly<LMSQuantityConfiguration> SystemOfUnits;
		/// <summary>
		/// Entry containing ID of all valid image elements excluding line arrays
		/// </summary>
		public ITSubjectEntryReadOnly<ClonableList<int>> ViewerAllInputElementIDs;
		/// <summary>
		/// Entry containing all CurrentImage values that exist for different InputElements
		/// </summary>
		public ITSubjectEntryReadOnly<ClonableList<int>> ViewerAllCurrentImages;
		/// <summary>
		/// Entry containing all DimPos values that exist for different InputElement and CurrentImages
		/// </summary>
		public ITSubjectEntryReadOnly<ClonableList<DimensionVector<ulong>>> ViewerAllDimPositions; 
	}
}
