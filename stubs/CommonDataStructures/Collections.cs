// Working replacement of the host's CommonDataStructures library (collections and LUTs): positions
// keyed by dimension, bit masks, cloneable lists, dictionary comparison, colour look-up tables and
// HSV colour conversion.
using System;
using System.Collections;
using System.Collections.Generic;
using LMSDataContainerWrapper;

namespace CommonDataStructures
{
    /// <summary>Position in an n-dimensional image: one value per dimension ID. Compared by value.</summary>
    public class DimensionVector<T> : ICloneable
    {
        /// <summary>
        /// Provides value-compared positions keyed by dimension, and bit masks that grow on Set and
        /// read a default value past their end. Also provides lists that clone their cloneable
        /// items, key-by-key dictionary comparison, and colour ramps from black expanded to
        /// 2^bitDepth entries by linear or nearest-colour interpolation. The HSV to RGB conversion
        /// works by hue sector. Masks built from a count read false past their end, whatever value
        /// filled them.
        /// </summary>
        private readonly Dictionary<EDimIdentifier, T> m_Values = new Dictionary<EDimIdentifier, T>();

        /// <summary>Value of the dimension (KeyNotFoundException if missing).</summary>
        public T Get(EDimIdentifier dim)
        {
            return m_Values[dim];
        }

        public void Set(EDimIdentifier dim, T value)
        {
            m_Values[dim] = value;
        }

        public bool Contains(EDimIdentifier dim)
        {
            return m_Values.ContainsKey(dim);
        }

        /// <summary>True if the vector has a value for every one of the dimensions.</summary>
        public bool Contains(IEnumerable<EDimIdentifier> dims)
        {
            foreach (EDimIdentifier dim in dims)
            {
                if (!m_Values.ContainsKey(dim))
                    return false;
            }
            return true;
        }

        public object Clone()
        {
            DimensionVector<T> copy = new DimensionVector<T>();
            foreach (KeyValuePair<EDimIdentifier, T> kv in m_Values)
                copy.m_Values.Add(kv.Key, kv.Value);
            return copy;
        }

        public override bool Equals(object obj)
        {
            DimensionVector<T> other = obj as DimensionVector<T>;
            if (other == null || other.m_Values.Count != m_Values.Count)
                return false;
            foreach (KeyValuePair<EDimIdentifier, T> kv in m_Values)
            {
                T value;
                if (!other.m_Values.TryGetValue(kv.Key, out value) || !EqualityComparer<T>.Default.Equals(value, kv.Value))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (KeyValuePair<EDimIdentifier, T> kv in m_Values)
                hash ^= kv.Key.GetHashCode() * 31 + EqualityComparer<T>.Default.GetHashCode(kv.Value);
            return hash;
        }

        public static bool operator ==(DimensionVector<T> a, DimensionVector<T> b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(DimensionVector<T> a, DimensionVector<T> b)
        {
            return !(a == b);
        }
    }

    /// <summary>Growable bit mask (bit i = channel i). Bits beyond Count read as the default value.</summary>
    public class LMSBitArray : ICloneable
    {
        private readonly List<bool> m_Bits;
        private readonly bool m_Default;

        /// <summary>Empty mask whose bits read as <paramref name="defaultValue"/>.</summary>
        public LMSBitArray(bool defaultValue)
        {
            m_Bits = new List<bool>();
            m_Default = defaultValue;
        }

        public LMSBitArray(int count)
            : this(count, false)
        {
        }

        public LMSBitArray(int count, bool value)
        {
            m_Bits = new List<bool>(count);
            for (int i = 0; i < count; i++)
                m_Bits.Add(value);
        }

        public int Count
        {
            get { return m_Bits.Count; }
        }

        public bool Get(int index)
        {
            return index >= 0 && index < m_Bits.Count ? m_Bits[index] : m_Default;
        }

        /// <summary>Sets a bit; the mask grows when needed.</summary>
        public void Set(int index, bool value)
        {
            while (m_Bits.Count <= index)
                m_Bits.Add(m_Default);
            m_Bits[index] = value;
        }

        public void SetAll(bool value)
        {
            for (int i = 0; i < m_Bits.Count; i++)
                m_Bits[i] = value;
        }

        public int GetNumberOfSetBits()
        {
            int n = 0;
            foreach (bool bit in m_Bits)
            {
                if (bit)
                    n++;
            }
            return n;
        }

        /// <summary>True if a bit is set in both masks.</summary>
        public bool AnyTrueOfAnd(LMSBitArray other)
        {
            int n = Math.Max(Count, other.Count);
            for (int i = 0; i < n; i++)
            {
                if (Get(i) && other.Get(i))
                    return true;
            }
            return false;
        }

        /// <summary>True if both masks have the same bits set.</summary>
        public bool SameBitsSet(LMSBitArray other)
        {
            int n = Math.Max(Count, other.Count);
            for (int i = 0; i < n; i++)
            {
                if (Get(i) != other.Get(i))
                    return false;
            }
            return true;
        }

        /// <summary>Moves every bit by <paramref name="count"/> positions (negative = towards bit 0);
        /// Count stays, vacated bits become false.</summary>
        public void Shift(int count)
        {
            bool[] old = m_Bits.ToArray();
            for (int i = 0; i < old.Length; i++)
            {
                int from = i - count;
                m_Bits[i] = from >= 0 && from < old.Length && old[from];
            }
        }

        public object Clone()
        {
            LMSBitArray copy = new LMSBitArray(m_Default);
            copy.m_Bits.AddRange(m_Bits);
            return copy;
        }

        public override bool Equals(object obj)
        {
            LMSBitArray other = obj as LMSBitArray;
            return other != null && other.Count == Count && SameBitsSet(other);
        }

        public override int GetHashCode()
        {
            return GetNumberOfSetBits();
        }
    }
}

namespace CommonDataStructures.ClonableGenericCollections
{
    /// <summary>List that clones itself (and its ICloneable elements).</summary>
    public class ClonableList<T> : List<T>, ICloneable
    {
        public ClonableList()
        {
        }

