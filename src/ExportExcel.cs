/*
 * Turns quantification results into separated-value text for a file or the clipboard. Table
 * results are grouped by a selector string, merged row by row through a TableMergeEvaluator, and
 * written as one column per group beside a shared row-name column. Graph results are written in
 * one of three layouts chosen by sort order, using the ROI and channel counts read from the
 * current tool's selections. Each public entry point sets up a StreamWriter on a file or memory
 * stream, runs a private writer on it, then closes or disposes it. Number formatting and the
 * separator come from the inherited Culture and FieldSeperator.
 */
using System;
using System.Collections;
using System.IO;
using SoftwarePatterns;
using CommonDataStructures;
using CommonDataStructures.IO;

using Quantification.Export;

namespace Quantification
{
    /// <summary>
    /// Class with export to Excel method.
    /// </summary>
    public class ExportExcel : SeperatedValuesWriter
    {
        /// <summary>
        /// Chooses between two unit layouts in ExportTables. When true, values are written in base
        /// units with a single Unit column after all tables. When false, each table gets its own
        /// value and unit columns, split from the display text. The constructor sets it to true.
        /// </summary>
        private bool _ForceBaseUnit = false;
        /// <summary>
        /// Forwards the encoding flag and the separator to the base writer, then switches on
        /// base-unit output, so tables exported by this class use the single Unit column.
        /// </summary>
        public ExportExcel(bool bCVSExportInENEncoding, string fieldSeperator = "")
            : base(bCVSExportInENEncoding, fieldSeperator)
        {
            _ForceBaseUnit = true;
        }

        /// <summary>
        /// Writes through the inherited Writer that Open sets up; the finally block makes Close run
        /// on every path, including when writing throws.
        /// </summary>
        public void ExportTables(System.Collections.ArrayList results, string filename)
        {
            Open(filename);
            try
            {
                ExportTables(Writer, results);
            }
            finally
            {
                Close();
            }
        }


        public void ExportTablesToClipboard(System.Collections.ArrayList results)
        {

            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            // Replaces the inherited Writer with one over the memory stream, so the Close call at
            // the end acts on this writer.
            Writer = new System.IO.StreamWriter(stream);

            ExportTables(Writer, results);

            // StreamWriter buffers its text; without this flush the memory stream could still lack
            // the end of the table when the clipboard helper reads it.
            Writer.Flush();
            ExportClipboard.PasteDataToClipboard(stream, FieldSeperator, null);
            Close();
        }



        /// <summary>
        /// Export results to file as comma seperated value.
        /// </summary>
        /// <param name="graphs">The results to export.</param>
        /// <param name="sortMethod">The sort method</param>
        /// <param name="currentTool">The quantification tool.</param>
        /// <param name="filename">Destination file name.</param>
        public void Export(System.Collections.ArrayList graphs, EQuantifyDisplaySort sortMethod, EQuantifyIntensityToolType currentTool, string filename)
        {
            // File.CreateText creates or overwrites the file; if the sort method matches none of
            // the cases below, the file is left empty.
            using (StreamWriter writer = File.CreateText(filename))
            {
                int roiCount, chanCount;
                // StackProfileEntries is the fallback when the tool matches none of the cases, so
                // an unknown tool exports against the stack-profile selections.
                ChartSubjectEntries qEntries = QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries;
                switch (currentTool)
                {
                    case EQuantifyIntensityToolType.eHistogram:
                        qEntries = QuanificationLogic.Instance.QuantifyEntries.HistogramEntries;
                        break;
                    case EQuantifyIntensityToolType.eLineProfile:
                        qEntries = QuanificationLogic.Instance.QuantifyEntries.LineProfileEntries;
                        break;
                    case EQuantifyIntensityToolType.eStackProfile:
                        qEntries = QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries;
                        break;
                }

                // The counts of selected ROIs and channels tell the layout writers how results are
                // grouped; both casts expect the selections to hold ArrayLists.
                roiCount = ((System.Collections.ArrayList)((ISubjectEntryReadOnly)qEntries.ROISelection).Get()).Count;
                chanCount = ((System.Collections.ArrayList)((ISubjectEntryReadOnly)qEntries.ChannelSelection).Get()).Count;

                switch (sortMethod)
                {
                    case EQuantifyDisplaySort.eChannnels:
                        ExportGraphsByChannel(graphs, roiCount, currentTool, writer);
                        break;
                    case EQuantifyDisplaySort.eROIs:
                        ExportGraphsByROI(graphs, chanCount, writer);
                        break;
                    case EQuantifyDisplaySort.eAll:
                        ExportGraphsAllInOne(graphs, roiCount, chanCount, writer);
                        break;
                }
            }
        }

