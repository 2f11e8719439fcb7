using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Lorvivo.Validation.Common.Reports
{
    /// <summary>
    /// The report types the save dialog offers, in the order of its filter, and their writers.
    /// </summary>
    public static class ReportWriterFactory
    {
        public static IEnumerable<string> ReportTypes { get; } = new[] { "Excel workbook.xlsx", "Comma separated.csv", "Tab separated.txt" };

        /// <summary>
        /// "Excel workbook (*.xlsx)|*.xlsx|..." for the save dialog.
        /// </summary>
        public static string ReportFilters => string.Join("|", ReportTypes.Select(t =>
            $"{Path.GetFileNameWithoutExtension(t)} (*{Path.GetExtension(t)})|*{Path.GetExtension(t)}"));

        /// <summary>
        /// The filter index counts from 1, as the save dialog does.
        /// </summary>
        public static ReportWriterBase Create(int filterIndex, ObservableCollection<ValidationIssueDto> detailedIssues, List<string> keyFields, ObservableCollection<SummaryIssueDto> summaryIssues)
        {
            switch (filterIndex)
            {
                case 1:
                    return new ExcelReportWriter(summaryIssues, detailedIssues, keyFields);
                case 2:
                    return new CsvSeparatedReportWriter(detailedIssues, keyFields);
                case 3:
                    return new TabSeparatedReportWriter(detailedIssues, keyFields);
                default:
                    throw new ArgumentOutOfRangeException(nameof(filterIndex), filterIndex, "No report type has this filter index");
            }
        }
    }
}
