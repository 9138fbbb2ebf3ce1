/*
 * Prepares a FRAP recovery curve for fitting and turns the fitted parameters into a FRAP result
 * table. PrepareGraphToFit copies the source graph from the bound result object. It averages the
 * points before the bleach window into a pre-bleach level, keeps only the points from the window's
 * end onward, and stores the first and last post-bleach levels in fields. CreateTable, through
 * CreateNewTable, reads those fields with the fit parameters to derive plateau, half-life and
 * immobile fraction, so its figures reflect the latest PrepareGraphToFit call.
 * OnCalculateCoefficiens creates the table result object on first use and then hands over to the
 * base class.
 */
using System;
using SoftwarePatterns;
using CommonDataStructures;


namespace Quantification
{
    /// <summary>
    /// Internal implementation
    /// </summary>
    public class QuantifyFRAPFitCalculator : QuantifyBaseFitCalculator
    {
        #region members 

        /// <summary>
        /// Share of the bleached signal that does not recover, (pre-bleach − plateau) / (pre-bleach
        /// − first post-bleach); set by CreateNewTable and also pushed to the subject entries.
        /// </summary>
        private double                  m_ImmobileFraction = 0;
        private double                  m_ImmobileAmplitude = 0;
        /// <summary>
        /// Mean of the points before the bleach window. It and the two post-bleach levels are reset
        /// to 0 by each PrepareGraphToFit call, and they stay 0 when no post-bleach point is found.
        /// </summary>
        private double                  m_PreBleach = 0;
        private double                  m_FirstPostBleach = 0;
        private double                  m_LastPostBleach = 0;
        #endregion

        #region Construction / Destructon / Initialization
        /// <summary>
        /// Constructor
        /// </summary>
        public QuantifyFRAPFitCalculator
            (IQuantificationResults results, IQuantificationResults TablesFitResults, ResultObject resultObject, QuantifyDataFitSubjectEntries subjectEntries) : base (subjectEntries)
        {     
            // results must be a QuantificationResults: the as cast yields null otherwise, and the
            // CreateResultObject call below then dereferences null.
            m_Results = results as QuantificationResults;
            m_TableFitResults = TablesFitResults as QuantificationResults;
            m_ResultObject = resultObject;
            // The fit curve gets its own result object with the source's selector map, and each
            // selector of the results is given the fit-calculator color.
            m_FitResult = m_Results.CreateResultObject(m_ResultObject.SelectorMap, "Fit Frap");
            foreach(string selectorName in m_Results.Selectors)
            {
                m_FitResult.SetSelectorColor(selectorName, QuantificationColor.FitCalculator);
            }

            // Both the source result object's entry and the results' entry are watched by the base
            // class observer.
            m_Observer.Register(m_ResultObject.SubjectEntry);
            m_Observer.Register(m_Results.SubjectEntry);
        }

        #endregion Construction / Destructon / Initialization


        #region protected methods

        /// <summary>
        /// Delegates to CreateNewTable, which relies on the bleach levels stored by the last
        /// PrepareGraphToFit call.
        /// </summary>
        protected override Table CreateTable(double[] ParamVector)
        {
            return CreateNewTable(ParamVector);
        }