        /// <summary>
        /// Results whose Object is not an ITable are skipped. The first table's SelectorMap becomes
        /// the reference that every later selector is compared against. The resulting string names
        /// a column and decides which group a table joins. After grouping, the merge evaluator
        /// supplies the row names, and each group's MergeTables supplies its values, which are read
        /// by the same row index.
        /// </summary>
        private void ExportTables(StreamWriter writer, System.Collections.ArrayList results)
        {
           
            // create list to hold all subtable information   
            Hashtable tableInfoBySelector = new Hashtable();
            // Keeps groups in first-seen order for column output, while the Hashtable only serves
            // lookup, because Hashtable enumeration order does not follow insertion order.
            System.Collections.ArrayList tableInfoArray = new System.Collections.ArrayList();

            // the selector map that all results' selectors are compared against
            Hashtable referenceSelectorMap = null;


            // create merger    
            CommonDataStructures.TableMergeEvaluator merge = new CommonDataStructures.TableMergeEvaluator();
            System.Collections.ArrayList mergeList = new System.Collections.ArrayList();
            bool bFirst = true;

            // walk through the result set and seperate it into ROI tables and channel/ROI tables
            foreach(ResultObject currentResult in results)
            {   
                // check object
                CommonDataStructures.ITable t = currentResult.Object as CommonDataStructures.ITable;
                if(t != null)
                {

                    // if reference for channel, roi table not set create
                    if(referenceSelectorMap == null)
                    {
                        referenceSelectorMap = currentResult.SelectorMap;
                    }

                    // Computed against the reference map; an empty string keeps the table out of
                    // both the groups and the merge list.
                    string selectorInfo = QuantifySelectionInfo.GetSelectorValues(referenceSelectorMap, currentResult.SelectorMap, true, "");
                    
                    // if any table contains null this is to be ignored

                    if (selectorInfo != "")
                    {


                        TableInfo tableInfo = null;

                        // find table
                        if (tableInfoBySelector.Contains(selectorInfo))
                        {
                            tableInfo = (TableInfo)tableInfoBySelector[selectorInfo];
                        }
                        // create table 
                        else
                        {
                            // A new selector string starts a new column whose ID and name are both
                            // the selector text; later tables with the same string join this
                            // group.
                            tableInfo = new TableInfo();
                            tableInfo.ID = selectorInfo;
                            tableInfo.Name = selectorInfo;
                            tableInfoBySelector.Add(selectorInfo, tableInfo);
                            

                            tableInfoArray.Add(tableInfo);
                        }

                        // add table to dataset and merge list
                        tableInfo.SubTables.Add(t);
                        // Every kept table also goes into the shared merge list, so the name list
                        // below covers the rows of all groups.
                        mergeList.Add(t);



                    }
                }
            }

            // extract values
            merge.Analyse(mergeList);

            // Row i of the output uses names[i] as its label and element i of each group's merged
            // list as its values.
            System.Collections.ArrayList names = merge.NameList;
            System.Collections.ArrayList mergedTables = new System.Collections.ArrayList();
            foreach (TableInfo tableInfo in tableInfoArray)
            {
                System.Collections.ArrayList tableResults = tableInfo.MergeTables();
                mergedTables.Add(tableResults);
            }

            int tableCount = tableInfoArray.Count;
          
            // Header row: an empty cell above the name column, then one cell per group name. With
            // base units a single Unit heading follows the last group; otherwise each group name
            // is followed by its own Unit heading.
            WriteData(writer, "");
            foreach(TableInfo tableInfo in tableInfoArray)
            {
                WriteData(writer, tableInfo.Name);

                if (!_ForceBaseUnit)
                    WriteData(writer, "Unit");
            }
            if (_ForceBaseUnit)
                WriteData(writer, "Unit");


            writer.WriteLine();

            bFirst = true;
            int tableNo = 0;
            // bFirst makes the row label appear once, just before the first value written in the
            // row; tableNo counts only the groups that have a value at this index.
            for (int i = 0; i < names.Count; i++)
            {
                tableNo = 0;
                foreach (System.Collections.ArrayList mergedValues in mergedTables)
                {
                    // Groups with fewer entries than the name list write no cell for this row.
                    if (i < mergedValues.Count)
                    {
                        
                        ITableEntry value = (ITableEntry)mergedValues[i];

                        if (bFirst)
                        {
                            string n = (string)names[i];
                            WriteData(writer, n);
                        }

                        string v = "";
                        string u = "";
                        if (_ForceBaseUnit)
                        {
                            // Base-unit path: a double is formatted with the G format in the
                            // writer's Culture and takes the entry's unit. Any other value uses
                            // its own ToString and no unit. A null value leaves both cells empty.
                            if (value.RealValue != null)
                            {
                                if (value.RealValue is double)
                                {
                                    v = ((double)value.RealValue).ToString("G", Culture);
                                    u = value.Unit;
                                    // Dimensions 2 appends ² and any larger count appends ³, so
                                    // unit x with Dimensions 2 becomes x²; 1 or less keeps the
                                    // unit as it is.
                                    if (value.Dimensions > 1)
                                        u += value.Dimensions == 2 ? "²" : "³";
                                }
                                else v = value.RealValue.ToString();
                            }
                        }
                        else
                        {
                            // Display-text path: the text is split at its first space, so "12.5
                            // mm" gives value "12.5" and unit " mm", with the space kept. Text
                            // without a space stays whole in the value cell.
                            string valueText = v = value.ValueAsString;
                            int index = valueText.IndexOf(" ");
                            if (index >= 0 && !String.IsNullOrEmpty(valueText))
                            {
                                v = valueText.Substring(0, index);
                                u = valueText.Substring(index);
                            }
                        }


                        WriteData(writer, v);
                        // With base units, only the cell written as the tableCount-th of the row
                        // carries the unit, matching the single Unit heading. If any group lacked
                        // this row, tableNo never reaches tableCount-1 and no unit is written.
                        if(!_ForceBaseUnit || tableNo == tableCount-1)
                            WriteData(writer, u);
                        tableNo++;

                        bFirst = false;
                    }
                }
                bFirst = true;
                writer.WriteLine();
            }


        }

