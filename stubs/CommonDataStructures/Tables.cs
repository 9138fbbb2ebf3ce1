// Working replacement of the host's CommonDataStructures library (tables): result tables made of
// named rows, the row-name merge used by the CSV export, and the separated-values file writer.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using CommonDataStructures.SISystem;

namespace CommonDataStructures
{
    /// <summary>A result table placed in ResultObject.Object.</summary>
    public interface ITable
    {
    }

    /// <summary>Read view of one row for export.</summary>
    public interface ITableEntry
    {
        /// <summary>Boxed double in the base unit, another value object, or null (empty cell).</summary>
        object RealValue { get; }
        /// <summary>Base unit, e.g. "m"; the export appends ² or ³ from Dimensions.</summary>
        string Unit { get; }
        /// <summary>Unit exponent: 1 length, 2 area, 3 volume.</summary>
        int Dimensions { get; }
        /// <summary>Display text "value unit" (value and unit separated by the first space).</summary>
        string ValueAsString { get; }
    }

    /// <summary>One named row of a result table.</summary>
    public class TableEntry_Common : ITableEntry
    {
        private LMSQuantityConfiguration m_SystemOfUnits;
        private int m_Precision = -1;

        public TableEntry_Common(string name, bool fixedUnit)
        {
            Name = name;
            FixedUnit = fixedUnit;
            Unit = "";
            Dimensions = 1;
            ValueAsString = "";
        }

        public string Name { get; private set; }
        /// <summary>True for counts (pixels): the unit gets no SI prefix.</summary>
        public bool FixedUnit { get; private set; }
        public object RealValue { get; private set; }
        public string Unit { get; private set; }
        public int Dimensions { get; private set; }
        public string ValueAsString { get; private set; }

        /// <summary>Stores a plain value or display text such as "12.5 %" or "-".</summary>
        public void Set(object value)
        {
            RealValue = value;
            Unit = "";
            Dimensions = 1;
            m_SystemOfUnits = null;
            m_Precision = -1;
            ValueAsString = value == null ? "" : Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>Value in the base unit, shown with the SI prefix chosen by the unit configuration.</summary>
        public void SetValue(double value, string unit, int dimension, LMSQuantityConfiguration systemOfUnits)
        {
            Store(value, unit, dimension);
            m_SystemOfUnits = systemOfUnits;
            UpdateValueString();
        }

        /// <summary>Value shown with a fixed number of decimals.</summary>
        public void SetValue(double value, string unit, int dimension, int precision)
        {
            Store(value, unit, dimension);
            m_Precision = precision;
            UpdateValueString();
        }

        public void SetValue(double value, string unit)
        {
            Store(value, unit, 1);
            UpdateValueString();
        }

        private void Store(double value, string unit, int dimension)
        {
            RealValue = value;
            Unit = unit ?? "";
            Dimensions = dimension;
            m_SystemOfUnits = null;
            m_Precision = -1;
        }

        internal void UpdateValueStrings(LMSQuantityConfiguration systemOfUnits)
        {
            if (m_SystemOfUnits != null)
            {
                m_SystemOfUnits = systemOfUnits;
                UpdateValueString();
            }
        }

        private void UpdateValueString()
        {
            double value = (double)RealValue;
            string unit = Unit;
            if (m_SystemOfUnits != null && !FixedUnit)
                value = m_SystemOfUnits.ToDisplayUnit(value, ref unit, Dimensions);
            else
                unit = LMSQuantityConfiguration.UnitWithExponent(unit, Dimensions);
            string text = m_Precision >= 0 ? value.ToString("F" + m_Precision, CultureInfo.CurrentCulture)
                                           : value.ToString("G6", CultureInfo.CurrentCulture);
            ValueAsString = unit.Length > 0 ? text + " " + unit : text;
        }
    }

    /// <summary>Ordered rows (TableEntry_Common) of a result table; subclasses create them in
    /// display order with CreateCommonEntry.</summary>
    public class Table : ITable
    {
        private readonly ArrayList m_Entries = new ArrayList();

        /// <param name="valueColumns">Number of value columns per row (the module always uses 1).</param>
        public Table(uint valueColumns)
        {
        }

        public int Count
        {
            get { return m_Entries.Count; }
        }

        /// <summary>Row i (a TableEntry_Common, i.e. an ITableEntry).</summary>
        public object this[int index]
        {
            get { return m_Entries[index]; }
        }

        protected TableEntry_Common CreateCommonEntry(string name, bool fixedUnit)
        {
            TableEntry_Common entry = new TableEntry_Common(name, fixedUnit);
            m_Entries.Add(entry);
            return entry;
        }

        /// <summary>Re-formats the rows that were set with a unit configuration.</summary>
        public void UpdateValueStrings(LMSQuantityConfiguration systemOfUnits)
        {
            foreach (TableEntry_Common entry in m_Entries)
                entry.UpdateValueStrings(systemOfUnits);
        }
    }

    /// <summary>Union of the row names of several tables, in first-seen order.</summary>
    public class TableMergeEvaluator
    {
        public TableMergeEvaluator()
        {
            NameList = new ArrayList();
        }

        public ArrayList NameList { get; private set; }

        public void Analyse(ArrayList tables)
        {
            NameList = new ArrayList();
            foreach (Table table in tables)
            {
                for (int i = 0; i < table.Count; i++)
                {
                    string name = ((TableEntry_Common)table[i]).Name;
                    if (!NameList.Contains(name))
                        NameList.Add(name);
                }
            }
        }
    }
}

namespace CommonDataStructures.IO
{
    /// <summary>Writes delimiter-separated text (CSV).</summary>
    public class SeperatedValuesWriter
    {
        /// <param name="enNumberFormat">true = numbers in en-US format, false = current culture.</param>
        /// <param name="fieldSeperator">"" = "," when the decimal separator is ".", else ";".</param>
        public SeperatedValuesWriter(bool enNumberFormat, string fieldSeperator)
        {
            Culture = enNumberFormat ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.CurrentCulture;
            if (String.IsNullOrEmpty(fieldSeperator))
                fieldSeperator = Culture.NumberFormat.NumberDecimalSeparator == "." ? "," : ";";
            FieldSeperator = fieldSeperator;
        }

        public string FieldSeperator { get; private set; }
        public CultureInfo Culture { get; private set; }
        protected StreamWriter Writer { get; set; }

        public void Open(string filename)
        {
            Writer = new StreamWriter(filename, false, Encoding.UTF8);
        }

        public void Close()
        {
            if (Writer != null)
            {
                Writer.Close();
                Writer = null;
            }
        }

        /// <summary>Writes one cell followed by the separator.</summary>
        public void WriteData(StreamWriter writer, string value)
        {
            writer.Write(value);
            writer.Write(FieldSeperator);
        }
    }
}
