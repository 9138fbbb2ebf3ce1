// Working replacement of the host's CommonDataStructures library (ROI evaluation): statistics of
// one image channel inside a ROI or over the whole frame, and the scanline runs of the pixels a ROI
// covers.
using System;
using System.Collections.Generic;
using LMSDataContainerWrapper;

namespace CommonDataStructures.ROIs
{
    /// <summary>One horizontal span of covered pixels.</summary>
    public struct PixelRun
    {
        /// <summary>Byte offset of the first pixel from the image base (channel offset not included).</summary>
        public ulong MemOffset;
        /// <summary>Number of pixels, stepped by the x increment.</summary>
        public uint RunLength;
    }

    /// <summary>Covered pixels of a ROI on an image, row by row.</summary>
    internal static class RunBuilder
    {
        /// <summary>Runs as (row, first column, length); null ROI = the whole frame. A pixel is
        /// covered when its centre lies inside the shape.</summary>
        public static List<int[]> Build(ROI roi, DMImageDescription desc)
        {
            ImageGeometry geometry = new ImageGeometry(desc);
            List<int[]> runs = new List<int[]>();
            if (roi == null)
            {
                for (int y = 0; y < geometry.Height; y++)
                    runs.Add(new int[] { y, 0, geometry.Width });
                return runs;
            }
            SingleROI single = (SingleROI)roi;
            PointD[] v = single.GetPixelVertices(geometry);
            if (v.Length == 0)
                return runs;
            double halfWidth = single.LineWidth / Math.Abs(geometry.PixelWidth) / 2;
            double margin = Math.Max(0.5, halfWidth) + 1;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (PointD p in v)
            {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            int x0 = Math.Max(0, (int)Math.Floor(minX - margin)), x1 = Math.Min(geometry.Width - 1, (int)Math.Ceiling(maxX + margin));
            int y0 = Math.Max(0, (int)Math.Floor(minY - margin)), y1 = Math.Min(geometry.Height - 1, (int)Math.Ceiling(maxY + margin));
            for (int y = y0; y <= y1; y++)
            {
                int start = -1;
                for (int x = x0; x <= x1 + 1; x++)
                {
                    bool inside = x <= x1 && single.Contains(v, x + 0.5, y + 0.5, halfWidth);
                    if (inside && start < 0)
                        start = x;
                    else if (!inside && start >= 0)
                    {
                        runs.Add(new int[] { y, start, x - start });
                        start = -1;
                    }
                }
            }
            return runs;
        }
    }

    /// <summary>Rasterises a ROI on an image into horizontal pixel runs.</summary>
    public class ROIPixelizer
    {
        public IImage InputImage { get; set; }
        /// <summary>null = the whole frame.</summary>
        public ROI ROI { get; set; }

        public PixelRun[] RunTable
        {
            get
            {
                DMImageDescription desc = InputImage.GetImageDescription();
                uint incX = desc.GetDimDescription(0).MemoryIncrement.BytesInc;
                uint incY = desc.NumberOfDimensions > 1 ? desc.GetDimDescription(1).MemoryIncrement.BytesInc : 0;
                List<int[]> runs = RunBuilder.Build(ROI, desc);
                PixelRun[] table = new PixelRun[runs.Count];
                for (int i = 0; i < runs.Count; i++)
                {
                    table[i].MemOffset = (ulong)runs[i][1] * incX + (ulong)runs[i][0] * incY;
                    table[i].RunLength = (uint)runs[i][2];
                }
                return table;
            }
        }
    }

    /// <summary>Histogram of raw values plus summary statistics.</summary>
    public class ROIStatistics
    {
        /// <summary>Allocates a histogram with 2^resolutionBits bins.</summary>
        public ROIStatistics(int resolutionBits)
        {
            Histogram = new uint[1 << resolutionBits];
            Unit = "";
        }

        /// <summary>Count per raw value.</summary>
        public uint[] Histogram { get; private set; }
        /// <summary>Smallest raw value.</summary>
        public double Min { get; set; }
        /// <summary>Largest raw value.</summary>
        public double Max { get; set; }
        /// <summary>Mean in physical units (channel Min + raw mean * (Max - Min) / (2^bits - 1)).</summary>
        public double MeanValue { get; set; }
        public double PixelCount { get; set; }
        /// <summary>Sum of the raw values.</summary>
        public double PixelSum { get; set; }
        public string Unit { get; set; }
        /// <summary>Area of the ROI shape in squared world units (0 without ROI or for lines).</summary>
        public double RoiArea { get; internal set; }
        /// <summary>Number of image pixels the ROI covers (the whole frame without ROI).</summary>
        public double RoiPixelCount { get; internal set; }
        /// <summary>Surface area of the height map (channel values) over the covered pixels.</summary>
        public double TopoSurfaceArea { get; internal set; }
    }