        /// <summary>
        /// Returns the segment after the first backslash, so A\B\C gives B. A name without a
        /// backslash makes index 1 out of range, and a null name throws on Split; both are caught
        /// and the input is returned unchanged.
        /// </summary>
        private string CleanRoiName(string name)
        {
            try
            {
                char[] splitter = { '\\' };
                return name.Split(splitter)[1];
            }
            catch
            {
                return name;
            }
        }

       
        /// <summary>
        /// Export results to file as comma seperated value.
        /// </summary>
        /// <param name="results">The results to export.</param>
        /// <param name="chanCount">Number of channel</param>
        /// <param name="writer">The stream writer.</param>
        private void ExportGraphsByROI(ArrayList results, int chanCount, StreamWriter writer)
        {
            // An empty list throws ArgumentOutOfRangeException on results[0]. The first graph's
            // count fixes the number of data rows, so the other graphs are cut to that length or
            // padded with empty cells.
            ResultObject current = results[0] as ResultObject;
            if (current != null)
            {
                uint count = ((IGraph)current.Object).Axis.Count;

                // The header covers only the first chanCount results. j % chanCount is 0 only at j
                // = 0, so a single leading separator leaves the axis column unlabeled. Each label
                // is the cleaned ROI name followed by the channel.
                for (int j = 0; j < chanCount; j++)
                {
                    if ((j % chanCount) == 0)
                    {
                        writer.Write(FieldSeperator);
                    }
                    ResultObject resultObject = results[j] as ResultObject;

                    writer.Write("{1} {0}{2}", resultObject.SelectorMap[SelectorName.Channels],
                        CleanRoiName(resultObject.SelectorMap[SelectorName.ROIs].ToString()), FieldSeperator);
                }

                writer.WriteLine();
                for (uint y = 0; y < count; y++)
                {
                    bool first = true;
                    // Each row walks all results. The first IGraph writes the axis value and its
                    // own value, or two empty cells. The rest write only their value or one empty
                    // cell. Results whose Object is not an IGraph write nothing.
                    for (int i = 0; i < results.Count; i++)
                    {
                        IGraph g = ((ResultObject)results[i]).Object as IGraph;
                        if (g != null && y >= g.Count)
                        {
                            // A graph with no value in this row leaves its cells empty.
                            writer.Write(first ? "{0}{0}" : "{0}", FieldSeperator);
                            first = false;
                        }
                        else if (g != null)
                        {
                            PhysicalGraphValue pgv = g.GetPhysValAt(y);
                            if (first)
                            {
                                writer.Write("{0}{2}{1}{2}", pgv.AxisValue.ToString(Culture.NumberFormat), pgv.Value.ToString(Culture.NumberFormat), FieldSeperator);
                                first = false;
                            }
                            else
                            {
                                writer.Write("{0}{1}", pgv.Value.ToString(Culture.NumberFormat), FieldSeperator);
                            }
                        }
                    }
                    writer.WriteLine();
                }
            }


        }


