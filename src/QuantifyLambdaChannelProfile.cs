/*
 * Stores reference copies of the calculated stack profiles and limits the selectable profile
 * dimensions to lambda, lambda excitation and logical channel, or to one dimension once Add has
 * stored references. Add copies each complete calculated graph into a CalculatorMemorizer under a
 * channel selector named Reference_N and pins the current working dimension; Clear removes
 * references and unpins it. The class is its own dimension filter for the base stack profile, so
 * the wanted dimension shared by Add, Clear and CheckDim steers which dimensions the base offers.
 * A validator on the calculation results keeps the CanDoAdd and CanDoClear entries in step with
 * the calculated and stored graphs.
 */
using System;
using System.Collections;

using SoftwarePatterns;

using CommonDataStructures;
using LMSDataContainerWrapper;

using LAS.UI.Messaging.Interfaces;

namespace Quantification
{
    public class QuantifyLambdaChannelProfile : QuantifyStackProfile, IQuantifyStackProfileDimFilter
    {
        /// <summary>
        /// Built on ROIChannelResults, the same results collection that GetAllStoredObjects and the
        /// validator query by the name Memorizer.
        /// </summary>
        private CalculatorMemorizer m_CalcMemorizer;
        /// <summary>
        /// Dimension pinned by the last Add; eDim_void means CheckDim falls back to the lambda and
        /// channel set.
        /// </summary>
        private EStackProfileDimIdentifier m_WantedDim;

        private ITSubjectEntry<bool> m_CanDoAddEntry;
        private ITSubjectEntry<bool> m_CanDoClearEntry;
        private IValidator m_CanDoValidator;

        /// <summary>
        /// Suffix for the next Reference_ channel name; Add sets it back to 1 when no references
        /// are stored.
        /// </summary>
        private int m_NameCounter;
        #region Constructors

        public QuantifyLambdaChannelProfile(CalculatorSourceData ResourceInfo,
            ITSubjectEntryReadOnly<uint> AcquisitionCurrentDCImageID, 
            ITSubjectEntry<EStackProfileDimIdentifier[]> stackDimensionArray, 
            ITSubjectEntry<EStackProfileDimIdentifier> workingStackDimension, 
            IMessageNotificator messageNotificator)
            : base(ResourceInfo, null, AcquisitionCurrentDCImageID, stackDimensionArray, workingStackDimension, messageNotificator)
        {
            m_CalcMemorizer = new CalculatorMemorizer(ResourceInfo, ROIChannelResults);
            // Replaces the all-pass filter the base constructor installs when given null, so the
            // dimension list the base builds goes through CheckDim below.
            m_DimFilter = this;

            m_CanDoAddEntry = m_Subject.CreateEntry<bool>("CanDoAdd", false);
            m_CanDoClearEntry = m_Subject.CreateEntry<bool>("CanDoClear", false);

            // Re-evaluates both CanDo entries when the calculation results entry changes; until
            // then both stay false.
            m_CanDoValidator = SubjectManager.CreateValidator("QuantifyLambdaChannelProfile");
            m_CanDoValidator.UpdateEvent += new ObserverUpdateHandler(m_CanDoValidator_UpdateEvent);
            m_CanDoValidator.Register(ROIChannelResults.SubjectEntry);
        }

        public override void Dispose()
        {
            if (m_CanDoValidator != null)
            {
                m_CanDoValidator.UpdateEvent -= new ObserverUpdateHandler(m_CanDoValidator_UpdateEvent);
                m_CanDoValidator.Dispose();
                m_CanDoValidator = null;
            }

            // The memorizer is released before the base disposes its calculator and validators.
            m_CalcMemorizer.Dispose();
            base.Dispose();
        }
        #endregion

        #region Public Interface
        public ITSubjectEntry<bool> CanDoAddEntry
        {
            get { return m_CanDoAddEntry; }
        }

        public ITSubjectEntry<bool> CanDoClearEntry
        {
            get { return m_CanDoClearEntry; }
        }

        public void Add()
        {
            // Only results under the calculator's result name are copied; stored references are
            // selected by the name Memorizer.
            ArrayList calculatedObjects = ROIChannelResults.Select(new Hashtable(), CalculatorStackProfile.CalculatorResultName);

            ArrayList storedObjects = GetAllStoredObjects();

            // With no references left, numbering restarts: after Clear the next two ROIs become
            // Reference_1 and Reference_2, and a later Add continues with Reference_3.
            if (storedObjects.Count == 0)
                m_NameCounter = 1;

            foreach (ResultObject resObj in calculatedObjects)
            {
                CommonDataStructures.IGraph graph = resObj.Object as CommonDataStructures.IGraph;
                if (graph != null)
                {
                    if (graph.Axis is Axis_StackProfile)
                    {
                        Axis_StackProfile axis = (Axis_StackProfile)(graph.Axis);
                        // A profile whose point count differs from its expected count ends the
                        // loop, so this result and every later one are not stored, while earlier
                        // ones already are.
                        if (axis.ExpectedCount != axis.Count)
                            break;
                    }
                    EStackProfileDimIdentifier dim = WorkingStackDimension.Value;
                    // From now on CheckDim accepts only this dimension.
                    m_WantedDim = dim;

                    Hashtable selectorMap = new Hashtable();
                    // The copy keeps the source ROI but gets its own channel selector, so it does
                    // not share the live result's channel key.
                    selectorMap.Add(SelectorName.ROIs, resObj.SelectorMap[SelectorName.ROIs]);
                    selectorMap.Add(SelectorName.Channels, "Reference_" + m_NameCounter);
                    m_NameCounter++;

                    m_CalcMemorizer.Memorize(selectorMap, new Hashtable(), graph);
                }
            }

            SubjectManager.Update();
        }

