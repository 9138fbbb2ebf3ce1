/*
 * Fits an exponential, double-exponential or sine-square model to a graph with a
 * Levenberg-Marquardt solver (Mrqmin) whenever its subject entries change. An observer watches the
 * range, parameter, normalize-factor, trigger and model-type entries, and a second observer
 * watches the auto-fit flag; either one ends in Fit. Fit takes the raw graph, cuts out the
 * selected x range, shifts it to start at zero, then seeds the parameters either from a
 * min/max-based guess or from the subject. It iterates the solver, evaluates the fitted curve, and
 * writes the curve, an optional table and the parameters back. The subject entries are the shared
 * state, and the model type in FitModelTypeEntry sets the parameter count and the function used
 * throughout.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using CommonDataStructures;
using static NumericalQuant.Delegates;
using NumericalQuant.ModelingOfData;
using SoftwarePatterns;

namespace Quantification
{
    #region class QuantifyBaseFitCalculator
    /// <summary> A generic calculator for the quantification.</summary>
    public class QuantifyBaseFitCalculator : IDisposable
    {
        /// <summary>
        /// Watches the fit inputs; any change it reports reruns the whole fit.
        /// </summary>
        protected IObserver m_Observer = null;
        /// <summary>
        /// Separate observer for the auto-fit flag alone, so switching auto-fit on can start a fit
        /// by itself.
        /// </summary>
        protected IObserver m_ObserverAutoFit = null;

        /// <summary>
        /// Shared state for all fits: range, model type, parameter values, fix flags and normalize
        /// factor. It is set by Register and read by nearly every method.
        /// </summary>
        protected QuantifyDataFitSubjectEntries m_SubjectEntries;

        /// <summary>
        /// Last evaluated model values, one per point of the fitted range, in the same order as the
        /// range.
        /// </summary>
        protected double[] m_FittedData = null;
        /// <summary> Pointer to the output data </summary>
        protected QuantificationResults m_Results;
        protected QuantificationResults m_TableFitResults;

        /// <summary>
        /// Its Object must be an IGraph for a fit to run; anything else makes PrepareGraphToFit
        /// return null, and the fit stops early.
        /// </summary>
        protected ResultObject m_ResultObject;          // raw data
        protected ResultObject m_FitResult;             // resulting graph for displaying
        protected ResultObject m_TableResult;             // resulting table for displaying
        #region public

        /// <summary> Constructor.</summary>
        /// <param name="subjectEntries"> Reference to the fit related subject entries </param>

        public QuantifyBaseFitCalculator(QuantifyDataFitSubjectEntries subjectEntries)
        {
            // The observer must exist before Register, which registers entries on it. Register
            // must run before InitParamVector, which reads m_SubjectEntries.
            m_Observer = SubjectManager.CreateObserver("QuantifyBaseFitCalculator");
            m_Observer.UpdateEvent += new ObserverUpdateHandler(m_Observer_UpdateEvent);
            //
            Register(subjectEntries);
            //
            m_ObserverAutoFit = SubjectManager.CreateObserver("QuantifyBaseFitCalculatorAutoFit");
            m_ObserverAutoFit.UpdateEvent += new ObserverUpdateHandler(OnObserverAutoFitEvent);
            //
            m_ObserverAutoFit.Register(subjectEntries.AutoFitEntry);
            //
            InitParamVector();
        }

        /// <summary>
        /// Detaches both observers, then disposes the output result objects; these are not set to
        /// null afterwards.
        /// </summary>
        public void Dispose()
        {
            if (m_Observer != null)
            {
                // Removing a freshly created delegate works because delegates compare equal by
                // target and method, so this detaches the handler added in the constructor.
                m_Observer.UpdateEvent -= new ObserverUpdateHandler(m_Observer_UpdateEvent);
                m_Observer.Dispose();
                m_Observer = null;
            }

            if (m_ObserverAutoFit != null)
            {
                m_ObserverAutoFit.UpdateEvent -= new ObserverUpdateHandler(OnObserverAutoFitEvent);
                m_ObserverAutoFit.Dispose();
                m_ObserverAutoFit = null;
            }

            if (m_FitResult != null)
            {
                m_FitResult.Dispose();
            }

            if (m_TableResult != null)
            {
                m_TableResult.Dispose();
            }
        }

        /// <summary>  update handler  </summary>
        /// <param name="source">   Object the generated the call </param>
        /// <param name="e">        Event specific data </param>
        private void m_Observer_UpdateEvent(object source, EventArgs e)
        {
            // A new model type needs a different parameter count (3 or 5), so the stored vector
            // and fix flags are reset to match before fitting.
            if (m_Observer.HasEntryChanged(m_SubjectEntries.FitModelTypeEntry))
            {
                InitParamVector();
            }

            // Runs on every reported change, including the parameter-vector entry that the fit
            // itself writes back in SetSubjectEntryParamVector.
            Fit();
        }

        //
        // Any changed data would initiate the computation of the coefficients
        //
        private void OnObserverAutoFitEvent(object source, System.EventArgs e)
        {
            // Fits only when the flag has changed and is now true; switching auto-fit off does not
            // refit.
            if ((m_ObserverAutoFit.HasEntryChanged(m_SubjectEntries.AutoFitEntry)) &&
                (m_SubjectEntries.AutoFitEntry.Value))
            {
                Fit();
            }
        }

        /// <summary> Registers to subject. </summary>
        /// <param name="subjectEntries"> The quantify based subject entries. </param>
        public void Register(QuantifyDataFitSubjectEntries subjectEntries)
        {
            // Stored first, because later calls such as InitParamVector and the update handlers
            // read entries through this field.
            m_SubjectEntries = subjectEntries;

            m_Observer.Register(subjectEntries.NormalizeFactorEntry);
            m_Observer.Register(subjectEntries.ParamVectorEntry);
            m_Observer.Register(subjectEntries.RangeDataEntry);
            m_Observer.Register(subjectEntries.RangeMarkerActiveEntry);
            m_Observer.Register(subjectEntries.TriggerFitEntry);
            m_Observer.Register(subjectEntries.FitModelTypeEntry);
        }

        //
        // function tries to find a propper fit to the initial guess
        //
        public virtual void Fit()
        {
            // Derived classes can change the fit by overriding PrepareGraphToFit to supply another
            // graph, or by overriding the whole method.
            OnCalculateCoefficiens(PrepareGraphToFit());
        }


        //
        //
        protected virtual IGraph PrepareGraphToFit()
        {
            // The "as" cast yields null for a missing or non-graph object, and
            // OnCalculateCoefficiens then returns without fitting.
            return m_ResultObject.Object as IGraph;
        }

        //
        //
        protected virtual void OnCalculateCoefficiens(IGraph RawGraph)
        {
            if (RawGraph == null)
                return;

            try
            {
                // The parameter count comes from the model type: 3 for single exponential and sine
                // square, 5 for double exponential and the test function.
                int count = GetNeededParamCount();
                double[] paramVector = new double[count];
                bool[] paramFix = new bool[count];

                // Reads a snapshot of the inputs once, so the fit uses one consistent set of
                // values for the whole call.
                bool autoFit = m_SubjectEntries.AutoFitEntry.Get();
                bool rangeActive = m_SubjectEntries.RangeMarkerActiveEntry.Get();
                TwoValues rangeData = m_SubjectEntries.RangeDataEntry.Get();
                IGraph CurrentGraph = RawGraph;

                // Determine the left starting point
                uint startInd = 0;
                // Determine the right stopping point
                uint endInd = CurrentGraph.Count - 1;

                // Consistancy check
                CheckWorldData(CurrentGraph, ref rangeData.val1, ref rangeData.val2);
                // Without an active range marker, the whole graph from index 0 to Count-1 is
                // fitted. With one, the clamped x limits are mapped to their nearest point
                // indices.
                if (rangeActive)
                {
                    startInd = GraphConvert.FindNearestIndex(rangeData.val1, CurrentGraph);
                    endInd = GraphConvert.FindNearestIndex(rangeData.val2, CurrentGraph);
                }

                // Both ends are inclusive, so indices 4..9 give 6 points. A single point or fewer
                // cannot be fitted, and the method returns.
                int pointCount = (int)(endInd - startInd) + 1;
                if (pointCount <= 1)
                    return;
                // Initialize the data arrays
                double[] weightData = new double[pointCount];
                double[] yData = new double[pointCount];
                double[] xdata = new double[pointCount];
                // Every point gets the same weight of 1.
                double weight = 1;

                // transform to system based coordinates
                double xOffset = CurrentGraph.GetPhysPointFValAt(startInd).X;

                // X values are shifted so the first point of the range sits at 0. For example,
                // physical x 12.5, 13.0 and 13.5 become 0, 0.5 and 1.0. The time constants are
                // therefore measured from the range start, and the x - x[0] divisor in
                // GetGuessForTimeConstant stays valid.
                for (uint i = startInd; i < (startInd + pointCount); i++)
                {
                    PointF PhysPointF = CurrentGraph.GetPhysPointFValAt(i);
                    xdata[i - startInd] = PhysPointF.X - xOffset;//for log values, value 0 not allowd
                    yData[i - startInd] = PhysPointF.Y;
                    weightData[i - startInd] = weight;
                }

                double normalizeFactor = 1f;
                // The factor is fixed at 1 and published, so CreateNewGraph later scales the
                // fitted values by 1.
                m_SubjectEntries.NormalizeFactorEntry.Set(normalizeFactor);

                // In auto-fit, the parameters come from the min/max guess and every flag is true.
                // Flags read from the subject are inverted first, so the array given to mrqmin has
                // the opposite sense of FixParameterArray.
                if (autoFit == true)
                {
                    paramVector = GetInitialGuess(xdata, yData, count);
                    for (int i = 0; i < count; i++)
                    {
                        paramFix[i] = autoFit;
                    }
                }
                else
                {
                    // The manual path uses the stored values and flags, for example those saved by
                    // a previous fit.
                    paramFix = GetParamFixVectorFromSubject();
                    paramVector = GetParamVectorFromSubject();
                }

                Mrqmin mrwfit = new Mrqmin(count);
                //
                FunctionDoubleDoubleAToDoubleA derivativesAndValue = CheckFunctionType();

                try
                {

                    // Stops after 100 iterations or when chi-square has changed by less than 0.01
                    // seven times. The counter is never reset, so these small steps need not be
                    // consecutive. For example, after six small changes the counter is 6, and the
                    // seventh small change breaks.
                    int nIterAbort = 100;
                    // A negative Lambda before the first call and zero for one last call follow
                    // the usual mrqmin convention: an initializing first step and a closing pass
                    // after convergence.
                    mrwfit.Lambda= -1;
                    double dChi2 = mrwfit.Chi2;
                    int nTrueCounter = 0;

                    for (int j = 0; j < nIterAbort; j++)
                    {
                        mrwfit.mrqmin(xdata, yData, weightData, pointCount, paramVector, paramFix, count,
                                derivativesAndValue);

                        if (Math.Abs(dChi2 - mrwfit.Chi2) < 1.0e-2)
                        {
                            if (nTrueCounter > 5)
                                break;
                            nTrueCounter++;
                        }
                        dChi2 = mrwfit.Chi2;
                    }

                    mrwfit.Lambda= 0;
                    mrwfit.mrqmin(xdata, yData, weightData, pointCount, paramVector, paramFix, count,
                            derivativesAndValue);

                    FitFunctionType type = (FitFunctionType)m_SubjectEntries.FitModelTypeEntry.Get();
                    Console.WriteLine("Fehlerquadrate:" + mrwfit.Chi2.ToString() + "  Fit Typ: " + type.ToString());
                }
                catch (Exception ex)
                {
                    // A solver failure is only logged; the curve, table and subject entry are
                    // still produced from whatever paramVector holds.
                    LMSTrace.Exception(ex);
                }

                // calculate fitted data
                m_FittedData = EvalFunctionValue(xdata, paramVector);

                // Output objects are filled only if they exist. The curve covers just
                // startInd..endInd of the original graph.
                if (m_FitResult != null)
                    m_FitResult.Object = CreateNewGraph(CurrentGraph, m_FittedData, startInd, endInd);

                if (m_TableResult != null)
                    m_TableResult.Object = CreateTable(paramVector);

                // Saves the result so the manual path or the next fit starts from it.
                SetSubjectEntryParamVector(paramVector);
            }
            catch (Exception ex)
            {
                // Any other failure, for example an unknown model type, is logged and leaves the
                // outputs unchanged.
                LMSTrace.Exception(ex);
                DebugSystem.Trace("OnCalculateCoefficiens() threw an exception" + ex.Message);
            }
        }

        //
        //
        protected IGraph CreateNewGraph(IGraph OriginalGraph, double[] YDataArray,
                                        uint iLeft, uint iRight)
        {
            // Null comes from EvalFunctionValue for a model type it does not handle; no graph is
            // produced then.
            if (YDataArray == null)
                return null;

            double normalizeFactor = m_SubjectEntries.NormalizeFactorEntry.Get();
            Graph NewGraph = new Graph(OriginalGraph.Axis);
            // Point i of the new graph takes the axis index of original point i and the fitted
            // value at position i - iLeft. The two arrays must therefore cover the same inclusive
            // range.
            int n = (int)(iRight - iLeft) + 1;
            for (uint i = iLeft; i < (iLeft + n); i++)
            {
                GraphValue val;
                val.AxisIndex = OriginalGraph[i].AxisIndex;
                val.Value = YDataArray[i - iLeft] * normalizeFactor;
                NewGraph.Add(val);
            }
            return NewGraph;
        }

        //
        //
        protected void InitParamVector()
        {
            // Builds a zeroed parameter list and a matching list of false fix flags, both sized
            // for the current model type.
            int N = GetNeededParamCount();

            ArrayList lst = new ArrayList(N);
            ArrayList lb = new ArrayList(N);
            for (int i = 0; i < N; i++)
            {
                ParamInfo pi = new ParamInfo();
                pi.Value = 0.0;
                lst.Add(pi);
                lb.Add(false);
            }
            // save the value in the subject entry
            m_SubjectEntries.ParamVectorEntry.Set(lst);
            m_SubjectEntries.FixParameterArray.Set(lb);
        }

        //
        // copy calculated data to entries, so the values will be restored for a new calculation
        private void SetSubjectEntryParamVector(double[] ParamVector)
        {
            // The list length follows the fitted vector, not the model type.
            ArrayList lst = new ArrayList();
            for (int i = 0; i < ParamVector.Length; i++)
            {
                ParamInfo pi = new ParamInfo();
                pi.Value = ParamVector[i];
                lst.Add(pi);
            }
            m_SubjectEntries.ParamVectorEntry.Set(lst);

            // Notifies this calculator's own observer after the parameter entry has been written.
            m_Observer.Update();

        }

        //
        // 
        private double[] GetParamVectorFromSubject()
        {
            // Returns null when the entry is missing; the caller then passes null to the solver.
            if (m_SubjectEntries.ParamVectorEntry != null)
            {
                ArrayList pi = m_SubjectEntries.ParamVectorEntry.Get();
                double[] param = new double[pi.Count];

                for (int i = 0; i < pi.Count; i++)
                {
                    ParamInfo p = (ParamInfo)pi[i];
                    param[i] = p.Value;
                }
                return param;
            }
            return null;
        }
        // 
        // get fix vector from subject 
        // 
        private bool[] GetParamFixVectorFromSubject()
        {
            ArrayList pi = m_SubjectEntries.FixParameterArray.Get();
            bool[] paramFix = new bool[pi.Count];
            for (int i = 0; i < pi.Count; i++)
            {
                // A stored true (fixed) becomes false, and a stored false (free) becomes true.
                paramFix[i] = !((bool)pi[i]);
            }
            return paramFix;
        }

        //
        // defaults implementation, returns no actual results
        protected virtual Table CreateTable(double[] values)
        {
            // Derived classes override this to supply a parameter table; a null result leaves the
            // table object empty.
            return null;
        }

        //
        //
        #region private

        private FunctionDoubleDoubleAToDoubleA CheckFunctionType()
        {
            // Picks the function that returns the partial derivatives plus the value at one x. Any
            // other model type yields null.
            FunctionDoubleDoubleAToDoubleA devFunc = null;

            FitFunctionType FitType = (FitFunctionType)m_SubjectEntries.FitModelTypeEntry.Get();
            switch (FitType)
            {
                case FitFunctionType.eSingleExponential:
                    {
                        devFunc = new FunctionDoubleDoubleAToDoubleA(DerivativesAndValueAtPointX_Exp1stOrder);
                    }

                    break;
                case FitFunctionType.eDoubleExponential:
                    {
                        devFunc = new FunctionDoubleDoubleAToDoubleA(DerivativesAndValueAtPointX_Exp2stOrder);
                    }

                    break;
                case FitFunctionType.eSinSquare:
                    {
                        devFunc = new FunctionDoubleDoubleAToDoubleA(DerivativesAndValueAtPointX_SinSquare);
                    }

                    break;
                case FitFunctionType.eTestFunction:
                    {
                        devFunc = new FunctionDoubleDoubleAToDoubleA(DerivativesAndValueAtPointX_TestFunction);
                    }

                    break;
            }

            return devFunc;
        }

        //
        // Calculates the function value according to the guess coefficients
        //
        #region function evaluation functions

        private double[] EvalFunctionValue(double[] xdata, double[] ParamVector)
        {
            // Dispatches on the same model type as CheckFunctionType and GetNeededParamCount, so
            // the evaluated curve matches the fitted function. Other types return null.
            FitFunctionType FitType = (FitFunctionType)m_SubjectEntries.FitModelTypeEntry.Get();

            double[] result = null;

            switch (FitType)
            {
                case FitFunctionType.eSingleExponential:
                    {
                        result = EvalFunctionValue_Exp1stOrder(xdata, ParamVector);
                    }

                    break;
                case FitFunctionType.eDoubleExponential:
                    {
                        result = EvalFunctionValue_Exp2stOrder(xdata, ParamVector);
                    }

                    break;
                case FitFunctionType.eSinSquare:
                    {
                        result = EvalFunctionValue_SinSquare(xdata, ParamVector);
                    }

                    break;
                case FitFunctionType.eTestFunction:
                    {
                        result = EvalFunctionValue_TestFunction(xdata, ParamVector);
                    }

                    break;
            }
            return result;
        }

        //
        //
        private double[] EvalFunctionValue_Exp1stOrder(double[] xdata, double[] ParamVector)
        {
            double[] yFitValue = new double[xdata.Length];

            // A vector of the wrong length gives an all-zero curve instead of an exception.
            if (ParamVector.Length != 3)
            {
                return yFitValue;
            }

            try
            {
                for (int i = 0; i < xdata.Length; i++)
                {
                    // y = p0 * exp(-x / p1) + p2, where p0 is the amplitude, p1 the time constant
                    // and p2 the offset. For example, with p = {7, 1, 3} at x = 1 this gives 7 *
                    // 0.368 + 3 ≈ 5.58. A zero p1 yields infinite or NaN values rather than an
                    // exception.
                    yFitValue[i] = ParamVector[0] * Math.Exp(-(xdata[i] / ParamVector[1])) + ParamVector[2];
                }
            }
            catch (Exception ex)
            {
                LMSTrace.Exception(ex);
            }

            return yFitValue;
        }

        //
        //
        private double[] EvalFunctionValue_Exp2stOrder(double[] xdata, double[] ParamVector)
        {
            double[] yFitValue = new double[xdata.Length];

            if (ParamVector.Length != 5)
            {
                return yFitValue;
            }
            try
            {
                for (int i = 0; i < xdata.Length; i++)
                {
                    // Two decays sharing one offset: p0 and p1 for the first, p3 and p4 for the
                    // second, and p2 as the offset.
                    yFitValue[i] = ParamVector[0] * Math.Exp(-(xdata[i] / ParamVector[1])) + ParamVector[2] +
                                ParamVector[3] * Math.Exp(-(xdata[i] / ParamVector[4]));
                }
            }
            catch (Exception ex)
            {
                LMSTrace.Exception(ex);
            }

            return yFitValue;
        }

        //
        //
        private double[] EvalFunctionValue_SinSquare(double[] xdata, double[] ParamVector)
        {
            double[] yFitValue = new double[xdata.Length];

            if (ParamVector.Length != 3)
            {
                return yFitValue;
            }

            try
            {
                for (int i = 0; i < xdata.Length; i++)
                {
                    // y = p0 + p1 * sin(p2 * x)^2; p2 scales x inside the sine.
                    yFitValue[i] = ParamVector[0] + ParamVector[1] *
                        Math.Sin(ParamVector[2] * xdata[i]) * Math.Sin(ParamVector[2] * xdata[i]);
                }
            }
            catch (Exception ex)
            {
                LMSTrace.Exception(ex);
            }

            return yFitValue;
        }

        //
        //
        private double[] EvalFunctionValue_TestFunction(double[] xdata, double[] ParamVector)
        {
            double[] yFitValue = new double[xdata.Length];

            if (ParamVector.Length != 5)
            {
                return yFitValue;
            }
            try
            {
                for (int i = 0; i < xdata.Length; i++)
                {
                    // Evaluates the same expression as the double-exponential model.
                    yFitValue[i] = ParamVector[0] * Math.Exp(-(xdata[i] / ParamVector[1])) + ParamVector[2] +
                                (ParamVector[3] * Math.Exp(-(xdata[i] / ParamVector[4])));
                }
            }
            catch (Exception ex)
            {
                LMSTrace.Exception(ex);
            }

            return yFitValue;
        }

        #endregion

        #region deviations and value at point x functions

        //
        //y = a + b*sin(c*x) * sin(c*x)
        private double[] DerivativesAndValueAtPointX_SinSquare(double x, double[] ParamVector)
        {
            // The result holds one partial derivative per parameter, with the function value
            // appended last, so its length is count + 1. With a wrong parameter count, all entries
            // are zero.
            int num = ParamVector.GetLength(0);
            double[] dArray = new double[num + 1];
            if (num == 3)
            {
                try
                {
                    dArray[0] = 1;
                    dArray[1] =
                            Math.Sin(ParamVector[2] * x) *
                            Math.Sin(ParamVector[2] * x);
                    // d/dc of b*sin(cx)^2 is 2*b*sin(cx)*cos(cx)*x.
                    dArray[2] =
                            2 * ParamVector[1] * Math.Sin(ParamVector[2] * x)
                            * x * Math.Cos(ParamVector[2] * x);
                    dArray[3] = ParamVector[0] +
                            ParamVector[1] *
                            Math.Sin(ParamVector[2] * x) *
                            Math.Sin(ParamVector[2] * x);
                }
                catch
                {
                }
            }
            return dArray;
        }

        //
        //
        private double[] DerivativesAndValueAtPointX_Exp1stOrder(double x, double[] ParamVector)
        {
            int num = ParamVector.GetLength(0);
            double[] dArray = new double[num + 1];
            if (num == 3)
            {
                try
                {
                    dArray[0] = Math.Exp(-(x / ParamVector[1]));
                    // d/dtau of a*exp(-x/tau) is a*exp(-x/tau)*x/tau^2, which is positive for
                    // positive x.
                    dArray[1] = ParamVector[0] * Math.Exp(-(x / ParamVector[1]))
                        * x / (ParamVector[1] * ParamVector[1]);
                    dArray[2] = 1;
                    dArray[3] = ParamVector[0] * Math.Exp(-(x / ParamVector[1])) + ParamVector[2];
                }
                catch
                {
                }
            }
            return dArray;
        }

        //
        //dark + amp1 * exp(x / tau1) + amp2 * exp(x / tau2)
        private double[] DerivativesAndValueAtPointX_Exp2stOrder(double x, double[] ParamVector)
        {
            int num = ParamVector.GetLength(0);
            double[] dArray = new double[num + 1];
            if (num == 5)
            {
                try
                {
                    // The partials follow parameter order: amplitude 1, tau 1, offset, amplitude
                    // 2, tau 2. The value is in slot 5.
                    dArray[0] = Math.Exp(-(x / ParamVector[1]));
                    dArray[1] = ParamVector[0] *
                        x / (ParamVector[1] * ParamVector[1])
                        * Math.Exp(-(x / ParamVector[1]));
                    dArray[2] = 1;
                    dArray[3] = Math.Exp(-(x / ParamVector[4]));
                    dArray[4] = ParamVector[3] *
                        x / (ParamVector[4] * ParamVector[4])
                        * Math.Exp(-(x / ParamVector[4]));
                    dArray[5] = ParamVector[0] * Math.Exp(-(x / ParamVector[1])) + ParamVector[2] +
                        ParamVector[3] * Math.Exp(-(x / ParamVector[4]));
                }
                catch
                {
                }
            }
            return dArray;

        }

        //
        private double[] DerivativesAndValueAtPointX_TestFunction(double x, double[] ParamVector)
        {
            int num = ParamVector.GetLength(0);
            double[] dArray = new double[num + 1];
            if (num == 5)
            {
                try
                {
                    dArray[0] = Math.Exp(-(x / ParamVector[1]));
                    dArray[1] = ParamVector[0] * x
                        / (ParamVector[1] * ParamVector[1])
                        * Math.Exp(-(x / ParamVector[1]));
                    dArray[2] = 1;
                    dArray[3] = Math.Exp(-(x / ParamVector[4]));
                    dArray[4] = ParamVector[3] * x
                        / (ParamVector[4] * ParamVector[4])
                        * Math.Exp(-(x / ParamVector[4]));
                    dArray[5] = ParamVector[0] * Math.Exp(-(x / ParamVector[1])) + ParamVector[2] +
                        ParamVector[3] * Math.Exp(-(x / ParamVector[4]));
                }
                catch
                {
                }
            }
            return dArray;

        }

        #endregion

        //
        // based on the fit function type the number of param vector fields are returned
        protected int GetNeededParamCount()
        {
            FitFunctionType FitType = (FitFunctionType)m_SubjectEntries.FitModelTypeEntry.Get();

            // Unlisted model types fall back to 3 parameters.
            int count = 3;

            switch (FitType)
            {
                case FitFunctionType.eSingleExponential:
                    {
                        count = 3;
                    }

                    break;
                case FitFunctionType.eDoubleExponential:
                    {
                        count = 5;
                    }

                    break;
                case FitFunctionType.eSinSquare:
                    {
                        count = 3;
                    }

                    break;
                case FitFunctionType.eTestFunction:
                    {
                        count = 5;
                    }

                    break;
            }

            return count;
        }

        #region helper functions

        //
        // returns an array with their initial guesses
        public double[] GetInitialGuess(double[] xdata, double[] ydata, int nParamCount)
        {
            double[] ParamVector = null;

            double offset = 0;
            double amplitude = 0;
            double tau = 0;
            double Max = 0;
            double Min = 0;
            int iMin = 0, iMax = 0;

            // The guess uses only the extreme values and their positions, and it depends only on
            // the parameter count, not on which model type is chosen.
            FindMinMax(ydata, ref Min, ref Max, ref iMin, ref iMax);

            if (nParamCount == 3)
            {
                // If the maximum comes before the minimum, the curve is treated as decaying toward
                // the minimum, which becomes the offset with a positive amplitude. For [10, 6, 4,
                // 3] this gives offset 3 and amplitude 7. Otherwise the maximum becomes the offset
                // and the amplitude is negative.
                if (iMax < iMin)
                {
                    offset = Min;
                    amplitude = (Max - Min);
                    tau = GetGuessForTimeConstant(xdata, ydata, Min, amplitude, iMin, iMax);
                }
                else
                {
                    offset = Max;
                    amplitude = (Min - Max);
                    tau = GetGuessForTimeConstant(xdata, ydata, Max, amplitude, iMin, iMax);
                }

                ParamVector = new double[nParamCount];
                ParamVector[0] = amplitude;
                ParamVector[1] = tau;
                ParamVector[2] = offset;
            }

            if (nParamCount == 5)
            {
                if (iMax < iMin)
                {
                    offset = Min;
                    amplitude = (Max - Min);
                    tau = GetGuessForTimeConstant(xdata, ydata, offset, amplitude, iMin, iMax);
                }
                else
                {
                    offset = Max;
                    amplitude = (Min - Max);
                    tau = GetGuessForTimeConstant(xdata, ydata, offset, amplitude, iMin, iMax);
                }

                ParamVector = new double[nParamCount];
                // The amplitude and time constant are split evenly across the two decay terms, so
                // amplitude 7 and tau 1.1 give 3.5 and 0.55 for each term.
                ParamVector[0] = (amplitude) * 0.5;
                ParamVector[1] = tau / 2;
                ParamVector[2] = offset;
                ParamVector[3] = (amplitude) * 0.5;
                ParamVector[4] = tau / 2;
            }

            // Any count other than 3 or 5 returns null.
            return ParamVector;
        }

        //
        // returns a value for the time constant
        private double GetGuessForTimeConstant(double[] xdata, double[] ydata, double offset, double amplitude,
            int iMin, int iMax)
        {
            double dTau = 0;
            double dSum = 0;
            double dActTau = 0;
            double dMaxNbrUsedValues = 0;
            double dTestValue = 0;
            int nStop = 0;

            try
            {
                if (iMax > iMin)
                {
                    nStop = iMax;
                }
                else
                {
                    nStop = iMin;
                }

                // Points whose normalized distance to the offset falls below pi^-5, about 0.0033,
                // are skipped, because there the logarithm grows large.
                double dCheckValue = Math.Pow(Math.PI, -5f);
                // Starts at 1 so that x[i] - x[0] is never zero, and stops before the later
                // extreme. There the distance to the offset is zero.
                for (int i = 1; i < nStop; i++)
                {
                    dActTau = 0;
                    dTestValue = 0;

                    dTestValue = Math.Abs((ydata[i] - offset) / amplitude);
                    if ((dTestValue > 0) && (dTestValue >= dCheckValue))
                    {
                        // Each point contributes a decay rate -ln(|y - offset| / amplitude) / (x -
                        // x0). For x = [0, 1, 2, 3] and y = [10, 6, 4, 3] with offset 3 and
                        // amplitude 7: point 1 gives 0.847 and point 2 gives 1.946 / 2 = 0.973.
                        // The mean is 0.910, so tau ≈ 1.10.
                        dActTau = -1 * Math.Log(dTestValue) / (xdata[i] - xdata[0]);
                        dSum += dActTau;
                        dMaxNbrUsedValues++;
                    }
                }

                if (dMaxNbrUsedValues != 0)
                {
                    dSum /= dMaxNbrUsedValues;
                }

                // Flat data makes the amplitude 0. Every test value is then NaN and fails both
                // comparisons, so the sum stays 0 and tau falls back to 1.
                if (dSum != 0)
                {
                    dTau = 1 / dSum;
                }
                else
                {
                    Console.WriteLine("Something went wrong with time constant calculation !");
                    dTau = 1;
                }

                // check if tau is greater than 0
                dTau = (dTau < 0) ? -dTau : dTau;
            }
            catch (Exception ex)
            {
                LMSTrace.Exception(ex);
            }

            return dTau;
        }

        // 
        // Find the local min and max
        protected void FindMinMax(double[] array, ref double Min, ref double Max, ref int iMin, ref int iMax)
        {
            // Uses >= and <= semantics, so ties keep the last index. For [2, 5, 5, 1], iMax is 2
            // and iMin is 3. An empty array leaves all four outputs unchanged.
            for (int i = 0; i < array.GetLength(0); i++)
            {
                if (i == 0)
                {
                    Min = Max = array[i];
                }

                Min = Math.Min(array[i], Min);
                Max = Math.Max(array[i], Max);

                if (Max == array[i])
                {
                    iMax = i;
                }

                if (Min == array[i])
                {
                    iMin = i;
                }
            }
        }

        //
        //
        protected void CheckWorldData(CommonDataStructures.IGraph graph, ref double x1, ref double x2)
        {
            // ordered
            double tmpX1 = x1;
            // Ensures x1 <= x2 before clamping.
            if (x1 > x2)
            {
                x1 = x2;
                x2 = tmpX1;
            }

            // A limit outside the graph's first-to-last physical x span is replaced by the
            // matching end. For example, with a graph spanning 0..50, the range (-5, 80) becomes
            // (0, 50).
            if ((graph != null) && (graph.Count > 0))
            {
                PointF start = graph.GetPhysPointFValAt(0);
                PointF end = graph.GetPhysPointFValAt(graph.Count - 1);
                // check range
                if ((x1 < start.X) || (x1 > end.X))
                {
                    x1 = start.X;
                }
                if ((x2 > end.X) || (x2 < start.X))
                {
                    x2 = end.X;
                }
            }
        }
        //
        // normalize data by finding the max value
        // between this and the previous call the normalization data was adapted communicated via a pointer
        protected double NormalizeArray(double[] array)
        {
            double Min = 0, Max = 0;
            int iMin = 0, iMax = 0;

            FindMinMax(array, ref Min, ref Max, ref iMin, ref iMax);

            for (int i = 0; i < array.GetLength(0); i++)
            {
                // Divides in place by the maximum, not by the span; a maximum of 0 gives infinite
                // or NaN entries.
                array[i] = array[i] / Max;
            }

            return Max;
        }
        #endregion
        #endregion
        #endregion
    }
    #endregion

}
