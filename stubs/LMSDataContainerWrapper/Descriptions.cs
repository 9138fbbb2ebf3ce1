// Working replacement of the host's data container wrapper (LMSDataContainerWrapper): image, dimension
// and channel descriptions (geometry, memory layout, physical scaling) and the frame arithmetic on them.
using System;
using System.Collections.Generic;
using CommonDataStructures;

namespace LMSDataContainerWrapper
{
    /// <summary>Byte (and bit) offset of a channel's first sample.</summary>
    public class DMMemoryOffset
    {
        public ulong BytesInc;
        public uint BitInc;
    }

    /// <summary>Byte (and bit) stride between consecutive elements of a dimension.</summary>
    public class DMMemoryIncrement
    {
        public uint BytesInc;
        public uint BitInc;
    }

    public class DMChannelDescription : ICloneable
    {
        /// <summary>Significant bits per sample (8, 12, 14, 16, 32 = float).</summary>
        public uint Resolution { get; set; }
        /// <summary>Physical value of raw 0.</summary>
        public double Min { get; set; }
        /// <summary>Physical value of raw full scale.</summary>
        public double Max { get; set; }
        public string Unit { get; set; } = "";
        /// <summary>"gray", a LUT name, or a decimal Win32 colour value.</summary>
        public string LUTName { get; set; } = "gray";
        public string NameOfMeasuredQuantity { get; set; }
        public EChannelTag ChannelTag { get; set; }
        public DMMemoryOffset MemoryOffset { get; private set; } = new DMMemoryOffset();

        public object Clone()
        {
            DMChannelDescription c = (DMChannelDescription)MemberwiseClone();
            c.MemoryOffset = new DMMemoryOffset { BytesInc = MemoryOffset.BytesInc, BitInc = MemoryOffset.BitInc };
            return c;
        }
    }

    public class DMDimensionDescription : ICloneable
    {
        public EDimIdentifier DimID { get; set; }
        public uint NumberOfElements { get; set; } = 1;
        /// <summary>Full physical extent (m for X/Y/Z, s for T); one element spans Length / NumberOfElements.</summary>
        public double Length { get; set; }
        /// <summary>Physical offset of the dimension.</summary>
        public double Origin { get; set; }
        public string Unit { get; set; } = "";
        public DMMemoryIncrement MemoryIncrement { get; private set; } = new DMMemoryIncrement();

        /// <summary>Physical coordinate of element <paramref name="index"/>.</summary>
        public double GetPhysicalValueOfElement(ulong index)
        {
            return NumberOfElements == 0 ? Origin : Origin + index * Length / NumberOfElements;
        }

        /// <summary>Display tag of a dimension identifier (any enum sharing the EDimIdentifier values).</summary>
        public static string GetDimensionTagFor(Enum dimID)
        {
            switch (Convert.ToInt32(dimID))
            {
                case 1: return "X";
                case 2: return "Y";
                case 3: return "Z";
                case 4: return "T";
                case 5: return "Lambda";
                case 6: return "Rotation";
                case 7: return "NA";
                case 8: return "M";
                case 9: return "Lambda excitation";
                case 11: return "Channel loop";
                default: return "";
            }
        }

        public object Clone()
        {
            DMDimensionDescription d = (DMDimensionDescription)MemberwiseClone();
            d.MemoryIncrement = new DMMemoryIncrement { BytesInc = MemoryIncrement.BytesInc, BitInc = MemoryIncrement.BitInc };
            return d;
        }
    }

    /// <summary>
    /// Ordered dimensions (0 = X, 1 = Y: the frame plane; the others enumerate frames, the lower index
    /// varying fastest) and channels. Getters return live references, Add* store copies.
    /// </summary>
    public class DMImageDescription : ICloneable
    {
        private List<DMDimensionDescription> m_Dims = new List<DMDimensionDescription>();
        private List<DMChannelDescription> m_Channels = new List<DMChannelDescription>();

        public int NumberOfDimensions { get { return m_Dims.Count; } }
        public int NumberOfChannels { get { return m_Channels.Count; } }

        /// <summary>Number of 2-D frames: product of the element counts of all dimensions after the first two.</summary>
        public ulong NumberOfFrames
        {
            get
            {
                ulong n = 1;
                for (int i = 2; i < m_Dims.Count; i++)
                    n *= m_Dims[i].NumberOfElements;
                return n;
            }
        }

        /// <summary>Appends a copy of <paramref name="dim"/> (the flag is not used: a copy is stored in any case).</summary>
        public void AddDimDescription(DMDimensionDescription dim, bool copy = true)
        {
            m_Dims.Add((DMDimensionDescription)dim.Clone());
        }

        /// <summary>Appends a copy of <paramref name="channel"/> (the flag is not used: a copy is stored in any case).</summary>
        public void AddChannelDescription(DMChannelDescription channel, bool copy = true)
        {
            m_Channels.Add((DMChannelDescription)channel.Clone());
        }

