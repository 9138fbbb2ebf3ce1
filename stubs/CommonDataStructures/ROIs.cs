// Working replacement of the host's CommonDataStructures library (ROIs): regions of interest
// (line, polyline, rectangle, ellipse, polygon, spline) with observable change entries, ROI sets,
// the ROI repository, and geometric ROI measurement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using LMSDataContainerWrapper;
using SoftwarePatterns;

namespace CommonDataStructures.ROIs
{
    /// <summary>
    /// Mapping between pixel coordinates (x = column, y = row; (0,0) = corner of the first pixel)
    /// and world coordinates of an image. The world rectangle is the one the module uses:
    /// (-X.Origin - X.Length/2, Y.Origin - Y.Length/2, X.Length, Y.Length); world y grows with the row.
    /// </summary>
    internal struct ImageGeometry
    {
        public double X0, Y0, PixelWidth, PixelHeight;
        public int Width, Height;

        public ImageGeometry(DMImageDescription desc)
        {
            DMDimensionDescription x = desc.GetDimDescription(0);
            DMDimensionDescription y = desc.NumberOfDimensions > 1 ? desc.GetDimDescription(1) : null;
            Width = (int)x.NumberOfElements;
            Height = y == null ? 1 : (int)y.NumberOfElements;
            X0 = -x.Origin - x.Length / 2;
            Y0 = y == null ? 0.0 : y.Origin - y.Length / 2;
            PixelWidth = x.Length / Math.Max(1, Width);
            PixelHeight = y == null ? PixelWidth : y.Length / Math.Max(1, Height);
        }

        public PointD ToWorld(PointF pixel)
        {
            return new PointD(X0 + pixel.X * PixelWidth, Y0 + pixel.Y * PixelHeight);
        }

        public PointD ToPixel(PointD world)
        {
            return new PointD((world.X - X0) / PixelWidth, (world.Y - Y0) / PixelHeight);
        }
    }

    internal struct PointD
    {
        public double X, Y;
        public PointD(double x, double y) { X = x; Y = y; }
    }

    /// <summary>Region of interest. Identity = SubjectEntry.ID, version = SubjectEntry.Status.</summary>
    public abstract class ROI
    {
        private readonly ISubject m_Subject;
        internal ROISet m_Set;

        protected ROI(string name, EROIType roiType)
        {
            Name = name;
            ROIType = roiType;
            ROIColor = Color.Yellow;
            Tag = "";
            m_Subject = SubjectManager.CreateSubject("ROI " + name);
            SubjectEntry = m_Subject.CreateEntry("ROI", new ObjectChangeDescription(this));
        }

        public string Name { get; private set; }
        /// <summary>Shape flag.</summary>
        public EROIType ROIType { get; private set; }
        /// <summary>Viewer channel the ROI belongs to.</summary>
        public int Channel { get; set; }
        public Color ROIColor { get; set; }
        public string Tag { get; set; }
        /// <summary>Width of line ROIs in world units.</summary>
        public double LineWidth { get; set; }
        /// <summary>True once the ROI was removed from its set.</summary>
        public bool Disposed { get; private set; }
        /// <summary>Changes (Status) whenever the ROI is edited.</summary>
        public ITSubjectEntry<ObjectChangeDescription> SubjectEntry { get; private set; }

        /// <summary>"ID\Name": unique selector value of the ROI.</summary>
        public string UniqueIDName
        {
            get { return SubjectEntry.ID + "\\" + Name; }
        }

        /// <summary>Strips the "ID\" prefix of a UniqueIDName.</summary>
        public static string RemoveID(string name)
        {
            if (name == null)
                return null;
            int index = name.IndexOf('\\');
            return index < 0 ? name : name.Substring(index + 1);
        }

        /// <summary>Marks the ROI as edited: its entry and the entry of its set change.</summary>
        protected void Changed()
        {
            SubjectEntry.Value = new ObjectChangeDescription(this);
            if (m_Set != null)
                m_Set.Changed();
        }

        internal void Dispose()
        {
            Disposed = true;
            m_Subject.Dispose();
        }

