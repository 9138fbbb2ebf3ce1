// Working replacement of the host's ImageProcessing library (frame filter): cuts the 2-D frame at given
// dimension positions out of an image, as a sub-image on the image's memory.
using System;
using CommonDataStructures;
using LMSDataContainerWrapper;

namespace ImageProcessing
{
    public class FrameFilter
    {
        public IImage InputImage { get; set; }

        /// <summary>
        /// The frame of InputImage at <paramref name="positions"/>: dimensions 0 and 1 whole, every other
        /// dimension at its position (clamped to its last element), all channels with their offsets.
        /// </summary>
        public IImage GetFrame(DimensionVector<ulong> positions)
        {
            DMImageDescription desc = InputImage.GetImageDescription();
            DMImageDescription frameDesc = (DMImageDescription)desc.Clone();
            frameDesc.RemoveAllDimDescriptions();
            ulong offset = 0;
            for (int i = 0; i < desc.NumberOfDimensions; i++)
            {
                DMDimensionDescription dim = desc.GetDimDescription(i);
                if (i < 2)
                {
                    frameDesc.AddDimDescription(dim, true);
                    continue;
                }
                ulong pos = Math.Min(positions.Get(dim.DimID), Math.Max(1u, dim.NumberOfElements) - 1u);
                offset += pos * dim.MemoryIncrement.BytesInc;
            }
            return InputImage.GetSubImage(offset, frameDesc);
        }
    }
}
