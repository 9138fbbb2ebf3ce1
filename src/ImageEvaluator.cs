/*
 * Computes intensity statistics for one channel of an image: pixel count, sum, minimum, maximum,
 * mean and a histogram. Callers set InputImage, ChannelNumber and optionally PercentileTopCut,
 * then call GetStatistics. That method reads channel memory through raw pointers in one of two
 * ways. If the image or its parent carries a stack histogram attachment, the x dimension already
 * holds bin counts; otherwise every pixel of the x-y plane is read and counted. An optional top
 * cut then lowers the maximum, and the mean is mapped into the channel's physical range.
 */
#region Using Directives

using System;

using CommonDataStructures;
using CommonDataStructures.ROIs;
using CommonDataStructures.Attachments;

using LMSDataContainerWrapper;
using ImageProcessing;

using SoftwarePatterns;

#endregion

namespace Quantification
{
    public class ImageEvaluator
    {
        #region Members

        private IImage m_Image;

        /// <summary>
        /// Number of channel to evaluate
        /// </summary>
        private uint m_ChannelNumber;


        // percentage how much of the top data is cut from the stats
        private double m_percentileTopCut;


        #endregion // Members

        #region Init and Dispose

        public ImageEvaluator()
        {
        }

        #endregion // Init & Dispose

        #region Public Methods

        public IImage InputImage
        {
            get
            {
                return m_Image;
            }
            set
            {
                m_Image = value;
            }
        }

        /// <summary>
        /// Gets or sets the channel number.
        /// </summary>
        /// <value>The channel number.</value>
        public uint ChannelNumber
        {
            get
            {
                return m_ChannelNumber;
            }
            set
            {
                m_ChannelNumber = value;
            }
        }

        /// <summary>
        /// GetStatistics multiplies this by the pixel count, so 0.01 trims the top 1% of pixels.
        /// Zero or less disables the cut.
        /// </summary>
        public double PercentileTopCut
        {
            get
            {
                return m_percentileTopCut;
            }
            set
            {
                m_percentileTopCut = value;
            }
        }

