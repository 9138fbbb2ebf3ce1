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
    /// Display units of lengths ("m") and times ("s"). A fixed unit (e.g. "µm", "ms") is used as is;
    /// null (the default) picks the SI prefix that brings the value into 1..1000.
    /// Other units are shown unchanged.
    /// </summary>
    public class LMSQuantityConfiguration
    {
        private static readonly string[] s_Prefixes = { "p", "n", "µ", "m", "", "k" };
        private static readonly double[] s_Factors = { 1e-12, 1e-9, 1e-6, 1e-3, 1.0, 1e3 };

        /// <summary>Fixed display unit of lengths ("nm", "µm", "mm", "m", ...) or null for automatic.</summary>
        public string LengthUnit { get; set; }
        /// <summary>Fixed display unit of times ("ms", "s", ...) or null for automatic.</summary>
        public string TimeUnit { get; set; }

        /// <summary>Converts a value given in base unit^dimensions; unit becomes the display unit (with ² or ³).</summary>
        public double ToDisplayUnit(double value, ref string unit, int dimensions)
        {
            if (unit == "m" || unit == "s")
            {
                string fixedUnit = unit == "m" ? LengthUnit : TimeUnit;
                int index = -1;
                for (int i = 0; i < s_Prefixes.Length; i++)
                {
                    if (fixedUnit != null && s_Prefixes[i] + unit == fixedUnit)
                        index = i;
                }
                if (index < 0)
                {
                    // Automatic: the largest prefix whose per-dimension value is at least 1.
                    double perDimension = Math.Pow(Math.Abs(value), 1.0 / Math.Max(1, dimensions));
                    index = Array.IndexOf(s_Prefixes, "");
                    if (value != 0 && !double.IsNaN(value) && !double.IsInfinity(value))
                    {
                        index = 0;
                        for (int i = 0; i < s_Factors.Length; i++)
                        {
                            if (perDimension >= s_Factors[i] * 0.9999999)
                                index = i;
                        }
                        if (unit == "s" && index > Array.IndexOf(s_Prefixes, ""))
                            index = Array.IndexOf(s_Prefixes, "");
                    }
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