        /// <summary>
        /// Export results to file as comma seperated value.
        /// </summary>
        /// <param name="results">The results to export.</param>
        /// <param name="roiCount">Number of ROIs.</param>
        /// <param name="tool">The quantification tool.</param>
        /// <param name="writer">The stream writer.</param>
        private void ExportGraphsByChannel(ArrayList results, int roiCount,EQuantifyIntensityToolType tool, StreamWriter writer)
        {
            // Writes graphs side by side in list order. Histograms share one axis column, taken
            // from the first graph, so each later graph adds one value column. Line and stack
            // profiles give every graph its own axis and value pair. Any other tool throws
            // NotImplementedException in the header loop, before any data row is written.
            uint count = 0;
            bool firstline = false;
           
            // memory handling
            int elements = results.Count;
            IGraph[] graphs = new IGraph[elements];

            // This leading empty cell sits above the first axis column, which puts each label
            // above its graph's value column in both layouts.
            writer.Write(FieldSeperator);

            for (int i = 0; i < elements; i++)
           
            {
                // A result whose ROI or channel selector is null gets no header label, but its
                // data columns are still written below.
                ResultObject resultObject = results[i] as ResultObject;

                graphs[i] = resultObject.Object as IGraph;

                switch (tool)
                {
                    case EQuantifyIntensityToolType.eHistogram:

                        if (resultObject.SelectorMap[SelectorName.ROIs] != null && resultObject.SelectorMap[SelectorName.Channels] != null)
                        {

                            writer.Write("{0} {1}{2}", resultObject.SelectorMap[SelectorName.Channels],
                                                       CleanRoiName(resultObject.SelectorMap[SelectorName.ROIs].ToString()),
                                                       FieldSeperator);
                        }
                        break;
                    case EQuantifyIntensityToolType.eLineProfile:
                    case EQuantifyIntensityToolType.eStackProfile:
                        if (resultObject.SelectorMap[SelectorName.ROIs] != null && resultObject.SelectorMap[SelectorName.Channels] != null)
                        {


                            writer.Write("{0} {1}{2}{2}", resultObject.SelectorMap[SelectorName.Channels],
                                                          CleanRoiName(resultObject.SelectorMap[SelectorName.ROIs].ToString()),
                                                          FieldSeperator);


                        }

                        break;
                    default:
                        throw new NotImplementedException("Unrecognized Quantification tool type");

                }
            }


            writer.WriteLine();




            // Rows continue while any graph writes a cell. Shorter graphs pad with
            // empty cells. For example, lengths 3 and 5 give data rows 0–4, then one row of empty
            // cells before the loop ends.
            do
            {
                firstline = false;
                // With no results the inner loop does nothing, firstline stays false, and exactly
                // one empty line is written.
                for (int i = 0; i < elements; i++)
                {
                    switch (tool)
                    {
                        case EQuantifyIntensityToolType.eHistogram:
                            if (count >= graphs[i].Count)
                            {
                                // Past its last bin a graph leaves its cells empty (the first
                                // one its axis cell too).
                                writer.Write(i == 0 ? "{0}{0}" : "{0}", FieldSeperator);
                            }
                            else if (i == 0)
                            {
                                // Only graph 0 writes an axis value, so each histogram row's axis
                                // cell comes from the first graph's bins.
                                PhysicalGraphValue pgv1 = graphs[i].GetPhysValAt(count);
                                writer.Write("{0}{2}{1}{2}", pgv1.AxisValue.ToString(Culture.NumberFormat), pgv1.Value.ToString(Culture.NumberFormat), FieldSeperator);
                                firstline = true;
                            }
                            else
                            {

                                PhysicalGraphValue pgv2 =  graphs[i].GetPhysValAt(count);
                                writer.Write("{0}{1}", pgv2.Value.ToString(Culture.NumberFormat), FieldSeperator);
                                firstline = true;

                            }
                            break;
                        case EQuantifyIntensityToolType.eLineProfile:
                        case EQuantifyIntensityToolType.eStackProfile:
                            // Profiles past their end write two empty cells, which keeps the axis
                            // and value columns of later graphs in place.
                            if (count < graphs[i].Count)
                            {
                                PhysicalGraphValue pgv2 = graphs[i].GetPhysValAt(count);
                                writer.Write("{0}{2}{1}{2}", pgv2.AxisValue.ToString(Culture.NumberFormat), pgv2.Value.ToString(Culture.NumberFormat), FieldSeperator);
                                firstline = true;
                            }
                            else
                            {
                                writer.Write("{0}{0}", FieldSeperator);
                            }
                            break;
                        default:
                            throw new NotImplementedException("Unrecognized Quantification tool type");
                    };
                }
                count++;
                writer.WriteLine();
            }
            while (firstline);
        }