        public ROIStatistics GetStatistics()
        {
            // -- start of calculation can take place here
            // -- image is reachable as 'm_Image' member
            // -- requested channel number is 'm_ChannelNumber'

            DMImageDescription imageDescription = m_Image.GetImageDescription();
            // The chosen channel description supplies the resolution, unit, value range and memory
            // offset used below.
            DMChannelDescription chanDescr = imageDescription.GetChannelDescription((int)m_ChannelNumber);

            DMDimensionDescription xDim = imageDescription.GetDimDescription(0);
            DMDimensionDescription yDim = imageDescription.GetDimDescription(1);

            // Element counts and byte strides of x and y; the strides let the loops step through
            // memory whatever the pixel packing.
            uint ySize = (uint)(yDim.NumberOfElements);
            uint yInc = (uint)(yDim.MemoryIncrement.BytesInc);

            uint xSize = (uint)(xDim.NumberOfElements);
            uint xInc = (uint)(xDim.MemoryIncrement.BytesInc);

            bool isHistogram = IsHistogramImage();

            // Access the memory
            MemoryAccess memoryAccess = m_Image.GetMemory(false);

            int iResolution = (int)chanDescr.Resolution;

            int iOriginalResolution = iResolution;

            // A plain image gets one bin per possible raw value, e.g. 256 for 8 bits or 4096 for
            // 12 bits.
            int histArrayLen = 1 << iResolution;

            // For a histogram image the bin count is the x size, and the resolution passed to
            // ROIStatistics is its rounded base-2 logarithm, e.g. 1024 bins give 10. iResolution
            // keeps the stored sample width used for reading.
            if (isHistogram)
            {
                histArrayLen = (int) xSize; // -- one element for each possible value

                // -- calculate new resolution/number of bits
                iOriginalResolution = (int)System.Math.Round(System.Math.Log(histArrayLen) / System.Math.Log(2.0));
            }

            ROIStatistics ret = new ROIStatistics(iOriginalResolution);
           
            ret.Unit = chanDescr.Unit;

            // take conversion into account for min/max
            double offset = chanDescr.Min;
            // Linear map from raw level to physical value: with Min 0, Max 100 and 256 levels, one
            // level is worth 100/255.
            double factor = (chanDescr.Max - chanDescr.Min) / (histArrayLen - 1);

            ret.PixelCount = 0;
            ret.PixelSum = 0;

            // DMLib: "In addition, always remember that the address returned by GetMemoryPtr is the address 
            // of the current frame. It normally has to be corrected by the MemoryOffset of 
            // appropriate dimensions."

            unsafe
            {
                byte* ptr = (byte*)memoryAccess.GetMemoryPtr();
                // Moves from the frame start to this channel's first value.
                ptr += chanDescr.MemoryOffset.BytesInc;

                UInt32 val;
                bool bFirstValue = true;

                // Each x position is a bin whose count is read at the channel's sample width. Min
                // and Max become the first and last bins with a nonzero count. The sum weights
                // each bin index by its count: counts 2, 0, 3 in bins 0..2 give sum 6, count 5,
                // Min 0, Max 2.
                if (isHistogram)
                {
                    byte* currentPtr = ptr;

                    for (int x = 0; x < xSize; x++)
                    {
                        switch (iResolution)
                        {
                            case 8:
                                {
                                    val = *currentPtr;
                                    break;
                                }
                            case 16:
                                {
                                    val = *(UInt16*)currentPtr;
                                    break;
                                }
                            case 32:
                                {
                                    val = *(UInt32*)currentPtr;
                                    break;
                                }
                            // Any sample width other than 8, 16 or 32 bits reads as zero after the
                            // assertion.
                            default:
                                {
                                    val = 0;
                                    LMSTrace.Assert(false, "Inavalid image format");
                                    break;
                                }
                        }

                        if (val > 0)
                        {
                            if (bFirstValue)
                            {
                                ret.Min = ret.Max = x;
                                bFirstValue = false;
                            }
                            else
                            {
                                ret.Max = x;
                            }
                        }

                        ret.PixelSum += val * x;
                        ret.PixelCount += val;

                        ret.Histogram[x] = val;

                        currentPtr += xInc;
                    }

                }
                else
                {
                    byte* base_ptr = ptr;
                    bool read8Bit = true;

                    // Raw pixels of up to 8 bits are read as bytes and up to 16 bits as 16-bit
                    // words; wider samples throw.
                    if (iResolution <= 8)
                    {
                        read8Bit = true;
                    }
                    else
                    {
                        if (iResolution <= 16)
                        {
                            read8Bit = false;
                        }
                        else
                        {
                            throw new Exception("ImageEvaluator: Image format not supported");
                        }
                    }

                    for (int y = 0; y < ySize; y++)
                    {
                        // Each row starts y row strides after the channel start, and pixels within
                        // a row follow at the x stride.
                        byte* ptrRow = base_ptr + y * yInc;

                        for (int x = 0; x < xSize; x++)
                        {
                            if (read8Bit)
                            {
                                val = *ptrRow;
                            }
                            else
                            {
                                val = *(UInt16*)ptrRow;
                            }


                            if (bFirstValue)
                            {
                                ret.Min = ret.Max = val;
                                bFirstValue = false;
                            }

                            ret.Min = System.Math.Min( ret.Min,val );
                            ret.Max = System.Math.Max( ret.Max,val );

                            ret.PixelSum += val;
                            ret.PixelCount++;

                            // The raw value is itself the bin index, so it must stay below 1 <<
                            // resolution.
                            ret.Histogram[val]++;

                            ptrRow += xInc;
                        }
                    }
                }
                // cut from the top
                if( m_percentileTopCut > 0.0 )
                {
                    // The number of pixels to drop is rounded to nearest: 1000 pixels with a cut
                    // of 0.01 give 10. Walking down from the top bin, counts are subtracted until
                    // nothing is left to drop, and that bin becomes Max. With bin 255 holding 4
                    // and bin 254 holding 8, Max ends at 254. If the target is never used up, Max
                    // stays unchanged.
                    int iTargetCutNumber = (int)( ret.PixelCount * m_percentileTopCut + 0.5 );

                    for( int i = (histArrayLen - 1 );i >= 0;--i )
                    {
                        iTargetCutNumber -= (int)ret.Histogram[i];
                        if( iTargetCutNumber <= 0 )
                        {
                            ret.Max = i;
                            break;
                        }
                    }
                }

                // Min and Max stay raw levels or bin indices; only the mean is turned into a
                // physical value through offset and factor. An empty region gives a mean of 0.
                if (ret.PixelCount == 0.0)
                {
                    ret.MeanValue = 0;
                }
                else
                {
                    ret.MeanValue = offset + factor * (ret.PixelSum / ret.PixelCount);
                }
            }

            // Clean Up
            memoryAccess.Dispose();
            return ret;
        }

        /// <summary>
        /// True when the image carries a stack histogram attachment, or, for a sub-image, when its
        /// parent does. Any other image type counts as plain.
        /// </summary>
        bool IsHistogramImage()
        {
            bool isHistogram = false;

            StackHistogramAttachment stackHistogramAttach = new StackHistogramAttachment();

            DMImage imageAttach = m_Image as DMImage;

            if (imageAttach == null)
            {
                if (m_Image is SubImage)
                {
                    imageAttach = (m_Image as SubImage).Parent;
                }
            }

            if (imageAttach != null)
            {
                if (imageAttach.GetAttachment(stackHistogramAttach))
                    isHistogram = true;
            }

            return isHistogram;
        }
        #endregion // Public Methods
    }
}
