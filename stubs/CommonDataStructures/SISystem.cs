// Working replacement of the host's CommonDataStructures library (SI units): the user's unit
// configuration that turns metres and seconds into display units, and unit name helpers.
using System;

namespace CommonDataStructures.SISystem
{
    public enum EnumSIBaseUnits
    {
        meter
    }

    public static class LMSUnits
    {
        /// <summary>Unit text of dimensionless gray values.</summary>
        public static string GrayValueUnitString
        {
            get { return "GV"; }
        }

        public static string GetUnitNameString(EnumSIBaseUnits unit)
        {
            return unit == EnumSIBaseUnits.meter ? "m" : unit.ToString();
        }
    }

    /// <summary>
    /// Display units of lengths ("m") and times ("s"): the SI prefix that brings the value into
    /// 1..1000 (times at most seconds). Other units are shown unchanged.
    /// </summary>
    public class LMSQuantityConfiguration
    {
        private static readonly string[] s_Prefixes = { "p", "n", "µ", "m", "", "k" };
        private static readonly double[] s_Factors = { 1e-12, 1e-9, 1e-6, 1e-3, 1.0, 1e3 };
        private const int NoPrefix = 4;

        /// <summary>Converts a value given in base unit^dimensions; unit becomes the display unit (with ² or ³).</summary>
        public double ToDisplayUnit(double value, ref string unit, int dimensions)
        {
            if (unit == "m" || unit == "s")
            {
                // The largest prefix whose per-dimension value is at least 1.
                double perDimension = Math.Pow(Math.Abs(value), 1.0 / Math.Max(1, dimensions));
                int index = NoPrefix;
                if (value != 0 && !double.IsNaN(value) && !double.IsInfinity(value))
                {
                    index = 0;
                    for (int i = 0; i < s_Factors.Length; i++)
                    {
                        if (perDimension >= s_Factors[i] * 0.9999999)
                            index = i;
                    }
                    if (unit == "s" && index > NoPrefix)
                        index = NoPrefix;
                }
                value /= Math.Pow(s_Factors[index], dimensions);
                unit = s_Prefixes[index] + unit;
            }
            unit = UnitWithExponent(unit, dimensions);
            return value;
        }

        internal static string UnitWithExponent(string unit, int dimensions)
        {
            if (unit.Length == 0 || dimensions <= 1)
                return unit;
            return unit + (dimensions == 2 ? "²" : "³");
        }
    }
}
