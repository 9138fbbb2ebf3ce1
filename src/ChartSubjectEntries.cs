/*
 * Builds one named SubjectNode whose public fields are typed subject entries for the state of a
 * chart: ROI, channel and calculator selections, sort and display switches, scaling and range
 * settings, scroll and dimension values for synchronization, oversampling choices and CanDo
 * permission flags. The constructor hands the name to the base class and then runs
 * InitializeEntries, which creates every entry field through the inherited m_Subject.CreateEntry
 * with a string key and a starting value. The class has no other methods, so callers read and
 * change chart state only through these entries. A caller may pass in an existing
 * lazy-live-calculation entry, which is then reused instead of a new one.
 */
using System;
using System.Collections;
using SoftwarePatterns;

namespace Quantification
{
    public sealed class ChartSubjectEntries : SubjectNode
    {
        #region Subject Entries

        public ITSubjectEntry<ArrayList> ROISelection;
        public ITSubjectEntry<ArrayList> ChannelSelection;
        public ITSubjectEntry<ArrayList> OtherGraphSelection;       //for FRET and RATIO charts
        public ITSubjectEntry<ECalculationSort> CalculationSortType;
        public ITSubjectEntry<ArrayList> CalculatorSelection;
        public ITSubjectEntry<ParamsImageRatioCalculator> CalculatorImageRatioParameterSet;
        public ITSubjectEntry<CommonDataStructures.ChartScalingParams> ChartScaling;
        public ITSubjectEntry<CommonDataStructures.TwoValues> ChartCommonRangeData;
        public ITSubjectEntry<uint> ChartMaxRangeSelections;
        public ITSubjectEntry<ArrayList> ChartRangeSelection;

         //for sorting purpose. Is required, because some charts need special treatment from quantification manager
        public ITSubjectEntry<EQuantifyDisplaySort> Sorting;    // value from EQuantify Display {Plates, Channels}
        public ITSubjectEntry<bool> Sorting_SplitOtherCharts;
        public ITSubjectEntry<bool> Show_SplitOtherCharts;
        public ITSubjectEntry<bool> Sorting_ShowImageGallery;
        public ITSubjectEntry<bool> Show_ShowImageGallery;

        //for synchronization
        public ITSubjectEntry<Double> ScrollPos;
        public ITSubjectEntry<GlobalChartDimensions> GlobalChartDimensionEntry;

        public ITSubjectEntry<CommonDataStructures.EScalingType> XScalingTypeEntry;
        public ITSubjectEntry<CommonDataStructures.EScalingType> YScalingTypeEntry;

        public ITSubjectEntry<CommonDataStructures.EAutoScalingType> XAutoScalingTypeEntry;
        public ITSubjectEntry<CommonDataStructures.EAutoScalingType> YAutoScalingTypeEntry;

        public ITSubjectEntry<EGraphAppearance> DataAppearanceEntry;
        public ITSubjectEntry<bool> AutomaticDataFitEntry;

        public ITSubjectEntry<bool> NormalizeEntry;

        //Oversampling stuff
        public ITSubjectEntry<System.Array> ListOversampling;      //available oversample sorted
        /// <summary>
        /// Starts at 1, which is the first value in ListOversampling.
        /// </summary>
        public ITSubjectEntry<uint> Oversampling;                  //selected oversample
        //discrete values
        public ITSubjectEntry<bool> DiscreteValues;

        public ITSubjectEntry<bool> CanDoRangeMarkerEntry;
        public ITSubjectEntry<bool> CanDoRangeSelectionEntry;
        public ITSubjectEntry<bool> CanDoScalingEntry;
        public ITSubjectEntry<bool> CanDoExportEntry;
        public ITSubjectEntry<bool> CanDoExportAllChartsEntry;
        public ITSubjectEntry<bool> CanDoDataPickerEntry;
        public ITSubjectEntry<bool> CanDoChangeDataAppearanceEntry;
        public ITSubjectEntry<bool> CanDoNormalizeEntry;
        public ITSubjectEntry<bool> CanDoExportTODyeDB;

        public ITSubjectEntry<bool> LazyLiveCalculationEntry;

        /// <summary>
        /// Holds the same name that was given to the base constructor; SubjectName only returns it
        /// and nothing here changes it.
        /// </summary>
        private string m_SubjectName;

        #endregion

        #region Properties

        public string SubjectName
        {
            get
            {
                return m_SubjectName;
            }

        }

        #endregion

        #region Constructor

        
        /// <summary>
        /// InitializeEntries works on m_Subject, which is inherited from SubjectNode, so it must
        /// run after the base constructor. When lazyLiveCalculationEntry is left null, a new entry
        /// is created for it.
        /// </summary>
        public ChartSubjectEntries( string Name, ITSubjectEntry<bool> lazyLiveCalculationEntry = null)
            : base(Name)
        {
            m_SubjectName = Name;
            InitializeEntries(lazyLiveCalculationEntry);
        }
        #endregion
        #region private methods