        /// <summary>Vertices in pixel coordinates of an image with the given geometry.</summary>
        internal abstract PointD[] GetPixelVertices(ImageGeometry geometry);
    }

    /// <summary>Bounds of a transformed ROI.</summary>
    public class ROIBounds
    {
        internal ROIBounds(RectangleF boundingRect)
        {
            BoundingRect = boundingRect;
        }

        /// <summary>World bounding rectangle.</summary>
        public RectangleF BoundingRect { get; private set; }
    }

    /// <summary>
    /// ROI made of one list of points, kept in world coordinates. Points by shape:
    /// eLine 2 end points; ePolyline the open vertex list; eRectangle and eEllipse 2 opposite
    /// corners (of the bounding box); ePolygon the closed vertex list; eSpline the control points
    /// of a closed smooth curve through them.
    /// </summary>
    public class SingleROI : ROI
    {
        private PointD[] m_Points;

        /// <param name="name">Display name.</param>
        /// <param name="roiType">Shape flag.</param>
        /// <param name="pixelPoints">Points in pixel coordinates of <paramref name="image"/> (see the class comment).</param>
        /// <param name="image">Description of the image the ROI is drawn on (gives the world coordinates).</param>
        public SingleROI(string name, EROIType roiType, PointF[] pixelPoints, DMImageDescription image)
            : base(name, roiType)
        {
            ImageGeometry geometry = new ImageGeometry(image);
            LineWidth = Math.Abs(geometry.PixelWidth);
            Store(pixelPoints, geometry);
        }

        /// <summary>Moves / reshapes the ROI (points as in the constructor); SubjectEntry changes.</summary>
        public void SetPixelPoints(PointF[] pixelPoints, DMImageDescription image)
        {
            Store(pixelPoints, new ImageGeometry(image));
            Changed();
        }

        private void Store(PointF[] pixelPoints, ImageGeometry geometry)
        {
            m_Points = new PointD[pixelPoints.Length];
            for (int i = 0; i < pixelPoints.Length; i++)
                m_Points[i] = geometry.ToWorld(pixelPoints[i]);
        }

        /// <summary>The outline closes back to the first vertex.</summary>
        public bool IsClosed
        {
            get { return (ROIType & (EROIType.eLine | EROIType.ePolyline | EROIType.eRange)) == 0; }
        }

        /// <summary>Vertices in world coordinates (rectangle: 4 corners; ellipse: the 2 given corners).</summary>
        public PointF[] TransformedVertices
        {
            get
            {
                PointD[] world = WorldVertices();
                PointF[] result = new PointF[world.Length];
                for (int i = 0; i < world.Length; i++)
                    result[i] = new PointF((float)world[i].X, (float)world[i].Y);
                return result;
            }
        }

        public ROIBounds TransformedBounds
        {
            get
            {
                PointD[] world = WorldVertices();
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (PointD p in world)
                {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
                return new ROIBounds(RectangleF.FromLTRB((float)minX, (float)minY, (float)maxX, (float)maxY));
            }
        }

        private PointD[] WorldVertices()
        {
            if (ROIType == EROIType.eRectangle && m_Points.Length == 2)
            {
                PointD a = m_Points[0], b = m_Points[1];
                return new PointD[] { a, new PointD(b.X, a.Y), b, new PointD(a.X, b.Y) };
            }
            return (PointD[])m_Points.Clone();
        }

        internal override PointD[] GetPixelVertices(ImageGeometry geometry)
        {
            PointD[] world = WorldVertices();
            PointD[] pixel = new PointD[world.Length];
            for (int i = 0; i < world.Length; i++)
                pixel[i] = geometry.ToPixel(world[i]);
            if (ROIType == EROIType.eSpline)
                pixel = SampleClosedSpline(pixel);
            return pixel;
        }

        /// <summary>Closed Catmull-Rom curve through the control points, 16 samples per segment.</summary>
        private static PointD[] SampleClosedSpline(PointD[] p)
        {
            int n = p.Length;
            if (n < 3)
                return p;
            const int steps = 16;
            PointD[] result = new PointD[n * steps];
            for (int i = 0; i < n; i++)
            {
                PointD p0 = p[(i + n - 1) % n], p1 = p[i], p2 = p[(i + 1) % n], p3 = p[(i + 2) % n];
                for (int s = 0; s < steps; s++)
                {
                    double t = (double)s / steps, t2 = t * t, t3 = t2 * t;
                    result[i * steps + s] = new PointD(
                        0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3),
                        0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3));
                }
            }
            return result;
        }

