/*
 * Turns one-dimensional images found under viewer-selected elements into graph results, and also
 * provides a small helper that joins grouped tables into one list. QuantifyBase owns a subject
 * holding a PreventUpdate entry and a results collection, and disposes both. Quantify1DImage
 * watches the viewer's input element entries. When either changes, it discards its
 * sub-calculators, builds one SubCalculator1DImage per selected element, and writes the combined
 * value range to one shared QuantificationResults. Each sub-calculator watches the acquisition
 * parent and live-data entries and rebuilds a map from image IDs to result objects holding channel
 * and data-fit graphs. It reuses entries whose image state has not changed and disposes the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SoftwarePatterns;

namespace Quantification
{
    /// <summary>
    /// Pairs table identity fields with an untyped SubTables list. Every element in SubTables must
    /// be a CommonDataStructures.Table, or the typed foreach in MergeTables throws an
    /// InvalidCastException.
    /// </summary>
    public class TableInfo
    {
        public string ID;
        public string Name;
        public int ColumnIndex;

        /// <summary>
        /// Appends the entries of all sub-tables to one new list, first in sub-table order and then
        /// in index order. For example, tables of 2 and 3 entries give 5 entries, and an empty
        /// SubTables gives an empty list.
        /// </summary>
        public ArrayList MergeTables()
        {
            ArrayList array = new ArrayList();
            foreach (CommonDataStructures.Table table in this.SubTables)
            {
                for (int i = 0; i < table.Count; ++i)
                {
                    System.Object entry = table[i];
                    array.Add(entry);
                }
            }
            return array;
        }

        public ArrayList SubTables = new ArrayList();
    } //TableInfo

    public abstract class QuantifyBase : IDisposable
    {
        protected ISubject m_Subject;
        protected CalculatorSourceData m_ResourceInfo;
        protected QuantificationResultsCollection m_ResultsCollection;

        /// <summary>
        /// Created with the value false on this object's own subject and exposed only through the
        /// PreventUpdate property.
        /// </summary>
        private ITSubjectEntry<bool> m_PreventUpdate;

        public QuantifyBase(CalculatorSourceData ResourceInfo, String name)
        {
            // Each instance gets its own subject, named by the concrete quantifier, which holds
            // the PreventUpdate entry.
            m_Subject = SubjectManager.CreateSubject(name);
            m_ResourceInfo = ResourceInfo;
            m_ResultsCollection = new QuantificationResultsCollection(ResourceInfo.SystemOfUnits);
            m_PreventUpdate = m_Subject.CreateEntry<bool>("PreventUpdate", false);
        }

        /// <summary>
        /// Disposes the results collection before the subject. Quantify1DImage calls this last,
        /// after releasing its sub-calculators, its result and its observer.
        /// </summary>
        public virtual void Dispose()
        {
            m_ResultsCollection.Dispose();
            m_Subject.Dispose();
        }

        public ITSubjectEntry<bool> PreventUpdate
        {
            get { return m_PreventUpdate; }
        }

        public abstract CalculatorBase Calculator
        {
            get;
        }

        public virtual QuantificationResultsCollection ResultsCollection
        {
            get { return m_ResultsCollection; }
        }
    }

    public class Quantify1DImage : QuantifyBase
    {
        private const String SELECTOR_DATA = "Data";
        /// <summary>
        /// Result name under which every graph and every value range is stored in the shared
        /// results. It is a static field, not a const, so an assignment changes it for all
        /// instances.
        /// </summary>
        public static String CalculatorResultName = "1DImg";
        private IObserver m_Observer;

        /// <summary>
        /// Passed unchanged to every sub-calculator, which searches under this entry's value
        /// instead of its own element whenever the value is non-zero.
        /// </summary>
        private ITSubjectEntryReadOnly<uint> m_AcquisitionCurrentDCParentID;
        /// <summary>
        /// Holds one sub-calculator per selected viewer element; Init rebuilds the list as a whole
        /// and Reset empties it.
        /// </summary>
        private List<SubCalculator1DImage> m_SubImageCalculator = new List<SubCalculator1DImage>();

        /// <summary>
        /// A single results object shared by all sub-calculators. It lives in the external
        /// collection when one is given, and otherwise in the base class's own collection.
        /// </summary>
        private QuantificationResults m_Result;

        public Quantify1DImage(
            CalculatorSourceData ResourceInfo,
            ITSubjectEntryReadOnly<uint> AcquisitionCurrentDCParentID, QuantificationResultsCollection ExternalResultsCollection
            )
            : base(ResourceInfo, "Quantify1DImage")
        {
            m_AcquisitionCurrentDCParentID = AcquisitionCurrentDCParentID;
            ArrayList selectorNames = new ArrayList();
            // Only the Data selector is declared, which matches the selector every sub-calculator
            // uses to key its result objects.
            selectorNames.Add(SelectorName.Data);
            m_Result = null;
            if (ExternalResultsCollection != null)
            {
                m_Result = ExternalResultsCollection.CreateQuantificationResults(selectorNames);
            }
            else
            {
                m_Result = m_ResultsCollection.CreateQuantificationResults(selectorNames);
            }
            m_Result.Name = "Signal";

            // The constructor builds no sub-calculators itself; they are created on the first
            // observer update that reports a change of either registered entry.
            m_Observer = SubjectManager.CreateObserver("Quantify1DImage");
            m_Observer.UpdateEvent += new ObserverUpdateHandler(OnUpdateObserver);
            m_Observer.Register(m_ResourceInfo.ViewerInputElementID);
            if (m_ResourceInfo.ViewerAllInputElementIDs != null)
            {
                m_Observer.Register(m_ResourceInfo.ViewerAllInputElementIDs);
            }
        }

        public override void Dispose()
        {
            // Sub-calculators are disposed first so their result objects are released before
            // m_Result itself. The observer is then detached before the base class frees the
            // subject and the collection.
            Reset();
            m_Result.Dispose();

            if (m_Observer != null)
            {
                m_Observer.UpdateEvent -= OnUpdateObserver;
                m_Observer.Dispose();
                m_Observer = null;
            }

            base.Dispose();
        }

        public QuantificationResults Results
        {
            get { return m_Result; }
        }

        public override CalculatorBase Calculator
        {
            // This quantifier does its work in SubCalculator1DImage instances and has no single
            // calculator to return.
            get { throw new NotSupportedException(); }
        }

        void OnUpdateObserver(System.Object sender, EventArgs e)
        {
            // Picks the element list. The all-inputs list is used when it exists and is not empty;
            // otherwise a one-item list holds the single input element. So Init always gets at
            // least one ID; for example, a null or empty list with input element 42 gives [42].
            CommonDataStructures.ClonableGenericCollections.ClonableList<int> IDs = null;

            if (m_ResourceInfo.ViewerAllInputElementIDs != null)
            {
                IDs = m_ResourceInfo.ViewerAllInputElementIDs.Value;
            }

            if (IDs == null)
            {
                IDs = new CommonDataStructures.ClonableGenericCollections.ClonableList<int>();
            }

            if (IDs.Count == 0)
            {
                IDs = new CommonDataStructures.ClonableGenericCollections.ClonableList<int> { m_ResourceInfo.ViewerInputElementID.Value };
            }

            // Sub-calculators are rebuilt only when one of the two input entries has changed;
            // other notifications leave them as they are.
            bool changed = false;
            {
                changed |= m_Observer.HasEntryChanged(m_ResourceInfo.ViewerInputElementID);
                if (m_ResourceInfo.ViewerAllInputElementIDs != null)
                {
                    changed |= m_Observer.HasEntryChanged(m_ResourceInfo.ViewerAllInputElementIDs);
                }
            }

            // Init returns false only when it catches a DMException, because every
            // CreateSubCalculator call returns true and the list here is never empty. Reset then
            // drops the sub-calculators built before the failure.
            if (changed && (!Init(IDs)))
            {
                Reset();
            }
        }

        /// <summary>
        /// Replaces all sub-calculators with one per element, then stores the combined range. A
        /// single element gets InvalidMultiImageIndex, so its graph colors are not shifted; with
        /// several elements, each list position becomes that element's multi-image index.
        /// </summary>
        private bool Init(List<int> listElements)
        {
            try
            {
                Reset();
                bool assignReverse = false;
                {
                    int listElementsCount = listElements.Count;
                    for (int i = 0; i < listElementsCount; ++i)
                    {
                        int elemID = listElements[i];
                        assignReverse |= CreateSubCalculator(m_Result, m_AcquisitionCurrentDCParentID, m_ResourceInfo.LiveImageDataCangendEntry, elemID,
                            listElementsCount == 1 ? CalculatorBase.InvalidMultiImageIndex : i, listElementsCount);
                    }
                }

                // max starts at 0 and min at double.MaxValue. Sub-calculator ranges 0..255 and
                // -10..4095 give -10..4095, and a maximum below zero still yields 0.
                double max = 0;
                double min = double.MaxValue;

                for (int i = 0; i < m_SubImageCalculator.Count; ++i)
                {
                    max = Math.Max(max, m_SubImageCalculator[i].MaxPossibleValue);
                    min = Math.Min(min, m_SubImageCalculator[i].MinPossibleValue);
                }
                // This guard stops the MaxValue seed from being written when no sub-calculator
                // exists. These writes come after each sub-calculator's Init, which already wrote
                // its own range under the same name.
                if (m_SubImageCalculator.Count > 0)
                {
                    m_Result.SetMaximalPossibleValue(CalculatorResultName, max);
                    m_Result.SetMinimalPossibleValue(CalculatorResultName, min);
                }
                return assignReverse;
            }
            catch (LMSDataContainerWrapper.DMException)
            {
                return false;
            }
        }

        private bool CreateSubCalculator(
            QuantificationResults results,
            ITSubjectEntryReadOnly<uint> acquisitionCurrentDCParentID,
            ITSubjectEntryReadOnly<int> liveImageDataChanged,
            int selectedElementID, int multiImageIndex, int multiImageCount)
        {
            SubCalculator1DImage subCalc = new SubCalculator1DImage(
                results, acquisitionCurrentDCParentID, liveImageDataChanged, selectedElementID, multiImageIndex, multiImageCount);
            // The sub-calculator is added before its Init runs, so if Init throws, Reset still
            // finds it and disposes it.
            m_SubImageCalculator.Add(subCalc);
            subCalc.Init();
            return true;
        }

        /// <summary>
        /// Disposing a sub-calculator clears its graphs and their result objects; the list is then
        /// emptied.
        /// </summary>
        private void Reset()
        {
            foreach (SubCalculator1DImage image in m_SubImageCalculator)
            {
                image.Dispose();
            }
            m_SubImageCalculator.Clear();
        }

    }

    /// <summary>
    /// Builds graphs for the one-dimensional images under one element and keeps them current as
    /// their state entries or the acquisition entries change.
    /// </summary>
    public class SubCalculator1DImage : SubCalculatorBase
    {
        private int m_ElementID;
        private QuantificationResults m_Result;
        private IObserver m_Observer;

        private ITSubjectEntryReadOnly<uint> m_AcquisitionCurrentDCParentID;
        private ITSubjectEntryReadOnly<int> m_LiveImageDataChanged;

        /// <summary>
        /// Maps an image ElementID to an ArrayList of ResultObjects: channel graphs first, then
        /// data-fit graphs. Each ResultObject's Object is the graph it owns.
        /// </summary>
        private Hashtable m_DMGraphMap = new Hashtable();

        /// <summary>
        /// Tracks the State entries of the images accepted by the last UpdateGraphList, so the next
        /// update can tell whether any of them changed.
        /// </summary>
        private SubjectEntryListHelper m_StatusImagesChangedHelper;

        public SubCalculator1DImage(QuantificationResults results,
            ITSubjectEntryReadOnly<uint> acquisitionCurrentDCParentID,
            ITSubjectEntryReadOnly<int> liveImageDataChanged,
            int selectedElementID, int multiImageIndex, int multiImageCount)
        {
            m_Result = results;
            // The index and count set both the channel selector value and the color shift used by
            // the graph builders.
            this._MultiImageIndex = multiImageIndex;
            this.MultiImageCount = multiImageCount;

            m_ElementID = selectedElementID;
            m_AcquisitionCurrentDCParentID = acquisitionCurrentDCParentID;
            m_LiveImageDataChanged = liveImageDataChanged;

            m_Observer = SubjectManager.CreateObserver("SubQuantify1DImage");
            m_Observer.UpdateEvent += new ObserverUpdateHandler(OnUpdateObserver);
            m_StatusImagesChangedHelper = new SubjectEntryListHelper(m_Observer);
            // Null entries are skipped instead of being registered.
            if (m_AcquisitionCurrentDCParentID != null) m_Observer.Register(m_AcquisitionCurrentDCParentID);
            if (m_LiveImageDataChanged != null) m_Observer.Register(m_LiveImageDataChanged);
        }

        public override void Dispose()
        {
            ClearGraphs();

            if (m_Observer != null)
            {
                m_Observer.UpdateEvent -= OnUpdateObserver;
                m_Observer.Dispose();
                m_Observer = null;
            }
        }

        /// <summary>
        /// Builds the first graph set; Quantify1DImage calls this after adding the sub-calculator
        /// to its list.
        /// </summary>
        public void Init()
        {
            UpdateGraphList();
        }

        /// <summary>
        /// Disposes every graph and its ResultObject, then empties the map, so the next
        /// UpdateGraphList finds nothing to reuse.
        /// </summary>
        private void ClearGraphs()
        {
            foreach (ArrayList list in m_DMGraphMap.Values)
            {
                foreach (ResultObject resOb in list)
                {
                    CommonDataStructures.DataContainerGraph graph =
                        resOb.Object as CommonDataStructures.DataContainerGraph;

                    if (graph != null)
                    {
                        graph.Dispose();
                    }

                    resOb.Dispose();
                }
            }
            m_DMGraphMap.Clear();
        }

        private void OnUpdateObserver(System.Object sender, EventArgs e)
        {
            // A change in any tracked image state clears the whole map first, so every image is
            // rebuilt. Without such a change, UpdateGraphList reuses the graphs of unchanged
            // images.
            if (m_StatusImagesChangedHelper.HasOneEntryChanged())
            {
                ClearGraphs();
            }

            UpdateGraphList();
        }

        /// <summary>
        /// Rebuilds the map by moving unchanged entries over from the previous map and creating the
        /// missing ones, then disposes what is left behind. Only one-dimensional images whose first
        /// dimension is EDimX or EDimL are used.
        /// </summary>
        private void UpdateGraphList()
        {
            int elemID = m_ElementID;
            // A non-zero acquisition parent ID overrides the element given at construction. For
            // example, parent 0 keeps m_ElementID, while parent 17 searches under element 17.
            if (m_AcquisitionCurrentDCParentID != null)
            {
                int curDCParentID = (int)m_AcquisitionCurrentDCParentID.Value;
                if (curDCParentID != 0) elemID = curDCParentID;
            }
            List<CommonDataStructures.DCNode> listInput = CommonDataStructures.ExperimentManager.CreateInputList(elemID, typeof(LMSDataContainerWrapper.DMImage), false);

            // The old map is set aside. Entries still in it after the loop belong to images that
            // were not found again, and are disposed at the end.
            Hashtable hashtable = m_DMGraphMap;
            m_DMGraphMap = new Hashtable();

            // Fallback palette, indexed by channel number modulo five in the graph builders.
            ArrayList colors = new ArrayList();
            colors.Add(System.Drawing.Color.Green);
            colors.Add(System.Drawing.Color.Blue);
            colors.Add(System.Drawing.Color.Red);
            colors.Add(System.Drawing.Color.Purple);
            colors.Add(System.Drawing.Color.Yellow);

            // Both bounds start at 0, so the written range always includes zero: channels spanning
            // 10..200 give 0..200.
            double curMax = 0;
            double curMin = 0;
            ArrayList stateEntries = new ArrayList();

            List<CommonDataStructures.DataContainerGraph> disposeList = new List<CommonDataStructures.DataContainerGraph>();

            foreach (CommonDataStructures.DCNode node in listInput)
            {
                if ((node.ImageDescription != null) && (node.ImageDescription.NumberOfDimensions == 1))
                {
                    LMSDataContainerWrapper.DMImage image;
                    // An element that cannot be fetched is skipped. Any graphs it had stay in the
                    // old map and are disposed with the leftovers.
                    try
                    {
                        image = (LMSDataContainerWrapper.DMImage)LMSDataContainerWrapper.DataContainerClient.Instance().GetFactory().GetElement(node.ElementID);
                    }
                    catch
                    {
                        continue; // Element is not longer there. Just skip.
                    }
                    LMSDataContainerWrapper.DMImageDescription imgDesc = image.GetImageDescription();

                    LMSDataContainerWrapper.EDimIdentifier dimType = imgDesc.GetDimDescription(0).DimID;
                    if ((dimType == LMSDataContainerWrapper.EDimIdentifier.EDimX) ||
                        (dimType == LMSDataContainerWrapper.EDimIdentifier.EDimL))
                    {
                        for (int channel = 0; channel < imgDesc.NumberOfChannels; ++channel)
                        {
                            LMSDataContainerWrapper.DMChannelDescription iChannelDesc = imgDesc.GetChannelDescription(channel);
                            if (iChannelDesc.Min < curMin)
                            {
                                curMin = iChannelDesc.Min;
                            }
                            if ((iChannelDesc.Max) > curMax)
                            {
                                curMax = iChannelDesc.Max;
                            }
                        }
                        // Collected for every accepted image, whether its graphs are reused or
                        // rebuilt.
                        stateEntries.Add(node.State);

                        bool reused = false;

                        // A mapped image keeps its graphs only if its State entry is unchanged.
                        // Otherwise its ResultObjects are disposed now, its graphs are queued in
                        // disposeList, and new ones are built below.
                        if (hashtable.Contains(image.ElementID))
                        {
                            if (m_Observer.HasEntryChanged(node.State))
                            {
                                foreach (ResultObject resObj in (ArrayList)hashtable[image.ElementID])
                                {
                                    CommonDataStructures.DataContainerGraph dataGraph =
                                        resObj.Object as CommonDataStructures.DataContainerGraph;

                                    if (dataGraph != null)
                                    {
                                        disposeList.Add(dataGraph);
                                    }

                                    resObj.Dispose();
                                }
                                hashtable.Remove(image.ElementID);
                            }
                            else
                            {
                                m_DMGraphMap[image.ElementID] = hashtable[image.ElementID];
                                hashtable.Remove(image.ElementID);
                                reused = true;
                            }
                        }

                        if (!reused)
                        {
                            ArrayList list = new ArrayList();
                            CreateChannelGraphs(colors, image, imgDesc, list);

                            CommonDataStructures.Attachments.DataFitAttachment att =
                                new CommonDataStructures.Attachments.DataFitAttachment(null);
                            // Fit graphs are added only when the image carries a
                            // DataFitAttachment, and they go after the channel graphs in the same
                            // list.
                            bool hasAtt = image.GetAttachment(att);

                            if (hasAtt)
                            {
                                CreateDataFitGraphs(colors, image, imgDesc, list, att);
                            }
                            m_DMGraphMap[image.ElementID] = list;
                        }
                    }
                }
            }
            // The helper receives this pass's state entries, which the next OnUpdateObserver
            // checks through HasOneEntryChanged.
            m_StatusImagesChangedHelper.UpdateEntryList(stateEntries);

            m_Result.SetMaximalPossibleValue(Quantify1DImage.CalculatorResultName, curMax);
            m_Result.SetMinimalPossibleValue(Quantify1DImage.CalculatorResultName, curMin);

            // remove unused old Graphs
            {
                // Disposes the graphs of images that this pass did not find again.
                foreach (ArrayList list in hashtable.Values)
                {
                    foreach (ResultObject resObj in list)
                    {
                        CommonDataStructures.DataContainerGraph dataGraph =
                            resObj.Object as CommonDataStructures.DataContainerGraph;

                        if (dataGraph != null)
                        {
                            dataGraph.Dispose();
                        }
                        resObj.Dispose();
                    }
                }
            }

            // remove changes Graphs
            {
                // Graphs of changed images are disposed only after all their replacement graphs
                // have been created.
                foreach (CommonDataStructures.DataContainerGraph grah in disposeList)
                {
                    grah.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds one ResultObject per channel to List, each holding a graph over a single-channel
        /// sub-image of Img.
        /// </summary>
        private void CreateChannelGraphs(ArrayList Colors, LMSDataContainerWrapper.DMImage Img, LMSDataContainerWrapper.DMImageDescription Desc, ArrayList List)
        {
            for (int channel = 0; channel < Desc.NumberOfChannels; ++channel)
            {
                LMSDataContainerWrapper.DMChannelDescription chDesc = Desc.GetChannelDescription(channel);

                Hashtable selectors = new Hashtable();

                // When the channel has a measured-quantity name, the selector gets a suffix with
                // spaces turned into underscores; for example, "Mean Intensity" adds
                // "_Mean_Intensity".
                bool hasQuantityName = !String.IsNullOrEmpty(chDesc.NameOfMeasuredQuantity);
                String selData = CalculatorBase.CreateChannelSelectorValue(MultiImageIndex, channel, hasQuantityName);

                if (hasQuantityName)
                {
                    selData += "_" + chDesc.NameOfMeasuredQuantity.Replace(" ", "_");
                }

                selectors.Add(SelectorName.Data, selData);

                // The description given to GetSubImage holds only this channel, with its offset
                // set to 0; the offset argument is read from Desc for this channel.
                LMSDataContainerWrapper.DMImageDescription subImageDesc = (LMSDataContainerWrapper.DMImageDescription)Desc.Clone();
                subImageDesc.RemoveAllChannelDescriptions();
                subImageDesc.AddChannelDescription(chDesc, false);
                subImageDesc.GetChannelDescription(0).MemoryOffset.BytesInc = 0;


                LMSDataContainerWrapper.IImage SubImg = Img.GetSubImage(Desc.GetChannelDescription(channel).MemoryOffset.BytesInc, subImageDesc);
                CommonDataStructures.DataContainerGraph graph = new CommonDataStructures.DataContainerGraph(SubImg);
                ResultObject resObj = m_Result.CreateResultObject(selectors, Quantify1DImage.CalculatorResultName);

                // Picks a palette color by channel, so channel 6 gives index 1, Blue. A LUT name
                // that parses as an unsigned number replaces it through FromWin32, where "255" is
                // red, and a parse failure keeps the palette color.
                System.Drawing.Color color = (System.Drawing.Color)Colors[channel % Colors.Count];
                String LUT = Desc.GetChannelDescription(channel).LUTName;
                if (LUT.Length > 0)
                {
                    try
                    {
                        color = System.Drawing.ColorTranslator.FromWin32((int)UInt32.Parse(LUT));
                    }
                    catch { }
                }
                // Only when several images share the results is the color passed through
                // ChannelColorAnalyser.ChangeColor with this image's index and count.
                if(MultiImageIndex != CalculatorBase.InvalidMultiImageIndex)
                {
                    color = ChannelColorAnalyser.ChangeColor(color, this.MultiImageIndex, this.MultiImageCount);
                }

                resObj.Object = graph;
                resObj.SetSelectorColor(SelectorName.Data, color);
                resObj.SetSelectorMinPossVal(SelectorName.Data, chDesc.Min);
                resObj.SetSelectorMaxPossVal(SelectorName.Data, chDesc.Max);

                List.Add(resObj);
            }
        }

        /// <summary>
        /// Adds one fit-graph ResultObject per data fit, pairing fit i with channel i for selector,
        /// color and range. Fits beyond the channel count are dropped, so 4 fits on 2 channels give
        /// 2 graphs, and a null fit list gives none.
        /// </summary>
        private void CreateDataFitGraphs(ArrayList Colors, LMSDataContainerWrapper.DMImage Img, LMSDataContainerWrapper.DMImageDescription Desc, ArrayList List, CommonDataStructures.Attachments.DataFitAttachment attachment)
        {
            int numberOfChannels = Desc.NumberOfChannels;
            int numberOfFits = (attachment.ListDataFits == null) ? 0 : attachment.ListDataFits.Count;

            if (numberOfFits > numberOfChannels)
            {
                numberOfFits = Math.Min(numberOfFits, numberOfChannels);
            }

            for (int Index = 0; Index < numberOfFits; Index++)
            {
                CommonDataStructures.Attachments.DataFitDescription info = attachment.ListDataFits[Index];
                LMSDataContainerWrapper.DMChannelDescription chDesc = Desc.GetChannelDescription(Index);

                Hashtable selectors = new Hashtable();

                bool hasQuantityName = !String.IsNullOrEmpty(chDesc.NameOfMeasuredQuantity);
                String selData = CalculatorBase.CreateChannelSelectorValue(MultiImageIndex, Index, hasQuantityName);

                if (hasQuantityName)
                {
                    // Here the suffix also carries the attachment name after the quantity name.
                    selData += "_" + chDesc.NameOfMeasuredQuantity.Replace(" ", "_") + attachment.Name;
                }

                selectors.Add(SelectorName.Data, selData);

                CommonDataStructures.DataContainerFitGraph dataGraph = new CommonDataStructures.DataContainerFitGraph(Img, info);
                ResultObject resObj = m_Result.CreateResultObject(selectors, Quantify1DImage.CalculatorResultName);

                System.Drawing.Color color = (System.Drawing.Color)Colors[Index % Colors.Count];
                String LUT = Desc.GetChannelDescription(Index).LUTName;
                if (LUT.Length > 0)
                {
                    try
                    {
                        color = System.Drawing.ColorTranslator.FromWin32((int)UInt32.Parse(LUT));
                    }
                    catch
                    {
                    }
                }
                if (MultiImageIndex != CalculatorBase.InvalidMultiImageIndex)
                {
                    color = ChannelColorAnalyser.ChangeColor(color, this.MultiImageIndex, this.MultiImageCount);
                }

                // Make Inverse color
                color = System.Drawing.Color.FromArgb(color.A / 2, 255 - color.R, 255 - color.G, 255 - color.B);

                resObj.Object = dataGraph;
                resObj.SetSelectorColor(SelectorName.Data, color);
                resObj.SetSelectorMinPossVal(SelectorName.Data, chDesc.Min);
                resObj.SetSelectorMaxPossVal(SelectorName.Data, chDesc.Max);

                List.Add(resObj);
            }
        }
    }
}