        /// <summary>
        /// Initializes all MVVMEntries
        /// </summary>
        private void InitializeEntries(ITSubjectEntry<bool> lazyLiveCalculationEntry)
        {
            // This single ArrayList instance is the starting value for five entries: the four
            // below and ChartRangeSelection.
            ArrayList listGraphs = new ArrayList();
            ROISelection = m_Subject.CreateEntry("ROISelection", listGraphs);
            ChannelSelection = m_Subject.CreateEntry("ChannelSelection", listGraphs);
            OtherGraphSelection = m_Subject.CreateEntry("OtherGraphSelection", listGraphs);
            CalculatorSelection = m_Subject.CreateEntry("CalculatorSelection", listGraphs);

            CalculationSortType = m_Subject.CreateEntry("CalculationSortType", ECalculationSort.eFree);
            
            CalculatorImageRatioParameterSet = m_Subject.CreateEntry("CalculatorImageRatioParameterSet", new ParamsImageRatioCalculator());
            ChartScaling = m_Subject.CreateEntry("ChartScaling",new CommonDataStructures.ChartScalingParams());

            ChartCommonRangeData = m_Subject.CreateEntry("ChartCommonRangeData", new CommonDataStructures.TwoValues());
            // The uint cast makes CreateEntry produce a uint entry, which matches the field's
            // type; without it the literal 3 would be an int.
            ChartMaxRangeSelections = m_Subject.CreateEntry("ChartMaxRangeSelections", (uint)3);

            ChartRangeSelection = m_Subject.CreateEntry("ChartRangeSelection", listGraphs);

            Sorting = m_Subject.CreateEntry("Sorting", EQuantifyDisplaySort.eChannnels);
            Sorting_SplitOtherCharts = m_Subject.CreateEntry("Sorting_SplitOtherCharts", false);
            Show_SplitOtherCharts = m_Subject.CreateEntry("Show_SplitOtherCharts", false);
            Sorting_ShowImageGallery = m_Subject.CreateEntry("Sorting_ShowImageGallery", false);
            Show_ShowImageGallery = m_Subject.CreateEntry("Show_ShowImageGallery", false);
            // The key string here (ScrollPOsition) differs from the field name. Several keys below
            // differ from their field names in the same way, for example GlobalChartDimension,
            // XScalingType and XAutoScaling.
            ScrollPos = m_Subject.CreateEntry("ScrollPOsition", 0.0);
            // Starts from the GlobalChartDimensions defaults: a global x range of 0 to 100, a view
            // of 0 to 10 and an empty unit.
            GlobalChartDimensionEntry = m_Subject.CreateEntry("GlobalChartDimension",new GlobalChartDimensions());

            XScalingTypeEntry = m_Subject.CreateEntry("XScalingType", CommonDataStructures.EScalingType.eDefault);
            YScalingTypeEntry = m_Subject.CreateEntry("YScalingTypeEntry", CommonDataStructures.EScalingType.eDefault);

            XAutoScalingTypeEntry = m_Subject.CreateEntry("XAutoScaling", CommonDataStructures.EAutoScalingType.eDefault);
            // Y auto scaling starts at eYBoth, while X auto scaling starts at eDefault.
            YAutoScalingTypeEntry = m_Subject.CreateEntry("YAutoScaling", CommonDataStructures.EAutoScalingType.eYBoth);
   
            DataAppearanceEntry = m_Subject.CreateEntry("DataAppearanceEntry", EGraphAppearance.eLine);
            AutomaticDataFitEntry = m_Subject.CreateEntry("AutomaticDataFitEntry", false);
            
            NormalizeEntry = m_Subject.CreateEntry("NormalizeEntry", false);

            // The array is created with typeof(uint) and seven elements, with a lower bound of 0.
            // The loop stores 2 to the power i at index i, so the list holds 1, 2, 4, 8, 16, 32,
            // 64. The (uint) cast is needed because Math.Pow returns a double and SetValue needs a
            // boxed uint.
            Array arrOversamples = System.Array.CreateInstance(typeof(uint), 7);
            for (int i = arrOversamples.GetLowerBound(0); i <= arrOversamples.GetUpperBound(0); i++)
                arrOversamples.SetValue((uint)Math.Pow(2, i), i);

            ListOversampling = m_Subject.CreateEntry("ListOversampling", arrOversamples);
            Oversampling = m_Subject.CreateEntry("Oversampling", (uint)1);
            DiscreteValues = m_Subject.CreateEntry("DiscreteValues", false);
            // Of the CanDo flags, only range marker, export, scaling and normalize start true; the
            // rest start false.
            CanDoRangeMarkerEntry = m_Subject.CreateEntry("CanDoRangeMarkerEntry", true);
            CanDoRangeSelectionEntry = m_Subject.CreateEntry("CanDoRangeSelectionEntry", false);

            CanDoExportEntry = m_Subject.CreateEntry("CanDoExportEntry", true);
            CanDoExportAllChartsEntry = m_Subject.CreateEntry("CanDoExportAllChartsEntry", false);
            CanDoScalingEntry = m_Subject.CreateEntry("CanDoScalingEntry", true);
            CanDoChangeDataAppearanceEntry = m_Subject.CreateEntry("CanDoChangeDataAppearanceEntry", false);
            CanDoDataPickerEntry = m_Subject.CreateEntry("CanDoDataPickerEntry", false);
            CanDoNormalizeEntry = m_Subject.CreateEntry("CanDoNormalizeEntry", true);
            CanDoExportTODyeDB = m_Subject.CreateEntry("CanDoExportTODyeDB", false);

            
            // A non-null argument is stored as it is, so this chart uses the entry the caller
            // supplied. Only a null argument leads to a new entry starting at false.
            LazyLiveCalculationEntry = (lazyLiveCalculationEntry!=null) ? lazyLiveCalculationEntry : m_Subject.CreateEntry("LazyLiveCalculationEntry", false);
        }
        
        #endregion
    }
}
