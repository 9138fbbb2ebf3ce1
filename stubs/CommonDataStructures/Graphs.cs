// Working replacement of the host's CommonDataStructures library (graphs and axes): curves of
// (AxisIndex, Value) samples on shared axes, graphs backed by 1-D images and data fits, graph
// look-ups, chart scaling values and the world-to-pixel ScaleTransform.
using System;
using System.Collections.Generic;
using System.Drawing;
using CommonDataStructures.Attachments;
using LMSDataContainerWrapper;

namespace CommonDataStructures
{
    /// <summary>One raw sample: index into the graph's axis and the y value.</summary>
    public struct GraphValue
    {
        public uint AxisIndex;
        public double Value;
    }

    /// <summary>Sample in physical units; PauseAfter = do not connect it with the next one.</summary>
    public struct PhysicalGraphValue
    {
        public double AxisValue;
        public double Value;
        public bool PauseAfter;
    }

    public interface IAxis
    {
        double Min { get; }
        double Max { get; }
        string Unit { get; }
        uint Count { get; }
        double this[uint index] { get; }
        void AddAttachment(string name, object attachment);
        object GetAttachment(string name);
    }

    public interface IGraph
    {
        IAxis Axis { get; }
        uint Count { get; }
        GraphValue this[uint index] { get; }
        string Unit { get; set; }
        string Label { get; set; }
        PhysicalGraphValue GetPhysValAt(uint index);
        PointF GetPhysPointFValAt(uint index);
    }

    /// <summary>Growable axis: Add appends an x value and returns its index.</summary>
    public class Axis : IAxis
    {
        private readonly List<double> m_Values = new List<double>();
        private readonly Dictionary<string, object> m_Attachments = new Dictionary<string, object>();

        public Axis()
        {
            Unit = "";
        }

        public string Unit { get; set; }

        public uint Count
        {
            get { return (uint)m_Values.Count; }
        }

        public double this[uint index]
        {
            get { return m_Values[(int)index]; }
        }

        public double Min
        {
            get { return m_Values.Count == 0 ? 0.0 : MinMax(true); }
        }

        public double Max
        {
            get { return m_Values.Count == 0 ? 0.0 : MinMax(false); }
        }

        private double MinMax(bool min)
        {
            double result = m_Values[0];
            foreach (double v in m_Values)
                result = min ? Math.Min(result, v) : Math.Max(result, v);
            return result;
        }

        public uint Add(double value)
        {
            m_Values.Add(value);
            return (uint)(m_Values.Count - 1);
        }

        public void ReserveSpace(uint count)
        {
            if (m_Values.Capacity < count)
                m_Values.Capacity = (int)count;
        }

        public void AddAttachment(string name, object attachment)
        {
            m_Attachments[name] = attachment;
        }

        public object GetAttachment(string name)
        {
            object attachment;
            return m_Attachments.TryGetValue(name, out attachment) ? attachment : null;
        }
    }

    /// <summary>Growable curve on an axis.</summary>
    public class Graph : IGraph
    {
        private readonly List<GraphValue> m_Values = new List<GraphValue>();

        public Graph(IAxis axis)
        {
            Axis = axis;
            Unit = "";
            Label = "";
        }

        public IAxis Axis { get; private set; }
        public string Unit { get; set; }
        public string Label { get; set; }

        public uint Count
        {
            get { return (uint)m_Values.Count; }
        }

        public GraphValue this[uint index]
        {
            get { return m_Values[(int)index]; }
        }

        public void Add(GraphValue value)
        {
            m_Values.Add(value);
        }

        public void ReserveSpace(uint count)
        {
            if (m_Values.Capacity < count)
                m_Values.Capacity = (int)count;
        }

        public PhysicalGraphValue GetPhysValAt(uint index)
        {
            GraphValue v = m_Values[(int)index];
            PhysicalGraphValue p = new PhysicalGraphValue();
            p.AxisValue = Axis[v.AxisIndex];
            p.Value = v.Value;
            return p;
        }

        public PointF GetPhysPointFValAt(uint index)
        {
            PhysicalGraphValue p = GetPhysValAt(index);
            return new PointF((float)p.AxisValue, (float)p.Value);
        }
    }

