/*
 * Writes the filtered detail issues as delimited text with one header row. It reloads the issues
 * from the results file and builds one row dictionary per issue, keyed by column name. Columns are
 * collected as the rows are built, and nothing is written until all rows are ready.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Lorvivo.Validation.Common.Reports
{
    /// <summary>
    /// Writes the detail results as text, one row an issue, with the key fields and then the
    /// other location values in columns of their own.
    /// </summary>
    public class TabSeparatedReportWriter : ReportWriterBase
    {
        private readonly ObservableCollection<ValidationIssueDto> _detailedIssues;

        /// <summary>
        /// Protected and writable, so a derived writer can use another separator with the same row
        /// and quoting logic.
        /// </summary>
        protected char Separator = '\t';

        public TabSeparatedReportWriter(ObservableCollection<ValidationIssueDto> detailedIssues, List<string> keyFields)
        {
            _detailedIssues = detailedIssues;
            KeyFields = keyFields;
        }

        /// <summary>
        /// Like the Excel writer, reloads the issues from the results file, "detailedResults.xml"
        /// when none is named.
        /// </summary>
        public override void Save(Stream stream, string resultFileName = null)
        {
            // The collection passed in is emptied and refilled here, so the caller sees the
            // reloaded issues.
            _detailedIssues.Clear();
            DetailedResults.LoadValidationIssueFromFile(null, null, _detailedIssues,
                string.IsNullOrWhiteSpace(resultFileName) ? "detailedResults.xml" : resultFileName);

            // The columns are these three fixed ones, then the key fields in the order given, then
            // each other location name in the order it is first met.
            var headers = new List<string> { "Level", "Rule number", "Rule description" };
            headers.AddRange(KeyFields);
            var rows = new List<Dictionary<string, string>>();
            foreach (var issue in _detailedIssues.Where(i => i != null && IncludedInFilter(i)))
            {
                var row = new Dictionary<string, string>
                {
                    ["Level"] = issue.Severity,
                    ["Rule number"] = issue.Id,
                    ["Rule description"] = issue.Description
                };
                var locationValues = XmlDeserializeLocationValues(issue.Location.Data);
                foreach (var keyFieldValue in ExtractKeyFields(locationValues))
                {
                    row[keyFieldValue.Key] = keyFieldValue.Value;
                }
                // Location values are written after the key fields, so a location value of the
                // same name replaces the extracted key field.
                foreach (var locationValue in locationValues)
                {
                    if (!headers.Contains(locationValue.Key)) headers.Add(locationValue.Key);
                    row[locationValue.Key] = locationValue.Value;
                }
                // Rows are held until every issue has been seen, because a later issue can add
                // columns; if only the second issue has a data value, the first row gets an empty
                // data cell.
                rows.Add(row);
            }

            // The stream is left open for the caller.
            using (var writer = new StreamWriter(stream, Encoding.UTF8, 4096, true))
            {
                WriteRow(writer, headers);
                foreach (var row in rows)
                {
                    WriteRow(writer, headers.Select(h => row.TryGetValue(h, out var value) ? value : ""));
                }
            }
        }

        private void WriteRow(TextWriter writer, IEnumerable<string> fields)
        {
            writer.WriteLine(string.Join(Separator.ToString(), fields.Select(Quote)));
        }

        private string Quote(string field)
        {
            // A field is quoted only when it holds the separator, a quote or a line break, and
            // inner quotes are doubled, so a"b becomes "a""b"; null passes through and string.Join
            // writes it as empty.
            if (field == null || field.IndexOfAny(new[] { Separator, '"', '\r', '\n' }) < 0) return field;

            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