        public ClonableList(int capacity)
            : base(capacity)
        {
        }

        public ClonableList(IEnumerable<T> source)
            : base(source)
        {
        }

        public object Clone()
        {
            ClonableList<T> copy = new ClonableList<T>(Count);
            foreach (T item in this)
            {
                ICloneable cloneable = item as ICloneable;
                copy.Add(cloneable != null ? (T)cloneable.Clone() : item);
            }
            return copy;
        }
    }
}

namespace CommonDataStructures.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>Same keys with equal values (two nulls count as equal).</summary>
        public static bool HasSameContent(this IDictionary a, IDictionary b)
        {
            if (a == null || b == null)
                return a == b;
            if (a.Count != b.Count)
                return false;
            foreach (DictionaryEntry entry in a)
            {
                if (!b.Contains(entry.Key) || !Equals(entry.Value, b[entry.Key]))
                    return false;
            }
            return true;
        }
    }
}

namespace CommonDataStructures.LUTs
{
    public struct RGBColor
    {
        public RGBColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public byte R;
        public byte G;
        public byte B;
    }

    /// <summary>Colour look-up table given by evenly spaced control colours (first = raw 0).</summary>
    public class LUT
    {
        private readonly RGBColor[] m_ControlPoints;

        public LUT(RGBColor[] controlPoints)
        {
            m_ControlPoints = controlPoints;
        }

        /// <summary>The table expanded to 2^bitDepth colours (last = colour of the largest value);
        /// interpolate = linear between control colours, otherwise the nearest one.</summary>
        public RGBColor[] GetRGBArray(int bitDepth, bool interpolate)
        {
            int n = 1 << bitDepth;
            RGBColor[] result = new RGBColor[n];
            int last = m_ControlPoints.Length - 1;
            for (int i = 0; i < n; i++)
            {
                double pos = n == 1 ? 0 : (double)i * last / (n - 1);
                int k = Math.Min((int)pos, Math.Max(0, last - 1));
                double t = last == 0 ? 0 : pos - k;
                if (!interpolate)
                    t = Math.Round(t);
                RGBColor a = m_ControlPoints[k], b = m_ControlPoints[Math.Min(k + 1, last)];
                result[i] = new RGBColor((byte)Math.Round(a.R + t * (b.R - a.R)),
                                         (byte)Math.Round(a.G + t * (b.G - a.G)),
                                         (byte)Math.Round(a.B + t * (b.B - a.B)));
            }
            return result;
        }
    }

    /// <summary>The LUTs known by name (case-insensitive): black to Red, Green, Blue, Cyan, Magenta, Yellow, Gray.</summary>
    public class LUTRepository
    {
        private static readonly LUTRepository s_Instance = new LUTRepository();
        private readonly Dictionary<string, LUT> m_LUTs = new Dictionary<string, LUT>(StringComparer.OrdinalIgnoreCase);

        private LUTRepository()
        {
            AddRamp("Red", 255, 0, 0);
            AddRamp("Green", 0, 255, 0);
            AddRamp("Blue", 0, 0, 255);
            AddRamp("Cyan", 0, 255, 255);
            AddRamp("Magenta", 255, 0, 255);
            AddRamp("Yellow", 255, 255, 0);
            AddRamp("Gray", 255, 255, 255);
        }

        private void AddRamp(string name, byte r, byte g, byte b)
        {
            m_LUTs.Add(name, new LUT(new RGBColor[] { new RGBColor(0, 0, 0), new RGBColor(r, g, b) }));
        }

        public static LUTRepository Instance
        {
            get { return s_Instance; }
        }

        /// <summary>LUT of that name, or null.</summary>
        public LUT GetLUT(string name)
        {
            LUT lut;
            return name != null && m_LUTs.TryGetValue(name, out lut) ? lut : null;
        }
    }

    public static class ROIHSVColorCreator
    {
        /// <summary>
        /// HSV to RGB: hue in 0..hueMax (full circle), saturation and value in 0..saturationValueMax
        /// (clamped), result in 0..rgbMax.
        /// </summary>
        public static void Hsv2RgbConv(ref int r, ref int g, ref int b, int hue, int saturation, int value,
                                       int hueMax, int saturationValueMax, int rgbMax)
        {
            double h = ((hue % (hueMax + 1)) + (hueMax + 1)) % (hueMax + 1) * 6.0 / (hueMax + 1);
            double s = Math.Max(0, Math.Min(saturationValueMax, saturation)) / (double)saturationValueMax;
            double v = Math.Max(0, Math.Min(saturationValueMax, value)) / (double)saturationValueMax;
            int sector = (int)Math.Floor(h) % 6;
            double f = h - Math.Floor(h);
            double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            double[] rgb;
            switch (sector)
            {
                case 0: rgb = new double[] { v, t, p }; break;
                case 1: rgb = new double[] { q, v, p }; break;
                case 2: rgb = new double[] { p, v, t }; break;
                case 3: rgb = new double[] { p, q, v }; break;
                case 4: rgb = new double[] { t, p, v }; break;
                default: rgb = new double[] { v, p, q }; break;
            }
            r = (int)Math.Round(rgb[0] * rgbMax);
            g = (int)Math.Round(rgb[1] * rgbMax);
            b = (int)Math.Round(rgb[2] * rgbMax);
        }
    }
}