        /// <summary>
        /// Export results to file as comma seperated value.
        /// </summary>
        /// <param name="results">The results to export.</param>
        /// <param name="roiCount">Number of ROIs.</param>
        /// <param name="chanCount">Number of channel</param>
        /// <param name="writer">The stream writer.</param>
        private void ExportGraphsAllInOne(ArrayList results, int roiCount,
                                                int chanCount,
                                                StreamWriter writer)
        {

            try
            {
                // Result k*chanCount+n is read as channel n of ROI k, so results must be ordered
                // ROI by ROI with chanCount channels each. A chanCount of 0 throws
                // DivideByZeroException in the modulo below.
                uint count = 0;

                int elements = results.Count;
                IGraph[] graphs = new IGraph[elements];
                for (int i = 0; i < elements; i++)
                {
                    ResultObject resultObject = results[i] as ResultObject;
                    if (resultObject != null)
                    {
                        // seperator in multi graph data
                        if ((i % chanCount) == 0)
                        {
                            // A blank header cell opens each group of chanCount results, above
                            // that group's axis column; each label reads ROI name, then channel.
                            writer.Write(FieldSeperator);
                        }

                        writer.Write("{0} {1}{2}", CleanRoiName(resultObject.SelectorMap[SelectorName.ROIs].ToString()),
                                   resultObject.SelectorMap[SelectorName.Channels],

                                   FieldSeperator);

                        graphs[i] = resultObject.Object as IGraph;
                        // count ends as the longest graph's length, so shorter graphs are padded
                        // rather than cut.
                        if (count < graphs[i].Count)
                        {
                            count = graphs[i].Count;
                        }
                    }
                }


                writer.WriteLine();
                for (uint m = 0; m < count; m++)
                {
                    // Example with roiCount 2 and chanCount 3: each row holds axis, v0, v1, v2
                    // from results 0 to 2, then axis, v3, v4, v5 from results 3 to 5. Each group's
                    // axis comes from the graph of its first channel.
                    for (uint k = 0; k < roiCount; k++)
                    {
                        long index = k * chanCount;
                        if (m < graphs[index].Count)
                        {
                            PhysicalGraphValue pgv1 = graphs[index].GetPhysValAt(m);
                            writer.Write("{0}{1}", pgv1.AxisValue.ToString(Culture.NumberFormat), FieldSeperator);
                        }
                        else
                        {
                            // A missing axis value still writes a separator, so the group's value
                            // columns stay aligned with the header.
                            writer.Write(FieldSeperator);
                        }

                        for (int n = 0; n < chanCount; n++)
                        {
                            if (m < graphs[index + n].Count)
                            {
                                PhysicalGraphValue pgv1 = graphs[index + n].GetPhysValAt(m);

                                writer.Write("{0}{1}", pgv1.Value.ToString(Culture.NumberFormat), FieldSeperator);
                            }
                            else
                            {
                                writer.Write(FieldSeperator);
                            }
                        }
                    }
                    writer.WriteLine();
                }

            }
            catch(Exception)
            {
                throw;
            }
        }
    }
}