        /// <summary>
        /// Bereitet in FRAP den Graphen für die Anpassung auf (Vorbleichen wird abgeschnitten, bzw max Wert wird in xml-Datei angegeben)
        /// Bleach Area Anfang bzw. Ende entfällt (da bis zum letzten Pick des Graphen Frames betrachtet werden)
		/// alle x_i werden um x_offset verschoben
        /// </summary>
        /// <returns></returns>
        protected override IGraph PrepareGraphToFit()
        {
            // Stays null when the method returns early or throws before the copy is built, so
            // callers can receive null.
            Graph newGraph = null;

            try
            {
                if (m_ResultObject == null) return null;
                // Only a result object whose payload is an IGraph can be fitted; anything else
                // yields null.
                IGraph tmpResult = m_ResultObject.Object as IGraph;

                if (tmpResult == null) return null;              

                newGraph = new Graph(tmpResult.Axis);
                uint size = tmpResult.Count;

                m_PreBleach = 0;
                m_FirstPostBleach = 0;
                m_LastPostBleach = 0;
                double counterPreBleach = 0;
                double accumPreBleach = 0;
                double firstPost = 0;
                bool afterPauseFound = false;
                bool firstPostFound = false;


                // The DoNotEvaluate attachment marks the bleach window: StartPos is its first
                // frame and NumberOfFrames its length. Without it, both limits stay beyond the
                // axis range, so only a PauseAfter flag can end the pre-bleach phase, and every
                // point before it is averaged.
                CommonDataStructures.Attachments.DoNotEvaluateAttachment att = tmpResult.Axis.GetAttachment("DoNotEvaluate") as CommonDataStructures.Attachments.DoNotEvaluateAttachment;
                int pausePosition = ((int)tmpResult.Axis.Count + 1);
                int maxPreBleachPos = ((int)tmpResult.Axis.Count + 1); //außerhalb des Bereiches     
          
                if (att != null)
                {
                    // Example: StartPos 5 and NumberOfFrames 2 give maxPreBleachPos 5 and
                    // pausePosition 7. Axis 0–4 form the pre-bleach mean, 5 and 6 are dropped, and
                    // the kept curve starts at 7.
                    maxPreBleachPos = att.StartPos;
                    pausePosition = att.StartPos + att.NumberOfFrames;

                    // A zero-length window has no bleach frame to carry over, so IsSequential is
                    // cleared on the attachment itself and the loop inserts no extra point.
                    if (maxPreBleachPos == pausePosition)
                    {
                        att.IsSequential = false;
                    }
                }

                uint pos = 0;
                double lastValue = 0;
                // A single pass walks the source points in order; at the top of each iteration,
                // lastValue and pos hold the previous point's value and axis index.
                for (uint u = 0; u < size; u++)
                {
                    bool sequentialPoint = false;

                    int axisPos = (int)(tmpResult[u].AxisIndex);
                    PhysicalGraphValue v = tmpResult.GetPhysValAt(u);

                    // The first point at the window's end starts the post-bleach phase and takes
                    // IsSequential from the attachment.
                    if (!afterPauseFound && axisPos == pausePosition)
                    {
                        afterPauseFound = true;
                        sequentialPoint = att.IsSequential;
                    }

                    if (!afterPauseFound)
                    {
                        // Points inside the window (axisPos ≥ maxPreBleachPos) that come before
                        // its end are neither averaged nor copied.
                        if (axisPos < maxPreBleachPos)
                        {
                            accumPreBleach += v.Value;
                            counterPreBleach++;
                        }
                    }
                    else
                    {
                        if (!firstPostFound)
                        {
                            // For a sequential window, the point just before this one becomes the
                            // first post-bleach level instead of the current point.
                            if (sequentialPoint)
                            {
                                firstPost = lastValue;
                            }
                            else
                            {
                                firstPost = v.Value;
                            }
                            firstPostFound = true;
                        }

                        // In the sequential case, that previous point is also copied into the
                        // curve at its own axis index, ahead of the current point, so the fitted
                        // curve begins with it.
                        if (sequentialPoint)
                        {
                            GraphValue gv;
                            gv.Value = lastValue;
                            gv.AxisIndex = pos;
                            newGraph.Add(gv);
                        }

                        GraphValue workingValue;
                        workingValue.Value = v.Value;
                        workingValue.AxisIndex = tmpResult[u].AxisIndex;
                        newGraph.Add(workingValue);
                    }
                       

                    // PauseAfter ends the pre-bleach phase after this point. The point itself
                    // still counts as pre-bleach, and the next point becomes the first post-bleach
                    // value without being treated as sequential.
                    if (v.PauseAfter)
                    {
                        afterPauseFound = true;
                    }

                    lastValue = v.Value;
                    pos = tmpResult[u].AxisIndex;
               }

                // The levels are only set when a post-bleach point exists. If no point lay before
                // maxPreBleachPos, counterPreBleach is 0 and the 0/0 division gives NaN.
                if(firstPostFound)
                {
                    m_PreBleach = (accumPreBleach / counterPreBleach);
                    m_FirstPostBleach = firstPost;
                    // The last post-bleach level is read from the final entry of the source graph.
                    m_LastPostBleach = tmpResult[tmpResult.Count - 1].Value;
                }
                return newGraph;
            }
            catch (Exception ex)
            {
                // Errors are traced, not rethrown; the partly filled graph, or null, is returned.
                DebugTracer dbtrace = new DebugTracer();
                dbtrace.Write(ex);
                dbtrace.Trace();
            }

            return newGraph;
        }

        /// <summary>
        /// Zusätzlich noch neue Infotable berechnen
        /// </summary>
        /// <param name="RawGraph"></param>
        protected override void OnCalculateCoefficiens(IGraph RawGraph)
        {
            try
            {
                // The table result object is created once, on the first call, and only when a
                // table results container was supplied.
                if (m_TableResult == null &&
                    m_TableFitResults != null)
                {
                    m_TableResult = m_TableFitResults.CreateResultObject(m_ResultObject.SelectorMap, "Fit Frap Table");
                }

                base.OnCalculateCoefficiens(RawGraph);
            }
            catch (Exception ex)
            {
                DebugTracer dbtrace = new DebugTracer();
                dbtrace.Write("Exception: QuantifyFRAPFitCalculator->OnCalculateCoefficiens()" + ex.Message);
                dbtrace.Trace();
            }

        }

        #endregion

