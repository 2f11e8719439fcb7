/*
 * Builds an Excel workbook of validation results with ClosedXML: an optional summary sheet, a wide
 * detail sheet, and a pivot table fed by a hidden data sheet. Save reloads the detailed issues
 * into the shared collection before any detail sheet is written. Each sheet writer resets the
 * shared _headers and _columnWidths lists, which then map header names to 1-based columns and
 * track each column's widest value. The pivot step reads _headers as the hidden data sheet left
 * them, so it relies on that sheet being written just before it. Issue filtering and key-field
 * matching come from ReportWriterBase.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Lorvivo.Validation.Common.Annotations;

namespace Lorvivo.Validation.Common.Reports
{
    public class ExcelReportWriter : ReportWriterBase
    {
        /// <summary>
        /// Null when no summary was supplied; Save then leaves out the summary sheet.
        /// </summary>
        private readonly ObservableCollection<SummaryIssueDto> _summaryIssues;
        /// <summary>
        /// Shared with the caller; Save clears and refills it, so its contents at construction are
        /// not what gets written.
        /// </summary>
        private readonly ObservableCollection<ValidationIssueDto> _detailedIssues;

        /// <summary>
        /// Header names of the sheet being written, in column order; a name's index plus one is its
        /// column number.
        /// </summary>
        private readonly List<string> _headers = new List<string>();
        /// <summary>
        /// Width recorded per column of the current sheet, filled lazily by SetColumnWidth and
        /// cleared at the start of each sheet.
        /// </summary>
        private readonly List<double?> _columnWidths = new List<double?>();

        public ExcelReportWriter([CanBeNull] ObservableCollection<SummaryIssueDto> summaryIssues,
                                 ObservableCollection<ValidationIssueDto> detailedIssues,
                                 List<string> keyFields)
        {
            _summaryIssues = summaryIssues;
            _detailedIssues = detailedIssues;
            KeyFields = keyFields;
        }

        /// <summary>
        /// Writes the result to a Excel file stream 
        /// </summary>
        /// <param name="stream"></param>
        public override void Save(Stream stream, string resultFileName = null)
        {
            using (var wb = new XLWorkbook())
            {
                if (_summaryIssues != null)
                {
                    WriteSummarySheet(wb);
                }

                // Clearing first means the detail sheets show only what the load call puts into
                // the collection; a blank or whitespace resultFileName falls back to
                // detailedResults.xml.
                _detailedIssues.Clear();
                if (string.IsNullOrWhiteSpace(resultFileName))
                {
                    DetailedResults.LoadValidationIssueFromFile(null, null, _detailedIssues, "detailedResults.xml");
                }
                else
                {
                    DetailedResults.LoadValidationIssueFromFile(null, null, _detailedIssues, resultFileName);
                }
                WriteWideDetailSheet(wb);

                // Writes the hidden data sheet and then the pivot over it; each sheet resets the
                // shared header and width lists, so sheets do not inherit each other's columns.
                WritePivotSheet(wb);

                wb.SaveAs(stream);
            }
        }

        private void WriteSummarySheet(XLWorkbook workbook)
        {
            _columnWidths.Clear();
            var worksheet = workbook.AddWorksheet("Summary results");
            _headers.Clear();

            AddHeaderIfNeeded(worksheet, "ID");
            AddHeaderIfNeeded(worksheet, "Quality issues");
            AddHeaderIfNeeded(worksheet, "Issues in tolerance");
            AddHeaderIfNeeded(worksheet, "Remaining issues");

            AddHeaderIfNeeded(worksheet, "Description");

            for (var row = 0; row < _summaryIssues.Count; row++)
            {
                var issue = _summaryIssues[row];
                if (issue == null) continue;

                // Row 1 holds headers, so entry 0 lands on row 2; a null entry was skipped above
                // but keeps its row, which stays blank.
                var cellRow = 2 + row;
                // Only the ID column is widened to fit values; the other columns keep the width
                // set from their header text.
                SetColumnWidth(worksheet, 1, issue.Id);
                worksheet.Cell(cellRow, 1).Value = issue.Id;
                worksheet.Cell(cellRow, 2).Value = issue.Count;
                worksheet.Cell(cellRow, 3).Value = issue.ToleratedIssues;
                worksheet.Cell(cellRow, 4).Value = issue.RemainingIssues;
                worksheet.Cell(cellRow, 5).SetValue(issue.ShortDescription).SetDataType(XLDataType.Text);
                worksheet.Row(cellRow).AdjustToContents();
            }
            worksheet.RangeUsed().SetAutoFilter();
        }

        /// <summary>
        /// Widens a column to fit a value but never narrows it: width is 1.5 per character, capped
        /// at 100, so an 11-character value asks for 16.5 and an 80-character one for 100. A null
        /// value asks for 0 and changes nothing.
        /// </summary>
        private void SetColumnWidth(IXLWorksheet worksheet, int cellColumn, string value)
        {
            var width = (value?.Length ?? 0) * 1.5;
            if (width > 100.0) width = 100.0;

            // Records the current width of every column up to this one, so the new width is
            // compared against what the column already has.
            while (_columnWidths.Count < cellColumn)
            {
                _columnWidths.Add(worksheet.Column(_columnWidths.Count + 1).Width);
            }
            var currentWidth = _columnWidths[cellColumn - 1];
            if (currentWidth < width)
            {
                worksheet.Column(cellColumn).Width = width;
                _columnWidths[cellColumn - 1] = width;
            }
        }

        /// <summary>
        /// Columns are Level, Rule number and Rule description, then the configured key fields,
        /// then one column per distinct location name in the order first met across issues.
        /// </summary>
        private void WriteWideDetailSheet(XLWorkbook workbook)
        {
            _columnWidths.Clear();
            var worksheet = workbook.AddWorksheet("Detail results");

            WriteWideHeader(worksheet);

            var skippedLines = 0;
            for (var row = 0; row < _detailedIssues.Count; row++)
            {
                var issue = _detailedIssues[row];
                if (issue == null) continue;

                if (!IncludedInFilter(issue))
                {
                    skippedLines++;
                    continue;
                }
                // Filtered-out issues close up the gap while null ones leave a blank row: with
                // issue 1 filtered out, issue 2 goes to row 2 + 2 - 1 = 3.
                var cellRow = 2 + row - skippedLines;

                SetColumnWidth(worksheet, 1, issue.Severity);
                worksheet.Cell(cellRow, 1).Value = issue.Severity;
                worksheet.Cell(cellRow, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

                SetColumnWidth(worksheet, 2, issue.Id);
                worksheet.Cell(cellRow, 2).Value = issue.Id;
                worksheet.Cell(cellRow, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

                worksheet.Cell(cellRow, 3).SetValue(issue.Description).SetDataType(XLDataType.Text);
                worksheet.Cell(cellRow, 3).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

                var locationValues = XmlDeserializeLocationValues(issue.Location.Data);

                // ExtractKeyFields removes the matched key entries from locationValues, so the
                // loop further down writes only the location values that are not key fields.
                var keyFieldValues = ExtractKeyFields(locationValues);
                foreach (var keyField in KeyFields)
                {
                    AddHeaderIfNeeded(worksheet, keyField);

                    var cellColumn = _headers.IndexOf(keyField) + 1;

                    // An issue without a value for this key field gets a default pair whose Value
                    // is null, and SetColumnWidth treats that as width 0.
                    var keyFieldValue = keyFieldValues.FirstOrDefault(k => k.Key == keyField);
                    SetColumnWidth(worksheet, cellColumn, keyFieldValue.Value);
                    worksheet.Cell(cellRow, cellColumn).SetValue(keyFieldValue.Value).SetDataType(XLDataType.Text);
                    worksheet.Cell(cellRow, cellColumn).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                }

                // A location name not seen before appends a new header at the right, so later rows
                // can fill columns that earlier rows left empty.
                foreach (var locationValue in locationValues)
                {
                    AddHeaderIfNeeded(worksheet, locationValue.Key);

                    var locationColumn = _headers.IndexOf(locationValue.Key) + 1;
                    SetColumnWidth(worksheet, locationColumn, locationValue.Value);
                    worksheet.Cell(cellRow, locationColumn).SetValue(locationValue.Value).SetDataType(XLDataType.Text);
                }
            }
            // Set after the loop so the filter covers the fully grown header row and every written
            // row.
            worksheet.RangeUsed().SetAutoFilter();

            // And a max width and wrapping for the error messages 
            worksheet.Column(3).Width = 100;
            worksheet.Column(3).Style.Alignment.WrapText = true;
        }

        /// <summary>
        /// Puts the three fixed columns and every key field first, so key fields keep fixed
        /// positions from column 4 whatever order location values arrive in.
        /// </summary>
        private void WriteWideHeader(IXLWorksheet worksheet)
        {
            _headers.Clear();

            AddHeaderIfNeeded(worksheet, "Level");
            AddHeaderIfNeeded(worksheet, "Rule number");
            AddHeaderIfNeeded(worksheet, "Rule description");

            foreach (var keyField in KeyFields)
            {
                AddHeaderIfNeeded(worksheet, keyField);
            }
        }

        /// <summary>
        /// Uses the same data as the detail results and uses it to create a pivot table sheet
        /// </summary>
        /// <param name="workbook"></param>
        private void WritePivotSheet(XLWorkbook workbook)
        {
            var excelLookupDataRange = WritePivotDataSheet(workbook);

            // Groups by the first configured key field, or with none configured by the hidden
            // sheet's fourth header, which is then the first location name met; with neither, no
            // pivot sheet is added though the hidden data sheet stays in the workbook.
            var keyField = KeyFields.FirstOrDefault();
            if (keyField == null && _headers.Count > 3)
            {
                keyField = _headers[3]; // not great this, uses features from the default report setting (control file).
            }
            if (keyField == null)
            {
                return;
            }

            var pivotWorksheet = workbook.Worksheets.Add("Detail results (pivot)");
            var pivotTable = pivotWorksheet.PivotTables.AddNew("Detail results (pivot)", pivotWorksheet.Cell(1, 1), excelLookupDataRange);

            // Groups first by key-field value, then by rule number within it.
            pivotTable.RowLabels.Add(keyField);
            pivotTable.RowLabels.Add("Rule number");

            // Counts entries in the first column, which holds a row index for every included
            // issue, giving the number of issues per group.
            pivotTable.Values.Add(_headers[0]).SetSummaryFormula(XLPivotSummary.Count);

            pivotWorksheet.Column(1).Width = 60;
            pivotWorksheet.Column(2).Width = 20;
        }

        /// <summary>
        /// Writes the detail results to a sheet opened up for the look up part of the result pivot table
        /// spreadsheet
        /// </summary>
        /// <param name="workbook"></param>
        /// <returns>An excel lookup range that does not include any empty rows from excluded lines</returns>
        private IXLRange WritePivotDataSheet(XLWorkbook workbook)
        {
            _columnWidths.Clear();
            var worksheet = workbook.AddWorksheet("Detail results for pivot");
            WritePivotDataHeader(worksheet);

            // Filtered rows are closed up exactly as on the wide detail sheet, so the range
            // returned below can end at the last included row.
            var skippedLines = 0;
            for (var row = 0; row < _detailedIssues.Count; row++)
            {
                var issue = _detailedIssues[row];
                if (issue == null) continue;

                if (!IncludedInFilter(issue))
                {
                    skippedLines++;
                    continue;
                }

                var cellRow = 2 + row - skippedLines;

                worksheet.Cell(cellRow, 1).SetValue(row); // fill it in with something - allows each to be counted later, row is a quick way of ensuring the row is computed as distinct unit
                worksheet.Cell(cellRow, 2).SetValue(issue.Severity);
                worksheet.Cell(cellRow, 3).SetValue(issue.Id);

                var locationValues = XmlDeserializeLocationValues(issue.Location.Data);

                var keyFieldValues = ExtractKeyFields(locationValues);
                foreach (var keyField in KeyFields)
                {
                    AddHeaderIfNeeded(worksheet, keyField);

                    var cellColumn = _headers.IndexOf(keyField) + 1;

                    var keyFieldValue = keyFieldValues.FirstOrDefault(k => k.Key == keyField);
                    worksheet.Cell(cellRow, cellColumn).SetValue(keyFieldValue.Value).SetDataType(XLDataType.Text);
                }

                foreach (var locationValue in locationValues)
                {
                    var locationKey = locationValue.Key;

                    // Remove Schema data field
                    if (!issue.Id.StartsWith("Schema error") || locationKey != "data")
                    {
                        AddHeaderIfNeeded(worksheet, locationKey);

                        var locationColumn = _headers.IndexOf(locationKey) + 1;
                        worksheet.Cell(cellRow, locationColumn).SetValue(locationValue.Value).SetDataType(XLDataType.Text);
                    }
                }
            }

            worksheet.Hide(); // hide as for pivot tables
            // The range covers only the header, the three fixed columns and the key columns, or
            // with no key fields the first location column, which the pivot then groups by.
            // Other location columns are not included, and null issues still take rows inside it.
            return worksheet.Range(1, 1, _detailedIssues.Count + 1 - skippedLines, Math.Max(KeyFields.Count, 1) + 3); // need to take into account filters using skipped rows
        }

        /// <summary>
        /// Column 1 is a filler to count, followed by Level, Rule number and the key fields; the
        /// pivot finds its row labels and value field by these header names.
        /// </summary>
        private void WritePivotDataHeader(IXLWorksheet worksheet)
        {
            _headers.Clear();

            AddHeaderIfNeeded(worksheet, "Count of quality issues"); // need a dummy value to count
            AddHeaderIfNeeded(worksheet, "Level");
            AddHeaderIfNeeded(worksheet, "Rule number");

            foreach (var keyField in KeyFields)
            {
                AddHeaderIfNeeded(worksheet, keyField);
            }
        }

        /// <summary>
        /// Does nothing for a name already present, so duplicate key fields or location names share
        /// one column; otherwise the name goes into the next free column of row 1 in bold and
        /// widens that column to fit it.
        /// </summary>
        private void AddHeaderIfNeeded(IXLWorksheet worksheet, string header)
        {
            if (_headers.Contains(header)) return;
            _headers.Add(header);
            var cellColumn = _headers.Count;
            SetColumnWidth(worksheet, cellColumn, header);
            worksheet.Cell(1, _headers.Count).Value = header;
            worksheet.Cell(1, _headers.Count).Style.Font.Bold = true;
        }
    }
}
