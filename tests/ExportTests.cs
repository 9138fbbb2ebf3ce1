/*
 * Checks the chart and table exports of quantification results, both the clipboard copies made by
 * the export commands and the CSV files written by ExportExcel and ExportExcel2. Each test runs in
 * ModuleThread.Run, builds line-profile or histogram results on the shared gradient image, selects
 * graphs or tables by type name with an empty Hashtable and splits the exported text back into
 * cells. InGermanCulture runs a test in de-DE with the en-US number switch off, so files show
 * decimal commas and semicolons unless the test turns the switch on. Temporary files get Guid
 * names in the temp folder and are deleted after reading.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CommonDataStructures;
using LMSDataContainerWrapper;
using Xunit;

namespace Quantification.Tests
{
    /// <summary>
    /// The chart and table menu exports. The file commands open a save dialog, so their CSV files
    /// are written through the exporters' file methods that the commands call below the dialog.
    /// </summary>
    public class ExportTests
    {
        /// <summary>
        /// Line profiles of the gradient along lines from x 10.5 to the given ends (10 px: under
        /// 1 µm, 15 px: over), returning the result set the chart and table menus select from.
        /// </summary>
        private static QuantificationResults LineProfiles(params float[] ends)
        {
            StartAndLineProfileTests.ShowGradient();
            ModuleThread.Host.SelectTool("line");
            // Each line sits 3 px below the previous one and starts at x 10.5, where the profiles
            // read 40.
            for (int i = 0; i < ends.Length; i++)
                ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 5.5f + 3 * i), new PointF(ends[i], 5.5f + 3 * i));
            ModuleThread.Host.Settle();
            // MainQuantResult holds the results of all lines, which the tests filter into graphs
            // or tables with Select.
            return (QuantificationResults)QuanificationLogic.Instance.LineProfileResults.MainQuantResult;
        }

        private static string[][] Rows(string text, char separator)
        {
            // Empty entries are kept, so text ending in a line break yields a last row with one
            // empty cell, counted as end of text in the row counts below.
            return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => l.Split(separator)).ToArray();
        }

        private static string[][] Export(ArrayList graphs, EQuantifyDisplaySort sort, EQuantifyIntensityToolType tool)
        {
            // The Guid keeps files apart; finally deletes the file even when the export throws.
            string file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid() + ".csv");
            try
            {
                // With true the file is split by commas, where the German-culture tests with the
                // switch off split by semicolons.
                new ExportExcel(true).Export(graphs, sort, tool, file);
                return Rows(File.ReadAllText(file), ',');
            }
            finally { File.Delete(file); }
        }

        private static void InGermanCulture(Action work)
        {
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            // de-DE makes the decimal separator a comma, so culture handling shows in the exported
            // numbers.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // The switch starts off, so the German format applies unless a test turns it on.
            QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = false;
            try { work(); }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
                // The switch is set off rather than restored, so a test that turned it on leaves
                // it off for later tests.
                QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = false;
            }
        }

        [Fact]
        public void ChartMenuCopiesDataAndBitmapAndTableMenuCopiesTheTable()
        {
            ModuleThread.Run(() => InGermanCulture(() =>
            {
                QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = true;
                // One 10 px profile, short enough for an axis in nm.
                QuantificationResults results = LineProfiles(20.5f);
                Bitmap chart = new Bitmap(32, 16);

                IQuantificationCommandExportImage copyData = new QuantificationCommandExportExcelToClipboard
                    { Graphs = results.Select(new Hashtable(), "Line Profile Graph"), Name = "Line Profile", DoNotShowSelector = SelectorName.Channels };
                // Setting Image as well makes the data copy also put a bitmap on the clipboard,
                // checked below.
                copyData.Image = chart;
                Assert.True(copyData.Do());
                string[][] rows = Rows(Clipboard.GetText(), '\t');
                Assert.Equal("Line Profile", rows[0][0]);
                Assert.Equal(new[] { "Axis [nm]", "ROI 1 []" }, rows[1]);
                // The profile starts at 40 and ends at 80 after 10 positions, rows 2 to 11.
                Assert.Equal(new[] { "0", "40" }, rows[2]);
                // Parsed invariantly because the switch is on despite the de-DE thread culture;
                // the axis end is compared to 1000 nm with zero decimals.
                Assert.Equal(1000, double.Parse(rows[11][0], CultureInfo.InvariantCulture), 0);
                Assert.Equal("80", rows[11][1]);
                Assert.Equal(13, rows.Length); // name, titles, 10 axis positions, end of text
                Assert.True(Clipboard.ContainsImage());

                IQuantificationCommandExportImage copyBitmap = new QuantificationCommandExportBitmapToClipboard();
                copyBitmap.Image = chart;
                Assert.True(copyBitmap.Do());
                Assert.True(Clipboard.ContainsImage());
                // Copying the bitmap replaces the clipboard, so the earlier text is gone.
                Assert.False(Clipboard.ContainsText());

                Assert.True(new QuantificationCommandTableExportExcelToClipboard { Tables = results.Select(new Hashtable(), "Line Profile Table") }.Do());
                rows = Rows(Clipboard.GetText(), '\t');
                // The trailing empty cell means each line ends with a separator; 60 is the mean of
                // the 40..80 profile.
                Assert.Equal(new[] { "", "Channel.001/ROI 1", "Unit", "" }, rows[0]);
                Assert.Contains(rows, r => r[0] == "Mean Value" && r[1] == "60");
            }));
        }

        [Fact]
        public void GraphsOnDifferentAxesAreNormalisedInTheirAxisUnitAndCulture()
        {
            ModuleThread.Run(() => InGermanCulture(() =>
            {
                // 10 px and 15 px profiles: the first axis stays in nm, the second, over 1 µm, is
                // in m.
                ArrayList graphs = LineProfiles(20.5f, 25.5f).Select(new Hashtable(), "Line Profile Graph");
                string file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid() + ".csv");
                // The switch is off, so the file gets semicolons and decimal commas; the last
                // argument true normalises the values.
                new ExportExcel2(ParameterSafe_QuantificationExport.Instance.CVSExportInENEncoding).Export(graphs, "Line Profile", "", file, true);
                string[][] rows = Rows(File.ReadAllText(file), ';');
                File.Delete(file);
                Assert.Equal(new[] { "Axis [nm]", "Channel.001/ROI 1 []", "Axis [m]", "Channel.001/ROI 2 []" }, rows[1]);
                // Cells are reparsed in de-DE and reformatted to three significant digits; each
                // graph keeps its own axis column.
                Assert.Equal(new[] { "111", "0,444", "1,07E-07", "0,443" },
                             rows[3].Select(v => double.Parse(v, CultureInfo.CurrentCulture).ToString("G3")).ToArray());
                // Row 16 lies past the end of the shorter profile, so its cells are empty while
                // the longer one reaches 1.5 µm and the value 1.
                Assert.Equal(new[] { "", "", "1,5E-06", "1" },
                             rows[16].Select(v => v == "" ? "" : double.Parse(v, CultureInfo.CurrentCulture).ToString("G3")).ToArray());

                // The UI switch for en-US numbers reaches the exporters.
                QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = true;
                // NormalizeData gives the clipboard copy the file's values, now with decimal
                // points since the switch is on.
                IQuantificationCommandExportImage copy = new QuantificationCommandExportExcelToClipboard { Graphs = graphs, NormalizeData = true };
                Assert.True(copy.Do());
                Assert.Equal(new[] { "111", "0.444", "1.07E-07", "0.443" },
                             Rows(Clipboard.GetText(), '\t')[3].Select(v => double.Parse(v, CultureInfo.InvariantCulture).ToString("G3", CultureInfo.InvariantCulture)).ToArray());
            }));
        }

        [Fact]
        public void AGraphWithoutValuesGetsEmptyCellsOnTheSharedAxis()
        {
            ModuleThread.Run(() =>
            {
                StartAndLineProfileTests.ShowGradient();
                ModuleThread.Host.SelectTool("line");
                ModuleThread.Host.AddROI(EROIType.eLine, new PointF(100.5f, 5.5f), new PointF(120.5f, 5.5f)); // off the image
                ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 5.5f), new PointF(20.5f, 5.5f));
                ModuleThread.Host.Settle();
                ArrayList graphs = ((QuantificationResults)QuanificationLogic.Instance.LineProfileResults.MainQuantResult).Select(new Hashtable(), "Line Profile Graph");
                string file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid() + ".csv");
                // true gives commas; false leaves the values unnormalised, so the raw 40..80
                // appear.
                new ExportExcel2(true).Export(graphs, "Line Profile", "", file, false);
                string[][] rows = Rows(File.ReadAllText(file), ',');
                File.Delete(file);
                // Both graphs share one axis column here, in m.
                Assert.Equal(new[] { "Axis [m]", "Channel.001/ROI 1 []", "Channel.001/ROI 2 []" }, rows[1]);
                // The off-image profile has no values, so its cells stay empty while the other
                // profile runs from 40 to 80.
                Assert.Equal(new[] { "0", "", "40" }, rows[2]);
                Assert.Equal(new[] { "", "80" }, rows[11].Skip(1));
            });
        }

        [Fact]
        public void GraphsAreExportedByChannelByROIAndAllInOneWithTheToolsSelection()
        {
            ModuleThread.Run(() =>
            {
                StartAndLineProfileTests.ShowGradient();
                ModuleThread.Host.SelectTool("histogram");
                // Rectangle (10, 5)-(12, 7) covers x 10, 11 on rows 5 and 6.
                ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(10, 5), new PointF(12, 7));
                ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(10, 5), new PointF(14, 7));
                ModuleThread.Host.Settle();
                ArrayList graphs = ((QuantificationResults)QuanificationLogic.Instance.HistogramResults.MainQuantResult).Select(new Hashtable(), "Histogram Graph");
                // Pixels x 10..11 (ROI 1) and 10..13 (ROI 2) on two rows: 2 pixels of 40, 44 (and 48, 52) each.
                string[][] rows = Export(graphs, EQuantifyDisplaySort.eChannnels, EQuantifyIntensityToolType.eHistogram);
                // Row 0 holds titles and row 1 + b the count of bin b, so row 49 is bin 48: none
                // in ROI 1, the 2 pixels at x 12 in ROI 2.
                Assert.Equal(new[] { "", "Channel.001 ROI 1", "Channel.001 ROI 2", "" }, rows[0]);
                Assert.Equal(new[] { "48", "0", "2", "" }, rows[49]);
                Assert.Equal(new[] { "", "", "", "" }, rows[257]); // after 256 bins, the empty row that ends the loop
                rows = Export(graphs, EQuantifyDisplaySort.eROIs, EQuantifyIntensityToolType.eHistogram);
                // Sorted by ROI, the title names ROI 1 while the data rows still hold both graphs'
                // counts.
                Assert.Equal(new[] { "", "ROI 1 Channel.001", "" }, rows[0]);
                Assert.Equal(new[] { "48", "0", "2", "" }, rows[49]);
                rows = Export(graphs, EQuantifyDisplaySort.eAll, EQuantifyIntensityToolType.eHistogram);
                // All in one gives each graph its own axis column.
                Assert.Equal(new[] { "", "ROI 1 Channel.001", "", "ROI 2 Channel.001", "" }, rows[0]);
                Assert.Equal(new[] { "48", "0", "48", "2", "" }, rows[49]);
                // Two ROIs are selected but only one graph is given.
                Assert.ThrowsAny<Exception>(() => Export(new ArrayList { graphs[0] }, EQuantifyDisplaySort.eAll, EQuantifyIntensityToolType.eHistogram));

                // The second profile is shorter than the first.
                rows = Export(LineProfiles(15.5f, 13.5f).Select(new Hashtable(), "Line Profile Graph"), EQuantifyDisplaySort.eROIs, EQuantifyIntensityToolType.eLineProfile);
                // Row 5 is the fifth value row, past the end of the shorter profile, and its cells
                // after the second are empty.
                Assert.Equal(new[] { "", "" }, rows[5].Skip(2));
                Assert.Equal(7, rows.Length); // title, 5 values, end of text
            });
        }

        [Fact]
        public void TablesAreWrittenInTheCultureOfTheEncoding()
        {
            ModuleThread.Run(() => InGermanCulture(() =>
            {
                ArrayList tables = LineProfiles(20.5f, 25.5f).Select(new Hashtable(), "Line Profile Table");
                string file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid() + ".csv");
                // Switch off: semicolons and decimal commas from the de-DE culture.
                new ExportExcel(ParameterSafe_QuantificationExport.Instance.CVSExportInENEncoding).ExportTables(tables, file);
                string[][] rows = Rows(File.ReadAllText(file), ';');
                File.Delete(file);
                Assert.Equal(new[] { "", "Channel.001/ROI 1", "Channel.001/ROI 2", "Unit", "" }, rows[0]);
                // The longer second profile has the larger variance; only the leading digits are
                // compared.
                Assert.Contains(rows, r => r[0] == "Variance" && r[1].StartsWith("181,06") && r[2].StartsWith("367,34"));

                QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = true;
                // With the switch on the same variances come out tab-separated with decimal
                // points, five cells per row.
                Assert.True(new QuantificationCommandTableExportExcelToClipboard { Tables = tables }.Do());
                Assert.Contains(Rows(Clipboard.GetText(), '\t'), r => r.Length == 5 && r[0] == "Variance" && r[1].StartsWith("181.06") && r[2].StartsWith("367.34"));
            }));
        }

        [Fact]
        public void AFailedExportIsReportedWithTheLocalizedHeaderAndDoReturnsFalse()
        {
            ModuleThread.Run(() =>
            {
                TextWriter console = Console.Out;
                StringWriter messages = new StringWriter();
                // Messages are written to the console here, so Console.Out is captured to read
                // them.
                Console.SetOut(messages);
                try
                {
                    IQuantificationCommandExportImage copy = new QuantificationCommandExportExcelToClipboard { Graphs = null };
                    // Null graphs make the copy fail, and Do reports it by returning false.
                    Assert.False(copy.Do());
                }
                finally { Console.SetOut(console); }
                // Read after the console is restored; the message carries the localized header and
                // a Details section.
                Assert.Contains("message (Error): Error: The data could not be copied to the clipboard.\r\n\r\nDetails:\r\n", messages.ToString());
            });
        }

        [Fact]
        public void ExportSettingsAreStoredAndReloaded()
        {
            ModuleThread.Run(() =>
            {
                ParameterSafe_QuantificationExport safe = ParameterSafe_QuantificationExport.Instance;
                string folder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid());
                // The folder has to exist for Load to keep it; deleting it later shows the
                // fallback.
                Directory.CreateDirectory(folder);
                safe.LastSaveFile = folder;
                QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = true;
                safe.Store();
                // Reset returns the defaults without touching what was stored, so the switch reads
                // false until Load.
                safe.Reset();
                Assert.False(QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value);

                safe.Load();
                Assert.Equal(folder, safe.LastSaveFile);
                Assert.True(QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value);

                Directory.Delete(folder);
                safe.Load();
                // With the stored folder gone, Load falls back to the default save path.
                Assert.Equal(AppEnvironment.GetDefaultSavePath(), safe.LastSaveFile);
                safe.Reset();
                // Storing the defaults keeps these settings from reaching later tests.
                safe.Store();
            });
        }
    }
}
