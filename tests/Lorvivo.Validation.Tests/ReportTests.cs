/*
 * Tests the Excel, CSV and tab report writers and the factory that picks one of them, all reading
 * the four-issue file that TestFiles.DetailedResultsFile writes. Excel output is reopened with
 * ClosedXML, and text output is split into lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Reports;
using Xunit;

namespace Lorvivo.Validation.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Writes to memory and reads the bytes back as text. Empty entries are dropped, so a
        /// trailing newline adds no line, and the output only splits into lines if the writer ends
        /// them with Environment.NewLine.
        /// </summary>
        private static string[] Save(ReportWriterBase writer, string file)
        {
            using (var stream = new MemoryStream())
            {
                writer.Save(stream, file);
                return new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void ExcelReportHasSummaryDetailAndPivotSheets()
        {
            var summary = new SummaryResult();
            var file = TestFiles.DetailedResultsFile();
            DetailedResults.LoadFromFile(summary, file);

            var stream = new MemoryStream();
            // The summary rows come from the same file, so row 2 is the first summary row: rule A,
            // with its count of 2 in column 4.
            new ExcelReportWriter(summary.Issues, new ObservableCollection<ValidationIssueDto>(), new List<string> { "Student.SID" }).Save(stream, file);

            var workbook = new XLWorkbook(new MemoryStream(stream.ToArray()));
            var summarySheet = workbook.Worksheet("Summary results");
            Assert.Equal("A", summarySheet.Cell(2, 1).GetString());
            Assert.Equal(2, summarySheet.Cell(2, 4).GetValue<int>());
            var detail = workbook.Worksheet("Detail results");
            Assert.Equal(new[] { "Level", "Rule number", "Rule description", "Student.SID", "Line", "Position" },
                detail.Row(1).CellsUsed().Select(c => c.GetString()));
            Assert.Equal(new[] { "Warning", "B", "Unknown domicile", "S1", "9", "3" }, detail.Row(5).CellsUsed().Select(c => c.GetString()));
            Assert.True(workbook.Worksheets.Contains("Detail results (pivot)"));
        }

        [Fact]
        public void ExcelPivotWithoutKeyFieldsGroupsByTheFirstLocationColumn()
        {
            var stream = new MemoryStream();
            // With no summary issues and no key fields, the pivot data sheet still shows
            // Student.SID in column 4, taken from the issues' locations.
            new ExcelReportWriter(null, new ObservableCollection<ValidationIssueDto>(), new List<string>()).Save(stream, TestFiles.DetailedResultsFile());

            var workbook = new XLWorkbook(new MemoryStream(stream.ToArray()));
            Assert.Equal("Student.SID", workbook.Worksheet("Detail results for pivot").Cell(1, 4).GetString());
            Assert.True(workbook.Worksheets.Contains("Detail results (pivot)"));
        }

        [Fact]
        public void CsvReportQuotesFieldsThatNeedIt()
        {
            var lines = Save(new CsvSeparatedReportWriter(new ObservableCollection<ValidationIssueDto>(), new List<string> { "Student.SID" }), TestFiles.DetailedResultsFile());

            Assert.Equal("Level,Rule number,Rule description,Student.SID,Line,Position", lines[0]);
            // The description holds a comma and quotes, so the field is quoted and each inner
            // quote doubled. The 5 lines are the header and the four issues.
            Assert.Equal("Error,A,\"Entry date < birth date, \"\"check\"\"\",S1,8,3", lines[1]);
            Assert.Equal(5, lines.Length);
        }

        [Fact]
        public void TabReportKeepsOnlyTheFilteredRules()
        {
            // The key field list is empty, yet the header still has Student.SID. FilterIdList
            // keeps only rule B's single issue.
            var writer = new TabSeparatedReportWriter(new ObservableCollection<ValidationIssueDto>(), new List<string>()) { FilterIdList = new List<string> { "B" } };
            var lines = Save(writer, TestFiles.DetailedResultsFile());

            Assert.Equal(new[] { "Level\tRule number\tRule description\tStudent.SID\tLine\tPosition", "Warning\tB\tUnknown domicile\tS1\t9\t3" }, lines);
        }

        [Fact]
        public void FactoryGivesTheWriterOfTheDialogFilter()
        {
            var issues = new ObservableCollection<ValidationIssueDto>();
            var keyFields = new List<string>();

            Assert.Equal("Excel workbook (*.xlsx)|*.xlsx|Comma separated (*.csv)|*.csv|Tab separated (*.txt)|*.txt", ReportWriterFactory.ReportFilters);
            // The indices are 1-based in the order of ReportFilters, as a file dialog's
            // FilterIndex is, and 4 has no entry and throws.
            Assert.IsType<ExcelReportWriter>(ReportWriterFactory.Create(1, issues, keyFields, null));
            Assert.IsType<CsvSeparatedReportWriter>(ReportWriterFactory.Create(2, issues, keyFields, null));
            Assert.IsType<TabSeparatedReportWriter>(ReportWriterFactory.Create(3, issues, keyFields, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => ReportWriterFactory.Create(4, issues, keyFields, null));
        }
    }
}
