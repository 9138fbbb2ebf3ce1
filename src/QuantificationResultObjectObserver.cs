/*
 * Keeps a range-marker table result beside an observed graph result. The table holds the X ends of
 * a shared chart range, the graph's values at both ends and the differences between them. The base
 * class observes the graph's entry and the system of units, and this class adds the range entry; a
 * change of any of the three rebuilds the table through SetTable. Setting a new observed object
 * moves the table to that object's selector map.
 */
using System;
using CommonDataStructures;
using SoftwarePatterns;

namespace Quantification
{
    public class QuantificationResultObjectObserver : QuantificationResultObjectObserverBase
    {

        #region Fields ans properties

        /// <summary>
        /// Shared chart range whose two values give the marker positions in axis units, in either
        /// order.
        /// </summary>
        protected ITSubjectEntry<TwoValues> m_RangeDataEntry;
        /// <summary>
        /// Table result created under the observed object's selector map as "RangeTable"; it is
        /// disposed and recreated when that selection differs.
        /// </summary>
        protected ResultObject m_TableResult;

        #endregion

        #region Constructor

        public QuantificationResultObjectObserver(ResultObject ObservedObject,
                                                  IQuantificationResults QResult)
            : base(ObservedObject,
                   QResult)
        {
            m_RangeDataEntry = QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries.ChartCommonRangeData;
            m_Observer.Register(m_RangeDataEntry);

            m_TableResult = m_Results.CreateResultObject(ObservedObject.SelectorMap, "RangeTable");
            SetTable();
        }
        #endregion

        /// <summary>
        /// Called by the base setter after the observed object has changed and the entries have
        /// been registered again.
        /// </summary>
        protected override void UpdateAll()
        {
            // A new observed object of another selection gets its table under that selection.
            if (m_ObservedObject != null && !m_TableResult.CheckSelect(m_ObservedObject.SelectorMap, ""))
            {
                m_TableResult.Dispose();
                m_TableResult = m_Results.CreateResultObject(m_ObservedObject.SelectorMap, "RangeTable");
            }
            SetTable();
        }

        protected override void OnUpdateObserver(object source, EventArgs e)
        {
            // Changes are ignored while there is no observed object or its entry is invalid.
            if (m_ObservedObject == null || !m_ObservedObject.SubjectEntry.IsValid)
                return;

            // Each of the three changes rebuilds the table from current data, so an update with
            // several changes rebuilds it more than once but ends with the same table.
            if (m_Observer.HasEntryChanged(m_RangeDataEntry))
            {
                SetTable();
            }
            if (m_Observer.HasEntryChanged(m_ObservedObject.SubjectEntry))
            {
                SetTable();
            }
            if (m_Observer.HasEntryChanged(m_Results.SystemOfUnits))
            {
                SetTable();
            }
        }


        #region IDisposable Members

        /// <summary>
        /// The table result is disposed before the base releases the observer.
        /// </summary>
        public override void Dispose()
        {
            if (m_TableResult != null)
            {
                m_TableResult.Dispose();
                m_TableResult = null;
            }
            base.Dispose();
        }
        #endregion

        private void SetTable()
        {
            TwoValues Value = m_RangeDataEntry.Get();
            double Left = Value.val1;
            double Right = Value.val2;

            double YLeft = 0;
            double YRight = 0;
            double YDelta = 0;
            double XDelta = 0;

            // The ends are ordered so that Left ≤ Right; the range (5, 2) becomes Left 2 and Right
            // 5, giving an XDelta of 3.
            if (Value.val1 > Value.val2)
            {
                double swap = Value.val1;
                Left = Value.val2;
                Right = swap;
            }

            IGraph Graph = m_ObservedObject?.Object as IGraph;
            // If there is no observed object or it is not a graph, the previous table is left in
            // place.
            if (Graph != null)
            {
                // Values are read from the graph at the two axis positions; YDelta is an absolute
                // difference, so it does not depend on which end is higher.
                YLeft = GraphConvert.GetIntensityByAxisIndex(Left, Graph);
                YRight = GraphConvert.GetIntensityByAxisIndex(Right, Graph);
                YDelta = Math.Abs(YRight - YLeft);
                XDelta = Math.Abs(Right - Left);

                Table_RangeMarkerData table = new Table_RangeMarkerData();
                // Each cell gets its value with a unit and the current system of units: X cells
                // use the axis unit, Y cells the graph unit.
                table.X_Left.SetValue(Left, Graph.Axis.Unit, 1, m_Results.SystemOfUnits.Value);
                table.X_Right.SetValue(Right, Graph.Axis.Unit, 1, m_Results.SystemOfUnits.Value);

                table.Y_Left.SetValue(YLeft, Graph.Unit, 1, m_Results.SystemOfUnits.Value);
                table.Y_Right.SetValue(YRight, Graph.Unit, 1, m_Results.SystemOfUnits.Value);

                table.Delta_X.SetValue(XDelta, Graph.Axis.Unit, 1, m_Results.SystemOfUnits.Value);
                table.Delta_Y.SetValue(YDelta, Graph.Unit, 1, m_Results.SystemOfUnits.Value);

                m_TableResult.Object = table;
            }
        }
    }
}
