using System;

namespace Quantification
{
    /// <summary>
    /// Holds the values for the x dimensions for all charts.
    /// </summary>
    public class GlobalChartDimensions : ICloneable
    {
        /// <summary>
        /// The lowest x value of the global x range.
        /// </summary>
        public double GlobalXMin = 0.0;
        double _GlobalXMax = 100.0;
        /// <summary>
        /// The maximum x value of the global x range.
        /// </summary>
        public double GlobalXMax
        {
            get
            {
                return _GlobalXMax;
            }
            set
            {
                _GlobalXMax = value;
            }
        }
        /// <summary>
        /// The lower boundary of the current x value range.
        /// </summary>
        public double ViewXMin = 0.0;
        /// <summary>
        /// The upper boundary of the current x value range.
        /// </summary>
        public double ViewXMax = 10.0;
        string _XUnit = "";
        /// <summary>
        /// Returns the unit of the x range
        /// </summary>
        public string XUnit
        {
            get
            {
                return _XUnit;
            }
            set
            {
                _XUnit = value;
            }
        }
        /// <summary>
        /// Appends the elements of the class to a string and returns it.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // XUnit is left out of the text, so two objects that differ only in unit print the
            // same.
            return String.Format("G:({0} - {1}) V:({2} - {3}) ", GlobalXMin, GlobalXMax, ViewXMin, ViewXMax);
        }
        /// <summary>
        /// Equality needs the same exact type and equal values in all five fields. The doubles are
        /// compared exactly, with no tolerance, and NaN never equals NaN.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            GlobalChartDimensions val = (GlobalChartDimensions)(obj);
            bool result = true;
            result &= ( GlobalXMin == val.GlobalXMin );
            result &= (GlobalXMax == val.GlobalXMax);
            result &= ( ViewXMin == val.ViewXMin );
            result &= (ViewXMax == val.ViewXMax);
            result &= ( XUnit == val.XUnit );
            return result;
        }
        /// <summary>
        /// The hash comes from the fields compared in Equals, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return GlobalXMin.GetHashCode() ^ GlobalXMax.GetHashCode() ^ ViewXMin.GetHashCode() ^ ViewXMax.GetHashCode() ^ (XUnit ?? "").GetHashCode();
        }
        /// <summary>
        /// Returns a duplicate of this object, so that this object can't be modified through methods of the returned object.
        /// </summary>
        /// <returns></returns>

        public object Clone()
        {
            return new GlobalChartDimensions()
            {
                GlobalXMin = this.GlobalXMin,
                GlobalXMax = this.GlobalXMax,
                ViewXMin = this.ViewXMin,
                ViewXMax = this.ViewXMax,
                XUnit = this.XUnit
            };
        }
    }
}
