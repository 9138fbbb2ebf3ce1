// Working replacement of the host's data container wrapper (LMSDataContainerWrapper): the enumerations
// of dimension identifiers, ROI types and channel tags.
using System;

namespace LMSDataContainerWrapper
{
    /// <summary>
    /// Dimension identifiers. The values 0..11 match Quantification.EStackProfileDimIdentifier
    /// (the module casts between both enums).
    /// </summary>
    public enum EDimIdentifier
    {
        EDimNone = 0,
        EDimX = 1,
        EDimY = 2,
        EDimZ = 3,
        EDimT = 4,
        /// <summary>Emission wavelength.</summary>
        EDimL = 5,
        /// <summary>Frames of x-t line scans (each element is a frame of T lines).</summary>
        EDimNA = 7,
        /// <summary>Third dimension of Z/T/M online stacks.</summary>
        EDimM = 8,
        /// <summary>Excitation wavelength.</summary>
        EDimH = 9,
        /// <summary>Channel loop.</summary>
        EDimNormalizedChannel = 11
    }

    /// <summary>
    /// ROI kinds, one bit each.
    /// </summary>
    [Flags]
    public enum EROIType
    {
        eLine = 0x1,
        ePolyline = 0x2,
        eRectangle = 0x4,
        eEllipse = 0x8,
        ePolygon = 0x10,
        eSpline = 0x20,
        /// <summary>x range spanning the full image height.</summary>
        eRange = 0x40
    }

    /// <summary>
    /// Colour role of a channel of RGB data; 0 = untagged.
    /// </summary>
    public enum EChannelTag
    {
        ECT_RED = 1,
        ECT_GREEN = 2,
        ECT_BLUE = 3
    }
}
