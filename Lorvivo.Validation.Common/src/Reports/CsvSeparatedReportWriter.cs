/*
 * Produces comma-separated reports by inheriting the tab-separated writer and setting its
 * Separator to a comma once the base constructor has run.
 */
using System.Collections.ObjectModel;

namespace Lorvivo.Validation.Common.Reports
{
    public class CsvSeparatedReportWriter : TabSeparatedReportWriter
    {
        public CsvSeparatedReportWriter(ObservableCollection<ValidationIssueDto> detailedIssues, System.Collections.Generic.List<string> keyFields)
            : base(detailedIssues, keyFields)
        {
            Separator = ',';
        }
    }
}
