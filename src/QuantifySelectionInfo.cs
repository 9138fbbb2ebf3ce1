using System.Windows.Forms;
using System.Drawing;

using RALVONO.Data;
using RALVONO.Imaging;
using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
    public static class SelectorName
    {
        // The quantification module automatically creates SelectorManagers for specific EntityKeys
        // here they are:
        //
        public static string[] KeySearchList
        {
            // A new array is returned on every call, so callers cannot change the shared list.
            get { return new[] { Channels, ROIs, Data, Report, Other, Colocalization }; }
        }

        public static string ROIs = "ROIs";
        public static string Channels = "Channels";
        public static string Data = "Data";
        public static string Report = "Report";
        public static string Other = "Others";
        public static string Colocalization = "Colocalization";

        // this is used for ratio calculators to replace a manual selection of a background roi
        public static string BackGroundROILabel = "Background";
    }

    public static class QuantificationColor
    {
        /// <summary>
        /// Near-black with non-zero red and green channels, so it differs from pure black.
        /// </summary>
        public static Color Default = Color.FromArgb(1, 1, 0);
        public static Color Gray = Color.FromArgb(128, 128, 128);

        public static Color FitCalculator = Color.Red;
    }
}
