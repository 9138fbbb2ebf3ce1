/*
 * Holds the bounding-box bookkeeping for labelled objects and the colocalization result tables.
 * BinaryObject grows a box from a start pixel and can merge with another box. The two table
 * classes each create their named result entries once, choosing ROI or image wording from the
 * constructor flag.
 */
using LMSDataContainerWrapper;
using CommonDataStructures;
using System.Windows;
using CommonDataStructures.ROIs;

namespace Quantification
{
    class BinaryObject
    {
        public ushort startX;
        public ushort startY;
        public ushort finalX;
        public ushort finalY;
        public ushort label;
        /// <summary>
        /// parent starts equal to label, and no method here changes either one.
        /// </summary>
        public ushort parent;

        /// <summary>
        /// The box starts as the single point (sX, sY).
        /// </summary>
        public BinaryObject(ushort l, ushort sX, ushort sY)
        {
            this.startX = sX;
            this.startY = sY;
            this.finalX = sX;
            this.finalY = sY;
            this.label = l;
            this.parent = l;
        }

        /// <summary>
        /// Extends the box to include (x, y). The else-if is enough because startX never exceeds
        /// finalX, so a point cannot lie beyond both sides.
        /// </summary>
        public void Update(ushort x, ushort y)
        {
            if (x > this.finalX)
                this.finalX = x;
            else if (x < this.startX)
                this.startX = x;

            if (y > this.finalY)
                this.finalY = y;
            else if (y < this.startY)
                this.startY = y;
        }

        /// <summary>
        /// Makes this box the union of both boxes; label and parent are kept.
        /// </summary>
        public void Combine(BinaryObject bin)
        {
            if (this.startX > bin.startX)
            {
                this.startX = bin.startX;
            }

            if (this.startY > bin.startY)
            {
                this.startY = bin.startY;
            }

            if (this.finalX < bin.finalX)
            {
                this.finalX = bin.finalX;
            }

            if (this.finalY < bin.finalY)
            {
                this.finalY = bin.finalY;
            }
        }

        /// <summary>
        /// Midpoint of the box: startX 2 and finalX 7 give 4.5.
        /// </summary>
        public float[] Center()
        {
            float[] center = { this.startX + (this.finalX - this.startX) / 2.0f, this.startY + (this.finalY - this.startY) / 2.0f };
            return center;
        }

        /// <summary>
        /// Uses coordinate differences, so a single-pixel object has area 0 and a box from (2,1) to
        /// (7,3) gives 10.
        /// </summary>
        public float Area()
        {
            return (float)(this.finalX - this.startX) * (this.finalY - this.startY);
        }
    }


    class Table_ColocalizationOverall : Table
    {
        public TableEntry_Common PearsonsCorrelation;
        public TableEntry_Common OverlapCoefficient;
        public TableEntry_Common ColocRate;
        public TableEntry_Common AreaColoc;
        public TableEntry_Common AreaOverall;
        public TableEntry_Common AreaForeground;
        public TableEntry_Common AreaBackground;



        /// <summary>
        /// bInROI picks "Area ROI" instead of "Area Image" for AreaOverall.
        /// </summary>
        public Table_ColocalizationOverall(bool bInROI)
            : base(1)
        {
            PearsonsCorrelation = CreateCommonEntry("Pearson's Correlation", false);
            OverlapCoefficient = CreateCommonEntry("Overlap Coefficient", false);
            ColocRate = CreateCommonEntry("Colocalization Rate", false);
            AreaColoc = CreateCommonEntry("Colocalization Area", false);
            if (bInROI)
                AreaOverall = CreateCommonEntry("Area ROI", false);
            else
                AreaOverall = CreateCommonEntry("Area Image", false);
            AreaForeground = CreateCommonEntry("Area Foreground", false);
            AreaBackground = CreateCommonEntry("Area Background", false);
        }

    }

    class Table_ColocalizationChannel : Table
    {
        public TableEntry_Common MeanIntensityOverall;
        public TableEntry_Common MeanIntensityColoc;
        public TableEntry_Common IntensitySumOverall;
        public TableEntry_Common IntensitySumColoc;

        /// <summary>
        /// bInROI picks ROI instead of Image wording for the two overall entries.
        /// </summary>
        public Table_ColocalizationChannel(bool bInROI)
            : base(1)
        {
            if (bInROI)
                MeanIntensityOverall = CreateCommonEntry("Mean Intensity ROI", false);
            else
                MeanIntensityOverall = CreateCommonEntry("Mean Intensity Image", false);
            MeanIntensityColoc = CreateCommonEntry("Mean Intensity Colocalization", false);
            if (bInROI)
                IntensitySumOverall = CreateCommonEntry("Intensity Sum ROI", false);
            else
                IntensitySumOverall = CreateCommonEntry("Intensity Sum Image", false);
            IntensitySumColoc = CreateCommonEntry("Intensity Sum Colocalization", false);
        }

    }
}
