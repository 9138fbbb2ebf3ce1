/*
 * Holds shared state and helpers for computations that read graphs from one result set and write
 * into another. The constructor keeps both sets and a name. The lookup helpers find graph entries
 * by axis index, and the extract helpers return the first graph among a list of result objects.
 * Dispose releases the ratio graph result if one was set.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using CommonDataStructures;

namespace Quantification
{
    public class QuantifyStackProfileComputerBase
    {
        protected QuantificationResults m_SourceResult;
        protected QuantificationResults m_DestResult;

        protected IGraph m_LastGraph = null;
        protected ResultObject m_RatioGraphResult = null;

        protected string m_Name = "";

        protected ArrayList m_RegisteredResultObjectList = new ArrayList();

        protected ResultObject m_StoredParams = null;

        protected ArrayList m_Selectors = null;

        protected string m_MainSelector = "Calculation";
        protected string m_ParamSelector = "Parameters";

        protected static int counter = 0;

        public QuantifyStackProfileComputerBase(IQuantificationResults SourceResults, IQuantificationResults DestResults, string Name)
        {
            // A result set of any type other than QuantificationResults is stored as null.
            m_SourceResult = SourceResults as QuantificationResults;
            m_DestResult = DestResults as QuantificationResults;
            m_Name = Name;
        }

        /// <summary>
        /// Linear search for the first entry whose AxisIndex matches. On a miss Index is 0 and the
        /// result is false, so callers must check the return value.
        /// </summary>
        protected bool FindGraphIndex(IGraph graph, uint AxisIndex, out uint Index)
        {
            Index = 0;

            for (uint i = graph.Count, j = 0; j < i; j++)
            {
                if (graph[j].AxisIndex == AxisIndex)
                {
                    Index = j;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Value is the matched entry's physical value, or 0 when the index is absent.
        /// </summary>
        protected bool FindGraphValue(IGraph graph, uint AxisIndex, out double Value)
        {
            Value = 0;

            uint Index;

            if (FindGraphIndex(graph, AxisIndex, out Index))
            {
                Value = graph.GetPhysValAt(Index).Value;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Also stores the found graph in m_LastGraph; when no graph is found, the previously
        /// stored one stays.
        /// </summary>
        protected IGraph ExtractGraph(ArrayList List)
        {
            foreach (ResultObject R in List)
            {
                if (R.Object is IGraph)
                {
                    m_LastGraph = R.Object as IGraph;
                    return m_LastGraph;
                }
            }

            return null;
        }

        protected ResultObject ExtractGraphResultObject(ArrayList List)
        {
            foreach (ResultObject R in List)
            {
                if (R.Object is IGraph)
                {
                    return R;
                }
            }

            return null;
        }

        public string Name
        {
            get
            {
                return this.m_Name;
            }
            set
            {
                this.m_Name = value;
            }
        }

        public ResultObject RatioGraphResult
        {
            get
            {
                return m_RatioGraphResult;
            }
        }

        public ResultObject ParamResult
        {
            get
            {
                return m_StoredParams;
            }
        }

        public string MainSelector
        {
            get
            {
                return m_MainSelector;
            }
        }

        /// <summary>
        /// might return null if there are no parameters
        /// </summary>
        public virtual object ParameterSet
        {
            // The base has no parameters: reading gives null and writing is ignored.
            get { return null; }
            set { }
        }

        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Only the ratio graph result is disposed here.
        /// </summary>
        public virtual void Dispose(bool bDisposing)
        {
            if (m_RatioGraphResult != null)
            {
                m_RatioGraphResult.Dispose();
            }
        }
    }
}