    /// <summary>Statistics of one channel of InputImage inside ROI (null = whole frame).</summary>
    public class ROIEvaluator
    {
        public ROI ROI { get; set; }
        public IImage InputImage { get; set; }
        public uint ChannelNumber { get; set; }
        /// <summary>Also compute ROIStatistics.TopoSurfaceArea.</summary>
        public bool CalcSurfaceArea { get; set; }
        /// <summary>Flat-field image; kept but not applied (the module never provides one).</summary>
        public DMImage ShadingMatrix { get; set; }

        /// <summary>Evaluates the 1 or 2 byte samples (up to 16 bits) of the channel.</summary>
        public unsafe ROIStatistics GetStatistics()
        {
            DMImageDescription desc = InputImage.GetImageDescription();
            DMChannelDescription channel = desc.GetChannelDescription((int)ChannelNumber);
            int bits = (int)channel.Resolution;
            if (bits < 1 || bits > 16)
                throw new NotSupportedException("ROIEvaluator: only samples of up to 16 bits are supported");
            bool twoBytes = bits > 8;
            uint mask = (1u << bits) - 1;
            ImageGeometry geometry = new ImageGeometry(desc);
            uint incX = desc.GetDimDescription(0).MemoryIncrement.BytesInc;
            uint incY = desc.NumberOfDimensions > 1 ? desc.GetDimDescription(1).MemoryIncrement.BytesInc : 0;
            double factor = (channel.Max - channel.Min) / mask;

            ROIStatistics stats = new ROIStatistics(bits);
            stats.Unit = channel.Unit;
            List<int[]> runs = RunBuilder.Build(ROI, desc);
            MemoryAccess memory = InputImage.GetMemory(false);
            try
            {
                byte* basePtr = (byte*)memory.GetMemoryPtr() + channel.MemoryOffset.BytesInc;
                Func<int, int, uint> read = (x, y) =>
                {
                    byte* p = basePtr + (ulong)x * incX + (ulong)y * incY;
                    return (twoBytes ? *(ushort*)p : *p) & mask;
                };
                bool first = true;
                double surface = 0;
                double pixelArea = Math.Abs(geometry.PixelWidth * geometry.PixelHeight);
                foreach (int[] run in runs)
                {
                    int y = run[0];
                    for (int x = run[1]; x < run[1] + run[2]; x++)
                    {
                        uint raw = read(x, y);
                        if (first)
                        {
                            stats.Min = stats.Max = raw;
                            first = false;
                        }
                        stats.Min = Math.Min(stats.Min, raw);
                        stats.Max = Math.Max(stats.Max, raw);
                        stats.PixelSum += raw;
                        stats.PixelCount++;
                        stats.Histogram[raw]++;
                        if (CalcSurfaceArea)
                        {
                            // Forward differences (backward at the last column/row) of the height.
                            int nx = x + 1 < geometry.Width ? x + 1 : x - 1;
                            int ny = y + 1 < geometry.Height ? y + 1 : y - 1;
                            double dzdx = nx < 0 ? 0 : ((double)read(nx, y) - raw) * factor / (geometry.PixelWidth * (nx - x));
                            double dzdy = ny < 0 ? 0 : ((double)read(x, ny) - raw) * factor / (geometry.PixelHeight * (ny - y));
                            surface += pixelArea * Math.Sqrt(1 + dzdx * dzdx + dzdy * dzdy);
                        }
                    }
                }
                stats.TopoSurfaceArea = surface;
            }
            finally
            {
                memory.Dispose();
            }
            stats.MeanValue = stats.PixelCount == 0 ? 0.0 : channel.Min + factor * (stats.PixelSum / stats.PixelCount);
            stats.RoiPixelCount = stats.PixelCount;
            SingleROI single = ROI as SingleROI;
            if (single != null)
                stats.RoiArea = single.PixelArea(single.GetPixelVertices(geometry)) * Math.Abs(geometry.PixelWidth * geometry.PixelHeight);
            return stats;
        }
    }
}
