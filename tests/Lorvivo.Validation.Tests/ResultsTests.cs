/*
 * Reloads detailed and diagnostic results files, and runs the Engine without a PackageManager over
 * data that has no UKPRN, no RECID, or broken XML. Each of those runs returns false, and the tests
 * check what the results still record.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Events;
using Xunit;

namespace Lorvivo.Validation.Tests
{
    public class ResultsTests
    {
        [Fact]
        public void DetailedResultsReloadIssuesFilteredByIdAndDescription()
        {
            var file = TestFiles.DetailedResultsFile();

            var issues = new List<ValidationIssueDto>();
            DetailedResults.LoadValidationIssueFromFile("A", "Entry date < birth date, \"check\"", issues, file);

            Assert.Equal(new long[] { 1, 2 }, issues.Select(i => i.Position));
            Assert.Equal("Error", issues[1].Severity);
            Assert.Equal("https://manual.example/A", issues[1].ManualLink);
            Assert.Equal("Student.SID S2, Line 14, Position 3", issues[1].Location.ToString());

            issues.Clear();
            // A null id and a null description select all four issues, in file order.
            DetailedResults.LoadValidationIssueFromFile(null, null, issues, file);
            Assert.Equal(new[] { "A", "A", "A", "B" }, issues.Select(i => i.Id));
        }

        [Fact]
        public void DetailedResultsReloadIntoSummaryRowsAndRunDetails()
        {
            var summary = new SummaryResult();
            DetailedResults.LoadFromFile(summary, TestFiles.DetailedResultsFile());

            // Rows group by id and description. Rule A splits into 2 Error issues, both remaining,
            // and 1 Warning, which is tolerated, and B's single Warning is tolerated too.
            var rows = summary.Issues.Select(i => $"{i.Id}|{i.ShortDescription}|{i.Count}|{i.ToleratedIssues}|{i.RemainingIssues}");
            Assert.Equal(new[] { "A|Entry date < birth date, \"check\"|2|0|2", "A|Other text|1|1|0", "B|Unknown domicile|1|1|0" }, rows);
            Assert.Equal("Student.SID", summary.KeyFieldsFound);
            // These are the run details that DetailedResultsFile writes after the issues.
            Assert.Equal("data.xml", summary.Filename);
            Assert.Equal("00:00:05", summary.ProcessingDuration);
            Assert.Equal("2526", summary.RecId);
            Assert.Equal("C2526", summary.CollectionId);
        }

        [Fact]
        public void DiagnosticResultsReloadTheRunOfAFileWithoutUkprn()
        {
            var folder = TestFiles.NewFolder();
            var data = Path.Combine(folder, "no-ukprn.xml");
            // RECID is present but there is no UKPRN, and the run still yields collection C2526
            // for record 2526.
            File.WriteAllText(data, "<Provider><Header><RECID>2526</RECID></Header></Provider>");

            bool result;
            using (var session = new SessionResults(folder))
            using (var stream = File.OpenRead(data))
            {
                result = new Engine(null, session).Execute(stream);
                // The Duration event goes into the still-open session after Execute, and it must
                // come back from diagnosticResults.xml.
                session.DiagnosticResult.WriteEvent(this, new RuleDiagnosticEvent { Id = "Duration", Action = new XElement("Duration", "00:01:02") });
            }

            DiagnosticResults.LoadFromFile(out var dataFile, out var duration, out var collectionId, out var recId, Path.Combine(folder, "diagnosticResults.xml"));
            Assert.False(result);
            Assert.Equal(data, dataFile);
            Assert.Equal("00:01:02", duration);
            Assert.Equal("C2526", collectionId);
            Assert.Equal("2526", recId);
        }

        [Fact]
        public void ExecuteOnDataWithoutRecIdReportsTheMissingElement()
        {
            var folder = TestFiles.NewFolder();
            bool result;
            using (var session = new SessionResults(folder))
            using (var stream = File.OpenRead(TestFiles.Data("no-recid.xml")))
            {
                result = new Engine(null, session).Execute(stream);
                var issue = ((SummaryResult)session.SummaryResult).Issues.Single();
                Assert.Equal("Unable to find the RECID. This is not a well formed XML file", issue.Id);
                Assert.Equal("RECID has not been found", issue.Description);
                Assert.Equal(1, issue.RemainingIssues);
            }

            Assert.False(result);
            var issues = new List<ValidationIssueDto>();
            DetailedResults.LoadValidationIssueFromFile(null, null, issues, Path.Combine(folder, "detailedResults.xml"));
            Assert.Equal("Line 1, Position 1", issues.Single().Location.ToString());
        }

        [Fact]
        public void ExecuteOnMalformedDataReportsWhereTheXmlBreaks()
        {
            using (var session = new SessionResults(TestFiles.NewFolder()))
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<Provider>\n<Header><RECID>2526</Header>")))
            {
                Assert.False(new Engine(null, session).Execute(stream));
                var issue = ((SummaryResult)session.SummaryResult).Issues.First();
                Assert.Equal("Unable to find the RECID. This is not a well formed XML file", issue.Id);
                Assert.Contains("RECID", issue.Description);
            }
        }
    }
}