        /// <summary>
        /// True if the pixel-coordinate point lies inside the shape (area shapes) or within half the
        /// line width, at least half a pixel, of the outline (line shapes).
        /// </summary>
        internal bool Contains(PointD[] v, double x, double y, double halfLineWidthPixel)
        {
            switch (ROIType)
            {
                case EROIType.eEllipse:
                    {
                        double cx = (v[0].X + v[1].X) / 2, cy = (v[0].Y + v[1].Y) / 2;
                        double rx = Math.Abs(v[1].X - v[0].X) / 2, ry = Math.Abs(v[1].Y - v[0].Y) / 2;
                        if (rx == 0 || ry == 0)
                            return false;
                        double dx = (x - cx) / rx, dy = (y - cy) / ry;
                        return dx * dx + dy * dy <= 1.0;
                    }
                case EROIType.eRectangle:
                case EROIType.ePolygon:
                case EROIType.eSpline:
                    {
                        // Crossing number test.
                        bool inside = false;
                        for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
                        {
                            if ((v[i].Y > y) != (v[j].Y > y) &&
                                x < (v[j].X - v[i].X) * (y - v[i].Y) / (v[j].Y - v[i].Y) + v[i].X)
                                inside = !inside;
                        }
                        return inside;
                    }
                default:
                    {
                        double limit = Math.Max(0.5, halfLineWidthPixel);
                        for (int i = 1; i < v.Length; i++)
                        {
                            if (DistanceToSegment(x, y, v[i - 1], v[i]) <= limit)
                                return true;
                        }
                        return v.Length == 1 && DistanceToSegment(x, y, v[0], v[0]) <= limit;
                    }
            }
        }

