using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;

using SoftwarePatterns;
using CommonDataStructures;
using CommonDataStructures.ROIs;
using LMSDataContainerWrapper;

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

    /// <summary>
    /// Holds a result together with its result sets. The static helpers build display names from a
    /// selector hashtable.
    /// </summary>
    public class QuantifySelectionInfo
    {
        #region Fields and Properties 

        public ResultObject resultObject;

        public IQuantificationResults CurrentResults;
        public IQuantificationResults TableResults;

        public static string ValueSeparator = "/";

        #endregion

        #region static methods
        /// <summary>
        /// Creates the text based name for the selection
        /// </summary>
        public static string CreateName( Hashtable _selection )
        {
            string selectionStr = _CreateName(_selection);

            if (String.IsNullOrEmpty(selectionStr))
            {
                int cnt = 0;
                foreach (DictionaryEntry sel in _selection)
                {
                    // try cast to string. if there is a string then it should be the name sel.Value as string is null
                    string name = sel.Value as string;

                    if (sel.Key.Equals(SelectorName.ROIs))
                    {
                        // this case shall not happen:
                        LMSTrace.Assert(false, "This entry should have been found in GetSelectorValue()!!!");
                        name = ROI.RemoveID(name);
                    }

                    selectionStr += name;
                    // The separator goes between values only, never after the last one.
                    if (cnt < _selection.Values.Count - 1)
                    {
                        selectionStr += ValueSeparator;
                    }
                    cnt++;
                }
            }
            return selectionStr;
        }

        public static string _CreateName( Hashtable selection)
        {
            //currently the names are not independant. Since currently there are only two possible this is ok.
            return GetSelectorValues(selection, selection, true);
        }

        /// <summary>
        /// Returns the current value of the selector with the given key, or an empty string
        /// </summary>
        public static string GetSelectorValue(Hashtable selectors, Hashtable CurrSelectors, string searchKey)
        {
            string ret = "";
            foreach (string key in selectors.Keys)
            {
                if (key.Equals(searchKey))
                {
                    if (CurrSelectors.Contains(key))
                        ret = (string)CurrSelectors[key];
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Collects the selectors as string in the order of SelectorName.KeySearchList (lowest "resolution" last)
        /// </summary>
        public static string GetSelectorValues(Hashtable selectors, Hashtable CurrSelectors, bool removeRoiId, string suppressKey = "")
        {
            string ret = "";

            foreach (string searchKey in SelectorName.KeySearchList)
            {
                // An empty suppressKey suppresses nothing.
                if (String.IsNullOrEmpty(suppressKey) || !searchKey.Equals(suppressKey))
                {
                    string val = GetSelectorValue(selectors, CurrSelectors, searchKey);
                    if (searchKey.Equals(SelectorName.ROIs))
                    {
                        if (removeRoiId)
                            val = ROI.RemoveID(val);
                    }
                    ret = ret + (String.IsNullOrEmpty(ret) || String.IsNullOrEmpty(val) ? "" : ValueSeparator) + val;
                }
            }
            return ret;
        }

        #endregion

    }
}