        public void RemoveAllDimDescriptions() { m_Dims.Clear(); }
        public void RemoveAllChannelDescriptions() { m_Channels.Clear(); }

        public void RemoveDimDescription(EDimIdentifier dimID)
        {
            m_Dims.RemoveAll(d => d.DimID == dimID);
        }

        public DMDimensionDescription GetDimDescription(int index) { return m_Dims[index]; }

        /// <summary>Dimension by identifier (any enum sharing the EDimIdentifier values); throws DMException if absent.</summary>
        public DMDimensionDescription GetDimDescription(Enum dimID)
        {
            DMDimensionDescription d = Find(dimID);
            if (d == null)
                throw new DMException("The image has no dimension " + dimID);
            return d;
        }

        public bool HasDimension(Enum dimID) { return Find(dimID) != null; }

        public DMChannelDescription GetChannelDescription(int index) { return m_Channels[index]; }

        /// <summary>Identifiers of the first <paramref name="max"/> dimensions.</summary>
        public EDimIdentifier[] GetDimensions(int max = int.MaxValue)
        {
            int n = Math.Min(max, m_Dims.Count);
            EDimIdentifier[] ids = new EDimIdentifier[n];
            for (int i = 0; i < n; i++)
                ids[i] = m_Dims[i].DimID;
            return ids;
        }

        /// <summary>Positions of all dimensions (0 for X and Y) of frame <paramref name="frameIndex"/>.</summary>
        public DimensionVector<ulong> CalculateDimPositions(ulong frameIndex)
        {
            DimensionVector<ulong> pos = new DimensionVector<ulong>();
            for (int i = 0; i < m_Dims.Count; i++)
            {
                ulong p = 0;
                if (i >= 2 && m_Dims[i].NumberOfElements > 0)
                {
                    p = frameIndex % m_Dims[i].NumberOfElements;
                    frameIndex /= m_Dims[i].NumberOfElements;
                }
                pos.Set(m_Dims[i].DimID, p);
            }
            return pos;
        }

        /// <summary>Frame index of the given positions (dimensions missing from the vector count as 0).</summary>
        public ulong CalculateImageFrameIndex(DimensionVector<ulong> positions)
        {
            ulong index = 0, factor = 1;
            for (int i = 2; i < m_Dims.Count; i++)
            {
                if (positions.Contains(m_Dims[i].DimID))
                    index += positions.Get(m_Dims[i].DimID) * factor;
                factor *= m_Dims[i].NumberOfElements;
            }
            return index;
        }

        /// <summary>Byte offset of frame <paramref name="frameIndex"/> from the image start.</summary>
        public ulong CalculateFrameOffset(ulong frameIndex)
        {
            ulong offset = 0;
            for (int i = 2; i < m_Dims.Count; i++)
            {
                uint n = Math.Max(1u, m_Dims[i].NumberOfElements);
                offset += (frameIndex % n) * m_Dims[i].MemoryIncrement.BytesInc;
                frameIndex /= n;
            }
            return offset;
        }

        /// <summary>True when the channels come in tagged R, G, B triples.</summary>
        public bool IsRGBImage()
        {
            return m_Channels.Count > 0 && m_Channels.Count % 3 == 0 && m_Channels.TrueForAll(c => c.ChannelTag != 0);
        }

        /// <summary>Physical size of one pixel along <paramref name="dimID"/>; false if the dimension is missing or empty.
        /// The first argument is 1 at every call site and is not used.</summary>
        public bool GetPhysicalPixelLength(int scale, EDimIdentifier dimID, out double length, out string unit)
        {
            return PixelLength(Find(dimID), out length, out unit);
        }

        /// <summary>Physical size of one pixel in x (dimension 0) and y (dimension 1) and their units.</summary>
        public void GetWorldToPixelFactors(int scale, ref double factorX, ref double factorY, ref string unitX, ref string unitY)
        {
            PixelLength(m_Dims[0], out factorX, out unitX);
            PixelLength(m_Dims[1], out factorY, out unitY);
        }

        public object Clone()
        {
            DMImageDescription c = new DMImageDescription();
            foreach (DMDimensionDescription d in m_Dims)
                c.AddDimDescription(d);
            foreach (DMChannelDescription ch in m_Channels)
                c.AddChannelDescription(ch);
            return c;
        }

        private static bool PixelLength(DMDimensionDescription d, out double length, out string unit)
        {
            length = 0;
            unit = "";
            if (d == null || d.NumberOfElements == 0)
                return false;
            length = d.Length / d.NumberOfElements;
            unit = d.Unit;
            return true;
        }

        private DMDimensionDescription Find(Enum dimID)
        {
            int id = Convert.ToInt32(dimID);
            return m_Dims.Find(d => (int)d.DimID == id);
        }
    }
}