        private static double DistanceToSegment(double x, double y, PointD a, PointD b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / lengthSquared));
            double ex = a.X + t * dx - x, ey = a.Y + t * dy - y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>Geometric area in squared pixels (0 for line shapes).</summary>
        internal double PixelArea(PointD[] v)
        {
            switch (ROIType)
            {
                case EROIType.eEllipse:
                    return Math.PI * Math.Abs(v[1].X - v[0].X) / 2 * Math.Abs(v[1].Y - v[0].Y) / 2;
                case EROIType.eRectangle:
                case EROIType.ePolygon:
                case EROIType.eSpline:
                    {
                        double sum = 0;
                        for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
                            sum += v[j].X * v[i].Y - v[i].X * v[j].Y;
                        return Math.Abs(sum) / 2;
                    }
                default:
                    return 0.0;
            }
        }

        /// <summary>Outline length in pixels (closed shapes include the closing edge).</summary>
        internal double PixelLength(PointD[] v)
        {
            if (ROIType == EROIType.eEllipse)
            {
                // Ramanujan's approximation of the circumference.
                double a = Math.Abs(v[1].X - v[0].X) / 2, b = Math.Abs(v[1].Y - v[0].Y) / 2;
                return Math.PI * (3 * (a + b) - Math.Sqrt((3 * a + b) * (a + 3 * b)));
            }
            double length = 0;
            for (int i = 1; i < v.Length; i++)
                length += Math.Sqrt(Math.Pow(v[i].X - v[i - 1].X, 2) + Math.Pow(v[i].Y - v[i - 1].Y, 2));
            if (IsClosed && v.Length > 2)
                length += Math.Sqrt(Math.Pow(v[0].X - v[v.Length - 1].X, 2) + Math.Pow(v[0].Y - v[v.Length - 1].Y, 2));
            return length;
        }
    }

    /// <summary>
    /// Set of ROIs. SubjectEntry (value: ObjectChangeDescription whose Object is this set) changes
    /// when ROIs are added, removed or edited; a host can hand it to the module as ROISetEntry.
    /// </summary>
    public class ROISet : IEnumerable
    {
        private readonly ArrayList m_ROIs = new ArrayList();
        private readonly ISubject m_Subject;

        public ROISet()
        {
            m_Subject = SubjectManager.CreateSubject("ROISet");
            SubjectEntry = m_Subject.CreateEntry("ROISet", new ObjectChangeDescription(this));
        }

        public ITSubjectEntry<ObjectChangeDescription> SubjectEntry { get; private set; }

        /// <summary>ROI shapes that may be drawn into this set.</summary>
        public EROIType ROIType { get; set; }

        public int Count
        {
            get { return m_ROIs.Count; }
        }

        public object this[int index]
        {
            get { return m_ROIs[index]; }
        }

        public void Add(ROI roi)
        {
            m_ROIs.Add(roi);
            roi.m_Set = this;
            Changed();
        }

        /// <summary>Removes (deletes) the ROI: its Disposed becomes true.</summary>
        public void Remove(ROI roi)
        {
            m_ROIs.Remove(roi);
            roi.m_Set = null;
            roi.Dispose();
            Changed();
        }

        public IEnumerator GetEnumerator()
        {
            return m_ROIs.GetEnumerator();
        }

        internal void Changed()
        {
            SubjectEntry.Value = new ObjectChangeDescription(this);
        }
    }

    /// <summary>Global registry of the ROI sets of the tools.</summary>
    public class ROIRepository
    {
        private static readonly ROIRepository s_Instance = new ROIRepository();
        private readonly Dictionary<string, ROISet> m_Sets = new Dictionary<string, ROISet>();

        public const string ROISetID_Quantification = "Quantification";
        public const string ROISetID_Colocalization = "Colocalization";

        private ROIRepository()
        {
            // Quantification: every shape until a tool narrows it; colocalization: area shapes.
            EROIType areas = EROIType.eRectangle | EROIType.eEllipse | EROIType.ePolygon | EROIType.eSpline;
            GetROISet(ROISetID_Quantification).ROIType = areas | EROIType.eLine | EROIType.ePolyline;
            GetROISet(ROISetID_Colocalization).ROIType = areas;
        }

        public static ROIRepository Instance
        {
            get { return s_Instance; }
        }

        /// <summary>The set with this ID (other IDs: created empty, ROIType 0, on first use).</summary>
        public ROISet GetROISet(string setID)
        {
            lock (m_Sets)
            {
                ROISet set;
                if (!m_Sets.TryGetValue(setID, out set))
                {
                    set = new ROISet();
                    m_Sets.Add(setID, set);
                }
                return set;
            }
        }
    }

    public class ROIMeasurementResults
    {
        /// <summary>Outline length in world units.</summary>
        public double? LengthWorld { get; internal set; }
        public double LengthPixel { get; internal set; }
        /// <summary>Enclosed area in pixels (0 for line shapes).</summary>
        public double AreaSizePixel { get; internal set; }
    }

    /// <summary>Geometric measurement of a ROI on an image.</summary>
    public class ROIMeasurement
    {
        private readonly SingleROI m_ROI;
        private readonly DMImageDescription m_Image;
        private readonly double m_Factor;

        /// <param name="factor">Scale applied to the pixel coordinates (1.0 = image pixels).</param>
        public ROIMeasurement(SingleROI roi, DMImageDescription imageDescription, double factor)
        {
            m_ROI = roi;
            m_Image = imageDescription;
            m_Factor = factor;
        }

        public ROIMeasurementResults Calculate()
        {
            ImageGeometry geometry = new ImageGeometry(m_Image);
            PointD[] v = m_ROI.GetPixelVertices(geometry);
            PointD[] world = new PointD[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                world[i] = new PointD(v[i].X * Math.Abs(geometry.PixelWidth), v[i].Y * Math.Abs(geometry.PixelHeight));
                v[i] = new PointD(v[i].X * m_Factor, v[i].Y * m_Factor);
            }
            ROIMeasurementResults results = new ROIMeasurementResults();
            results.LengthWorld = m_ROI.PixelLength(world);
            results.LengthPixel = m_ROI.PixelLength(v);
            results.AreaSizePixel = m_ROI.PixelArea(v);
            return results;
        }
    }
}
