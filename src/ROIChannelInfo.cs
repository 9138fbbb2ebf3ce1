/*
 * Describes one ROI, channel or calculator choice with names, text, color and an integer selection
 * value. It also compares two lists of such choices element by element.
 */
using System.Collections;
using System.Drawing;

namespace Quantification
{
    public class ROIChannelInfo
    {
        private int m_iSelection;

        public string SelectorName;
        public string name;
        public string Text;
        public Color Color;

        /// <summary>
        /// Compares SelectorName, name and Text by string value and ignores Color and Selection. A
        /// null chanInfo throws a NullReferenceException.
        /// </summary>
        public bool IsSame( ROIChannelInfo chanInfo)
        {
            bool bRes = true;
            bRes &= this.SelectorName == chanInfo.SelectorName;
            bRes &= this.name == chanInfo.name;
            bRes &= this.Text == chanInfo.Text;
            return bRes;
        }

        public bool Selected
        {
            // A selection of 0 or less, including a negative value, counts as not selected.
            get { return ( m_iSelection > 0) ? true : false; }
         }

         /// <summary>
            /// Gets or sets the selection value of this entry.
            /// </summary>
            public int Selection
            {
                get { return m_iSelection; }
                set { m_iSelection = value; }
            }
        /// <summary>
        /// Two lists with different counts give false at once, and two empty lists give true.
        /// Otherwise pairs are compared in index order, and IsSame and Selection must match for
        /// every pair. Any element that is not a ROIChannelInfo throws InvalidCastException.
        /// </summary>
        public static bool ContainsSameInfos (ArrayList newList, ArrayList currList)
        {
            bool returnVal = ( currList.Count == newList.Count);
            if (returnVal == true)
            {
                for (int i = 0; i < currList.Count; i++)
                {
                    returnVal &= ((ROIChannelInfo)currList[i]).IsSame((ROIChannelInfo)newList[i]);
                    returnVal &= ((ROIChannelInfo)currList[i]).Selection == ((ROIChannelInfo)newList[i]).Selection;
                    if (returnVal == false)
                        break;
                }

            }
            return (returnVal);
        }
    }

    public class CalculatorInfo : ROIChannelInfo
    {
        public EROIChannelCalculatorType CalculatorType;
    }
}
