/*
 * Defines two parameter holders that store values and do no calculation. ROIChannelCalcParams
 * carries constants, defaults and selection tables for the terms ZA, ZB, NA and NB, plus Const_V.
 * ParamsImageRatioCalculator holds Numerator and Nominator selector maps, their defaults and
 * backgrounds, KD with its unit, Rmin, Rmax, Fo, Fs, a switch and image scaling limits. It
 * supports cloning, content equality and hashing.
 */
using System;
using System.Collections;

using SoftwarePatterns;

namespace Quantification
{
    /// <summary>
    /// The constants and defaults start at 1.0, and the selection tables start as null.
    /// </summary>
    public class ROIChannelCalcParams : ICloneable
    {
        public double Const_V = 1.0;
        public double Const_ZA = 1.0;
        public double Const_ZB = 1.0;
        public double Const_NA = 1.0;
        public double Const_NB = 1.0;

        public double Default_ZA_Val = 1.0;
        public double Default_ZB_Val = 1.0;
        public double Default_NA_Val = 1.0;
        public double Default_NB_Val = 1.0;

        public Hashtable Selection_ZA = null;
        public Hashtable Selection_ZB = null;
        public Hashtable Selection_NA = null;
        public Hashtable Selection_NB = null;

        /// <summary>
        /// Numbers are copied, but the four selection tables are shared by reference, so changing a
        /// table through the copy also changes it in the original.
        /// </summary>
        public object Clone()
        {
            return new ROIChannelCalcParams
            {
                Const_V = Const_V,
                Const_ZA = Const_ZA,
                Const_ZB = Const_ZB,
                Const_NA = Const_NA,
                Const_NB = Const_NB,
                
                Default_ZA_Val = Default_ZA_Val,
                Default_ZB_Val = Default_ZB_Val,
                Default_NA_Val = Default_NA_Val,
                Default_NB_Val = Default_NB_Val,

                Selection_ZA = this.Selection_ZA,
                Selection_ZB = this.Selection_ZB,
                Selection_NA = this.Selection_NA,
                Selection_NB = this.Selection_NB
            };
        }
    }

    public class ParamsImageRatioCalculator : CommonDataStructures.EqualityBase,  ICloneable
    {
        public string CalculationName = "";

        // map of selectors of channels
        public Hashtable NumeratorGraphMap;
        /// <summary>
        /// Clone gives each copy its own map tables, so adding or removing entries in a copy leaves
        /// the original unchanged.
        /// </summary>
        public Hashtable NominatorGraphMap;

        public double NumeratorDefault = 1.0;
        public double NominatorDefault = 1.0;

        public double NumeratorBackground;
        public double NominatorBackground;

        public bool UseBackgroundROI = false;

        public double KD = 1e-9;
        /// <summary>
        /// Clone copies KDunit, but Equals does not compare it, so two sets that differ only in
        /// this unit count as equal.
        /// </summary>
        public string KDunit = CommonDataStructures.SISystem.LMSUnits.GetUnitNameString(CommonDataStructures.SISystem.EnumSIBaseUnits.meter);

        public double Rmin;
        public double Rmax = 1.0;

        public double Fo = 1.0;
        public double Fs = 1.0;

        public bool bCalculateAfterGrynkiewiz;

        // For image scaling
        public double ImageScalingMin;
        public double ImageScalingMax = 1.0;
        public bool AutoScale;

        /// <summary>
        /// Shallow copy
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Despite the summary, the selector maps are cloned one level deep.
            return new ParamsImageRatioCalculator
            {
                KD = this.KD,
                KDunit = this.KDunit,
                Fo = this.Fo,
                Fs = this.Fs,
                Rmin = this.Rmin,
                Rmax = this.Rmax,
                bCalculateAfterGrynkiewiz = this.bCalculateAfterGrynkiewiz,
                NominatorDefault = this.NominatorDefault,
                NominatorGraphMap = this.NominatorGraphMap != null ? (Hashtable)this.NominatorGraphMap.Clone() : null,
                NumeratorGraphMap = this.NumeratorGraphMap != null ? (Hashtable)this.NumeratorGraphMap.Clone() : null,
                NumeratorDefault = this.NumeratorDefault,
                NominatorBackground = this.NominatorBackground,
                NumeratorBackground = this.NumeratorBackground,
                UseBackgroundROI = this.UseBackgroundROI,
                CalculationName = this.CalculationName,
                ImageScalingMin = ImageScalingMin,
                ImageScalingMax = ImageScalingMax,
                AutoScale = AutoScale
            };
        }
        /// <summary>
        /// The graph maps enter by their number of entries (0 when null), as Equals compares them
        /// by content. KDunit is not part of the hash.
        /// </summary>
        public override int GetHashCode()
        {
            // With XOR folding, equal terms cancel: two maps of 3 entries each contribute 3 ^ 3 =
            // 0, the same as two null maps.
            return 
                CalculationName.GetHashCode() ^
                (NumeratorGraphMap != null ? NumeratorGraphMap.Count : 0) ^
                (NominatorGraphMap != null ? NominatorGraphMap.Count : 0) ^
                NumeratorDefault.GetHashCode() ^
                NominatorDefault.GetHashCode() ^
                NumeratorBackground.GetHashCode() ^
                NominatorBackground.GetHashCode() ^
                UseBackgroundROI.GetHashCode() ^
                KD.GetHashCode() ^
                Rmin.GetHashCode() ^
                Rmax.GetHashCode() ^
                Fo.GetHashCode() ^
                Fs.GetHashCode() ^
                bCalculateAfterGrynkiewiz.GetHashCode() ^
                ImageScalingMin.GetHashCode() ^
                ImageScalingMax.GetHashCode() ^
                AutoScale.GetHashCode() 
                ;
        }

        // deep compare, returns true if all fields are identical
        public override bool Equals(CommonDataStructures.EqualityBase other)
        {
            // Equals compares selector maps by content, GetHashCode only their sizes.
            if (!BaseEqualTest(other))
                return false;

            // BaseEqualTest runs first; after it, only another ParamsImageRatioCalculator can be
            // equal.
            if (!(other is ParamsImageRatioCalculator))
                return false;

            ParamsImageRatioCalculator P = other as ParamsImageRatioCalculator;
            bool retval = true;
            // Using &= rather than && evaluates every comparison even after a mismatch. The result
            // is the same: true only when all compared fields agree.
            retval &= CalculationName == P.CalculationName;

            retval &= CommonDataStructures.Extensions.CollectionExtensions.HasSameContent(NumeratorGraphMap ,P.NumeratorGraphMap);
            retval &= CommonDataStructures.Extensions.CollectionExtensions.HasSameContent(NominatorGraphMap ,P.NominatorGraphMap);
            retval &= NumeratorDefault == P.NumeratorDefault;
            retval &= NominatorDefault == P.NominatorDefault;
            retval &= NumeratorBackground == P.NumeratorBackground;
            retval &= NominatorBackground == P.NominatorBackground;
            retval &= UseBackgroundROI == P.UseBackgroundROI;
            // Doubles are compared exactly, so values that differ only by rounding make two sets
            // unequal.
            retval &= KD == P.KD;
            retval &= Rmin == P.Rmin;
            retval &= Rmax == P.Rmax;
            retval &= Fo == P.Fo;
            retval &= Fs == P.Fs;
            retval &= bCalculateAfterGrynkiewiz == P.bCalculateAfterGrynkiewiz;
            retval &= ImageScalingMin == P.ImageScalingMin;
            retval &= ImageScalingMax == P.ImageScalingMax;
            retval &= AutoScale == P.AutoScale;

            return retval;
        }


    }
}