        #region private methods
        private Table CreateNewTable(double[] ParamVector)
        {
            #region init

            //Wird für lineares einheitliches Normalisieren verwendet
            double linearNormalizeFactor = m_SubjectEntries.NormalizeFactorEntry.Get();
            //Normierungs-Faktor

            Table_FRAPDataFit fitTable = new Table_FRAPDataFit();
            // Every field starts as "-". A null parameter vector leaves all of them that way, and
            // a length other than 3 or 5 leaves the amplitude, tau and half-life fields that way.
            fitTable.Amplitude1.Set("-");
            fitTable.Tau1.Set("-");

            fitTable.Amplitude2.Set("-");
            fitTable.Tau2.Set("-");

            fitTable.InfinityValue.Set("-");
            fitTable.HalfLifeValue.Set("-");
            fitTable.ImobileAmplitude.Set("-");
            fitTable.ImobileFraction.Set("-");
            fitTable.PreBleach.Set("-");
            fitTable.FirstPost.Set("-");
            fitTable.LastPost.Set("-");

            // This plateau of 1 is what the immobile values use when the vector length is neither
            // 3 nor 5.
            double infinityValue = 1;

            #endregion init

            //Für logarithmisches oder eisternes Löschen sind mehr ParamVector mit Amplituden vorhanden
            if (ParamVector != null)
            {
                double halfLifeValue = 0;

                //Eisternes oder Logarithmisches Löschen
                #region logarithmic fit or one phase decay fit

                if (ParamVector.Length == 3)
                {
                    // Three parameters are amplitude, time constant and plateau; amplitude and
                    // plateau are multiplied by the normalize factor only for display.
                    fitTable.Amplitude1.SetValue(Math.Round((ParamVector[0] * linearNormalizeFactor), 4), "", 1, 2);
                    fitTable.Tau1.SetValue(Math.Round(ParamVector[1], 4), "s", 1, 2);

                    // Half-life is ln 2 × tau; for example, tau 10 s gives 6.9315 s. It is shown
                    // only when m_FittedData has more than two entries in its first dimension.
                    if (m_FittedData.GetLength(0) > 2) 
                    {
                        halfLifeValue = Math.Log(2) * ParamVector[1];
                        fitTable.HalfLifeValue.SetValue(Math.Round(halfLifeValue, 4), "s", 1, 2);
                    }

                    infinityValue = ParamVector[2];
                }
                #endregion
                //Doppeltexponentiell
                #region two phase decay fit

                if (ParamVector.Length == 5)
                {

                    // Five parameters hold amplitude 1, tau 1, plateau, amplitude 2 and tau 2.
                    // Both amplitudes are shown scaled and with their sign flipped, and no
                    // half-life is given.
                    fitTable.Amplitude1.SetValue(Math.Round((ParamVector[0] * linearNormalizeFactor) * -1, 4), "", 1, 2);
                    fitTable.Tau1.SetValue(Math.Round(ParamVector[1], 4), "s", 1, 2);

                    fitTable.Amplitude2.SetValue(Math.Round((ParamVector[3] * linearNormalizeFactor) * -1, 4), "", 1, 2);
                    fitTable.Tau2.SetValue(Math.Round(ParamVector[4], 4), "s", 1, 2);

                    fitTable.HalfLifeValue.Set("-");
                    infinityValue = ParamVector[2];
                }
                #endregion

                // Uses the unscaled plateau. Example: pre-bleach 100, first post-bleach 20 and
                // plateau 80 give amplitude 20 and fraction 20/80 = 0.25. Equal pre-bleach and
                // first post-bleach levels divide by zero, giving infinity or NaN.
                m_ImmobileFraction = (m_PreBleach - infinityValue) / (m_PreBleach - m_FirstPostBleach);
                m_ImmobileAmplitude = (m_PreBleach - infinityValue);
                fitTable.InfinityValue.SetValue(Math.Round(infinityValue * linearNormalizeFactor, 4), "", 1, 2);
                fitTable.ImobileAmplitude.SetValue(Math.Round(m_ImmobileAmplitude, 4), "", 1, 2);
                fitTable.ImobileFraction.SetValue(Math.Round(m_ImmobileFraction, 4), "", 1, 2);
                fitTable.PreBleach.SetValue(Math.Round(m_PreBleach, 4), "", 1, 2);
                fitTable.FirstPost.SetValue(Math.Round(m_FirstPostBleach, 4), "", 1, 2);
                fitTable.LastPost.SetValue(Math.Round(m_LastPostBleach, 4), "", 1, 2);

                // The rounded immobile amplitude and fraction are also published to the subject
                // entries.
                m_SubjectEntries.ImobileAmplitude.Set(Math.Round(m_ImmobileAmplitude, 4));
                m_SubjectEntries.ImobileFraction.Set(Math.Round(m_ImmobileFraction, 4));

            }
            return fitTable;
        }

        #endregion private methods
    }
}
