// Working replacement of the host's ImageProcessing library (motion filter): block matching between the
// two time points of its input; the output is a vector-field image in the data container.
using System;
using LMSDataContainerWrapper;

namespace ImageProcessing
{
    /// <summary>
    /// Computes the displacement field between the two frames (T = 0 and 1, channel 0) of InputImage.
    /// The frames are binned by BinningX x BinningY; for every binned pixel a 5 x 5 block is matched within
    /// +-4 binned pixels (least mean absolute difference, the smaller shift wins ties). OutputImage
    /// has the binned X/Y grid, the input's T dimension and two signed 8-bit channels: x and y
    /// displacement in grid pixels (channel 1 is one byte after channel 0).
    /// </summary>
    public class MotionFilter : IDisposable
    {
        private const int BlockRadius = 2;
        private const int SearchRadius = 4;

        public class ParameterSet
        {
            public byte BinningX { get; set; } = 1;
            public byte BinningY { get; set; } = 1;
        }

        public IImage InputImage { get; set; }
        public ParameterSet Parameters { get; set; } = new ParameterSet();
        public DMImage OutputImage { get; private set; }

        public unsafe void GenerateOutputData()
        {
            DMImageDescription inDesc = InputImage.GetImageDescription();
            DMDimensionDescription dimX = inDesc.GetDimDescription(0);
            DMDimensionDescription dimY = inDesc.GetDimDescription(1);
            DMDimensionDescription dimT = inDesc.GetDimDescription(2);
            int binX = Math.Max(1, (int)Parameters.BinningX);
            int binY = Math.Max(1, (int)Parameters.BinningY);
            int w = Math.Max(1, (int)dimX.NumberOfElements / binX);
            int h = Math.Max(1, (int)dimY.NumberOfElements / binY);

            float[,] frame0 = ReadBinned(inDesc, 0, binX, binY, w, h);
            float[,] frame1 = ReadBinned(inDesc, dimT.MemoryIncrement.BytesInc, binX, binY, w, h);

            sbyte[] field = new sbyte[w * h * 2];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int bestDx = 0, bestDy = 0;
                    float best = BlockDifference(frame0, frame1, x, y, 0, 0, w, h);
                    for (int dy = -SearchRadius; dy <= SearchRadius; dy++)
                    {
                        for (int dx = -SearchRadius; dx <= SearchRadius; dx++)
                        {
                            float diff = BlockDifference(frame0, frame1, x, y, dx, dy, w, h);
                            if (diff < best || (diff == best && dx * dx + dy * dy < bestDx * bestDx + bestDy * bestDy))
                            {
                                best = diff;
                                bestDx = dx;
                                bestDy = dy;
                            }
                        }
                    }
                    field[(y * w + x) * 2] = (sbyte)bestDx;
                    field[(y * w + x) * 2 + 1] = (sbyte)bestDy;
                }
            }

            DMImageDescription outDesc = new DMImageDescription();
            DMDimensionDescription outX = (DMDimensionDescription)dimX.Clone();
            outX.NumberOfElements = (uint)w;
            outX.Length = dimX.Length * w * binX / dimX.NumberOfElements;
            outX.MemoryIncrement.BytesInc = 2;
            DMDimensionDescription outY = (DMDimensionDescription)dimY.Clone();
            outY.NumberOfElements = (uint)h;
            outY.Length = dimY.Length * h * binY / dimY.NumberOfElements;
            outY.MemoryIncrement.BytesInc = (uint)(2 * w);
            DMDimensionDescription outT = (DMDimensionDescription)dimT.Clone();
            outT.MemoryIncrement.BytesInc = 0;   // one field for the pair of time points
            outDesc.AddDimDescription(outX, true);
            outDesc.AddDimDescription(outY, true);
            outDesc.AddDimDescription(outT, true);
            for (int c = 0; c < 2; c++)
            {
                DMChannelDescription ch = new DMChannelDescription { Resolution = 8, Min = -128, Max = 127, Unit = "px" };
                ch.MemoryOffset.BytesInc = (ulong)c;
                outDesc.AddChannelDescription(ch, true);
            }

            byte[] bytes = new byte[field.Length];
            Buffer.BlockCopy(field, 0, bytes, 0, field.Length);
            if (OutputImage != null && SameGeometry(OutputImage.GetImageDescription(), outDesc))
            {
                // Same grid: the field is rewritten in place (the element is reused).
                MemoryAccess memory = OutputImage.GetMemory(true);
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, (IntPtr)memory.GetMemoryPtr(), bytes.Length);
                memory.Dispose();
                return;
            }
            Dispose();
            int id = DataContainerClient.Instance().GetFactory().CreateImage(outDesc, bytes, "Motion vector field", 0);
            OutputImage = (DMImage)DataContainerClient.Instance().GetFactory().GetElement(id);
        }

        private static bool SameGeometry(DMImageDescription a, DMImageDescription b)
        {
            for (int i = 0; i < 3; i++)
            {
                DMDimensionDescription da = a.GetDimDescription(i), db = b.GetDimDescription(i);
                if (da.DimID != db.DimID || da.NumberOfElements != db.NumberOfElements || da.Length != db.Length
                    || da.Origin != db.Origin || da.Unit != db.Unit)
                    return false;
            }
            return true;
        }

        /// <summary>Channel 0 of the frame at <paramref name="frameOffset"/>, summed over bins.</summary>
        private unsafe float[,] ReadBinned(DMImageDescription desc, ulong frameOffset, int binX, int binY, int w, int h)
        {
            DMChannelDescription ch = desc.GetChannelDescription(0);
            uint incX = desc.GetDimDescription(0).MemoryIncrement.BytesInc;
            uint incY = desc.GetDimDescription(1).MemoryIncrement.BytesInc;
            bool wide = ch.Resolution > 8;
            float[,] result = new float[w, h];
            MemoryAccess memory = InputImage.GetMemory(false);
            byte* start = (byte*)memory.GetMemoryPtr() + frameOffset + ch.MemoryOffset.BytesInc;
            for (int y = 0; y < h * binY; y++)
            {
                for (int x = 0; x < w * binX; x++)
                {
                    byte* p = start + (ulong)x * incX + (ulong)y * incY;
                    result[x / binX, y / binY] += wide ? *(ushort*)p : *p;
                }
            }
            memory.Dispose();
            return result;
        }

        /// <summary>Mean absolute difference of the block around (x, y) in frame 0 and the block shifted by (dx, dy) in frame 1.</summary>
        private static float BlockDifference(float[,] f0, float[,] f1, int x, int y, int dx, int dy, int w, int h)
        {
            float sum = 0;
            int n = 0;
            for (int j = -BlockRadius; j <= BlockRadius; j++)
            {
                for (int i = -BlockRadius; i <= BlockRadius; i++)
                {
                    int x0 = x + i, y0 = y + j, x1 = x0 + dx, y1 = y0 + dy;
                    if (x0 < 0 || y0 < 0 || x0 >= w || y0 >= h || x1 < 0 || y1 < 0 || x1 >= w || y1 >= h)
                        continue;
                    sum += Math.Abs(f0[x0, y0] - f1[x1, y1]);
                    n++;
                }
            }
            return n == 0 ? float.MaxValue : sum / n;
        }

        public void Dispose()
        {
            if (OutputImage != null)
                OutputImage.Dispose();
            OutputImage = null;
        }
    }
}