        public void Clear()
        {
            m_CalcMemorizer.Clear();

            // Also unpins the filter and writes void to the working dimension; the base
            // work-dimension validator is registered on that entry, and its handler rebuilds the
            // dimension list when the entry has changed and then picks the first element.
            _ResetWantedDim();

            SubjectManager.Update();
        }

        /// <summary>
        /// Clears only the field and leaves WorkingStackDimension as it is; _ResetWantedDim also
        /// writes void to the entry.
        /// </summary>
        public void ResetWantedDim()
        {
            m_WantedDim = EStackProfileDimIdentifier.eDim_void;
        }

        private void _ResetWantedDim()
        {
            ResetWantedDim();
            WorkingStackDimension.Value = m_WantedDim;
        }

        public void Clear(int index)
        {
            m_CalcMemorizer.Clear(index);
            // The pin holds while any reference remains; removing the last one unpins as Clear
            // does.
            if (m_CalcMemorizer.Count <= 0)
                _ResetWantedDim();

            SubjectManager.Update();
        }

        public ArrayList GetAllStoredObjects()
        {
            // Returns an empty list when there are no results, which Add treats as no references
            // stored.
            if (ROIChannelResults != null)
            {
                return ROIChannelResults.Select(new Hashtable(), "Memorizer");
            }
            return new ArrayList();
        }
        #endregion

        #region IQuantifyStackProfileDimFilter Member

        public bool CheckDim(EStackProfileDimIdentifier Dim)
        {
            // A pinned dimension excludes all others: after Add with eDim_lambda,
            // eDim_LogicalChannel returns false.
            if (m_WantedDim != EStackProfileDimIdentifier.eDim_void)
                return (Dim == m_WantedDim);

            if (Dim == EStackProfileDimIdentifier.eDim_lambda)
                return true;
            if (Dim == EStackProfileDimIdentifier.eDim_lambda_excitation)
                return true;
            if (Dim == EStackProfileDimIdentifier.eDim_LogicalChannel)
                return true;
            return false;
        }

        #endregion

        #region Validator
        void m_CanDoValidator_UpdateEvent(object source, EventArgs e)
        {
            // CanDoAdd starts true and turns false only when a calculated and a stored graph both
            // exist and their point counts differ; CanDoClear is true exactly when a stored
            // reference exists.
            ArrayList values = ROIChannelResults.Select(new Hashtable(), CalculatorStackProfile.CalculatorResultName);
            ArrayList savedValues = ROIChannelResults.Select(new Hashtable(), "Memorizer");

            bool lambdaProfile = true;
            bool clearEnabled = false;

            CommonDataStructures.IGraph calculatedGraph = null;
            // Only the first calculated result that holds a graph is compared.
            foreach (ResultObject resultObject in values)
            {
                calculatedGraph = resultObject.Object as CommonDataStructures.IGraph;
                if (calculatedGraph != null)
                    break;
            }

            if (savedValues.Count > 0)
            {
                clearEnabled = true;
                // Only the first stored reference serves as the comparison.
                ResultObject resultObject = (ResultObject)savedValues[0];
                CommonDataStructures.IGraph savedGraph = resultObject.Object as CommonDataStructures.IGraph;

                if (savedGraph != null && calculatedGraph != null)
                {
                    if (calculatedGraph.Axis is Axis_StackProfile)
                    {
                        Axis_StackProfile calculatedAxis = (Axis_StackProfile)(calculatedGraph.Axis);
                        // The expected count is used, so a profile still being filled is judged by
                        // its final size: 32 stored points against an expected 16 disables Add,
                        // while an expected 32 with 10 filled keeps it enabled.
                        lambdaProfile &= (calculatedAxis.ExpectedCount == savedGraph.Axis.Count);
                    }
                    else
                    {
                        lambdaProfile &= (calculatedGraph.Axis.Count == savedGraph.Axis.Count);
                    }
                }
            }
            m_CanDoAddEntry.Value = lambdaProfile;
            m_CanDoClearEntry.Value = clearEnabled;
        }
        #endregion
    }
}