    /// <summary>Look-ups between physical x values and graph samples.</summary>
    public static class GraphConvert
    {
        /// <summary>Index of the sample whose x is nearest to axisValue (0 for an empty graph).</summary>
        public static uint FindNearestIndex(double axisValue, IGraph graph)
        {
            uint best = 0;
            double bestDistance = double.MaxValue;
            for (uint i = 0; i < graph.Count; i++)
            {
                double distance = Math.Abs(graph.GetPhysValAt(i).AxisValue - axisValue);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>y of the graph at x = axisValue, linearly interpolated between the two
        /// neighbouring samples (the end value outside the range; 0 for an empty graph).</summary>
        public static double GetIntensityByAxisIndex(double axisValue, IGraph graph)
        {
            if (graph.Count == 0)
                return 0.0;
            PhysicalGraphValue below = new PhysicalGraphValue();
            PhysicalGraphValue above = new PhysicalGraphValue();
            bool hasBelow = false, hasAbove = false;
            for (uint i = 0; i < graph.Count; i++)
            {
                PhysicalGraphValue p = graph.GetPhysValAt(i);
                if (p.AxisValue <= axisValue && (!hasBelow || p.AxisValue > below.AxisValue))
                {
                    below = p;
                    hasBelow = true;
                }
                if (p.AxisValue >= axisValue && (!hasAbove || p.AxisValue < above.AxisValue))
                {
                    above = p;
                    hasAbove = true;
                }
            }
            if (!hasBelow)
                return above.Value;
            if (!hasAbove || above.AxisValue == below.AxisValue)
                return below.Value;
            double t = (axisValue - below.AxisValue) / (above.AxisValue - below.AxisValue);
            return below.Value + t * (above.Value - below.Value);
        }
    }

    /// <summary>
    /// Graph kept by the data container: a copy of another graph (memorised curve) or channel 0
    /// of a 1-D image (x = physical positions of dimension 0, y = physical channel values).
    /// </summary>
    public class DataContainerGraph : IGraph, IDisposable
    {
        private Graph m_Graph;

        public DataContainerGraph(IGraph graph)
        {
            Axis axis = new Axis();
            axis.Unit = graph.Axis.Unit;
            for (uint i = 0; i < graph.Axis.Count; i++)
                axis.Add(graph.Axis[i]);
            m_Graph = new Graph(axis);
            m_Graph.Unit = graph.Unit;
            m_Graph.Label = graph.Label;
            for (uint i = 0; i < graph.Count; i++)
                m_Graph.Add(graph[i]);
        }

        public DataContainerGraph(IImage oneDimensionalImage)
        {
            DMImageDescription desc = oneDimensionalImage.GetImageDescription();
            DMDimensionDescription dim = desc.GetDimDescription(0);
            DMChannelDescription channel = desc.GetChannelDescription(0);
            Axis axis = CreateAxis(dim);
            m_Graph = new Graph(axis);
            m_Graph.Unit = channel.Unit;
            uint bytes = channel.Resolution / 8 + (channel.Resolution % 8 > 0 ? 1u : 0u);
            double factor = (channel.Max - channel.Min) / (Math.Pow(2.0, channel.Resolution) - 1.0);
            MemoryAccess memory = oneDimensionalImage.GetMemory(false);
            try
            {
                unsafe
                {
                    byte* ptr = (byte*)memory.GetMemoryPtr() + channel.MemoryOffset.BytesInc;
                    for (uint i = 0; i < dim.NumberOfElements; i++)
                    {
                        byte* p = ptr + (ulong)i * dim.MemoryIncrement.BytesInc;
                        GraphValue v = new GraphValue();
                        v.AxisIndex = i;
                        if (bytes == 4)
                            v.Value = *(float*)p;
                        else
                            v.Value = channel.Min + factor * (bytes == 1 ? *p : *(ushort*)p);
                        m_Graph.Add(v);
                    }
                }
            }
            finally
            {
                memory.Dispose();
            }
        }

        /// <summary>Used by DataContainerFitGraph.</summary>
        protected DataContainerGraph(Graph graph)
        {
            m_Graph = graph;
        }

        internal static Axis CreateAxis(DMDimensionDescription dim)
        {
            Axis axis = new Axis();
            axis.Unit = dim.Unit;
            axis.ReserveSpace(dim.NumberOfElements);
            for (uint i = 0; i < dim.NumberOfElements; i++)
                axis.Add(dim.GetPhysicalValueOfElement(i));
            return axis;
        }

        public IAxis Axis { get { return m_Graph.Axis; } }
        public uint Count { get { return m_Graph.Count; } }
        public GraphValue this[uint index] { get { return m_Graph[index]; } }
        public string Unit { get { return m_Graph.Unit; } set { m_Graph.Unit = value; } }
        public string Label { get { return m_Graph.Label; } set { m_Graph.Label = value; } }
        public PhysicalGraphValue GetPhysValAt(uint index) { return m_Graph.GetPhysValAt(index); }
        public PointF GetPhysPointFValAt(uint index) { return m_Graph.GetPhysPointFValAt(index); }

        /// <summary>Releases the samples; the graph is empty afterwards.</summary>
        public void Dispose()
        {
            m_Graph = new Graph(new Axis());
        }
    }

    /// <summary>Curve of a stored data fit on the x positions (dimension 0) of its 1-D image.</summary>
    public class DataContainerFitGraph : DataContainerGraph
    {
        public DataContainerFitGraph(DMImage image, DataFitDescription fit)
            : base(CreateFitGraph(image, fit))
        {
        }

        private static Graph CreateFitGraph(DMImage image, DataFitDescription fit)
        {
            DMImageDescription desc = image.GetImageDescription();
            Graph graph = new Graph(CreateAxis(desc.GetDimDescription(0)));
            graph.Label = fit.Name;
            graph.Unit = desc.NumberOfChannels > 0 ? desc.GetChannelDescription(0).Unit : "";
            for (uint i = 0; i < graph.Axis.Count && i < fit.Values.Length; i++)
            {
                GraphValue v = new GraphValue();
                v.AxisIndex = i;
                v.Value = fit.Values[i];
                graph.Add(v);
            }
            return graph;
        }
    }

    /// <summary>Chart range marker (left/right x).</summary>
    public class TwoValues
    {
        public double val1;
        public double val2;
    }

    public enum EScalingType
    {
        eDefault
    }

    public enum EAutoScalingType
    {
        eDefault,
        eAutoOff,
        eScaling,
        eYBoth
    }

    /// <summary>Initial value of the chart scaling entries; holds nothing the module reads.</summary>
    public class ChartScalingParams
    {
    }

    /// <summary>Where the pixel y origin of a ScaleTransform lies.</summary>
    public enum EnumYOrigin
    {
        /// <summary>Screen y grows downwards: world y (growing upwards) is flipped.</summary>
        ydo_Top,
        /// <summary>Screen y grows upwards like world y: no flip (pixel row = world y order).</summary>
        BotLeft
    }

    /// <summary>Linear mapping from a world rectangle to a drawing (pixel) rectangle.</summary>
    public class ScaleTransform
    {
        public RectangleF DrawingArea { get; set; }
        public RectangleF WorldCoordinates { get; set; }
        public EnumYOrigin YStart { get; set; }

        public PointF TransWorldToScreen(PointF p)
        {
            RectangleF w = WorldCoordinates, d = DrawingArea;
            double x = d.X + ((double)p.X - w.X) * d.Width / w.Width;
            double yRel = ((double)p.Y - w.Y) * d.Height / w.Height;
            double y = YStart == EnumYOrigin.ydo_Top ? d.Y + d.Height - yRel : d.Y + yRel;
            return new PointF((float)x, (float)y);
        }

        public RectangleF TransWorldToScreen(RectangleF r)
        {
            PointF a = TransWorldToScreen(new PointF(r.Left, r.Top));
            PointF b = TransWorldToScreen(new PointF(r.Right, r.Bottom));
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        /// <summary>World length along x in pixels.</summary>
        public double TransWorldToScreenLenght_DX(double worldLength)
        {
            return worldLength * DrawingArea.Width / WorldCoordinates.Width;
        }
    }

    /// <summary>Axis index after which an extra line break is drawn, and for which channels.</summary>
    public class ExtraPauseInfo
    {
        public ExtraPauseInfo(int index, LMSBitArray channelMask)
        {
            Index = index;
            ChannelMask = channelMask;
        }

        /// <summary>-1 = no pause.</summary>
        public int Index { get; private set; }
        public LMSBitArray ChannelMask { get; private set; }
    }
}
