/*
 * Runs the Engine over data/sample.xml with rules package C2526 installed from the stub feed into
 * a per-test folder, then compares the in-memory summary with the results files the session leaves
 * there. Execute gives each run a fresh PackageManager and SessionResults and captures the
 * provider name through the Engine's callback. Rows and Diagnostic turn the summary and
 * diagnosticResults.xml into strings to compare. Other tests call PackageManager, ValidatorFactory
 * or the Engine directly, with packages installed under the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Events;
using Xunit;

namespace Lorvivo.Validation.Tests
{
    /// <summary>
    /// Runs the sample data through the Engine with the rules package C2526 from the folder feed
    /// that the SampleRules stand-in builds.
    /// </summary>
    public class EndToEndTests
    {
        /// <summary>
        /// These ids must equal the ones SampleChecker reports, since the expected rows compare
        /// them as text.
        /// </summary>
        private const string EntryDateRule = "R.2526.Student.ENTRYDTE.01";
        private const string DomicileRule = "R.2526.Student.DOMICILE.01";
        private const string UkprnRule = "R.2526.Header.UKPRN.01";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temp folder
        /// for installed packages and result files.
        /// </summary>
        private readonly string _folder = TestFiles.NewFolder();
        /// <summary>
        /// Set only by the SetProviderName callback that Execute gives the Engine, and stays null
        /// in tests that build the Engine without it.
        /// </summary>
        private string _providerName;

        private class Listener : IValidationListener
        {
            public readonly List<EventArgs> Events = new List<EventArgs>();

            public void WriteEvent(object sender, EventArgs e)
            {
                Events.Add(e);
            }
        }

        /// <summary>
        /// The local repository is a subfolder of _folder ("packages" by default) and the source
        /// defaults to the stub feed. The third argument is null here, while
        /// PackageSourcesAndTheInstalledCopy passes the feed there.
        /// </summary>
        private PackageManager Manager(string source = null, string localRepository = "packages")
        {
            return new PackageManager(Path.Combine(_folder, localRepository), source ?? TestFiles.Feed, null);
        }

        private SummaryResult Execute(string ukprn = null, Package package = null, CancellationToken? token = null)
        {
            using (var session = new SessionResults(_folder))
            using (var stream = File.OpenRead(TestFiles.Data("sample.xml")))
            {
                new Engine(Manager(), session) { SetProviderName = name => _providerName = name }.Execute(stream, token, package, ukprn);
                return (SummaryResult)session.SummaryResult;
            }
        }

        /// <summary>
        /// One string per summary row, as "Id|Count|Tolerated|Remaining". In the sample run the
        /// Warning rule DOMICILE gives "|1|1|0" and the Error rows give "|1|0|1".
        /// </summary>
        private static string[] Rows(SummaryResult summary)
        {
            return summary.Issues.Select(i => $"{i.Id}|{i.Count}|{i.ToleratedIssues}|{i.RemainingIssues}").ToArray();
        }

        /// <summary>
        /// Picks the one Event whose id matches and returns the one child of its Action as
        /// unformatted XML. Single throws on none or several, so a missing or repeated diagnostic
        /// fails the test.
        /// </summary>
        private string Diagnostic(string id)
        {
            return XDocument.Load(Path.Combine(_folder, "diagnosticResults.xml")).Descendants("Event")
                .Single(e => e.AttributeValue("id") == id).Element("Action").Elements().Single().ToString(SaveOptions.DisableFormatting);
        }

        [Fact]
        public void ExecuteReportsEachBrokenRuleOfTheSample()
        {
            var summary = Execute();

            Assert.Equal(new[] { "Schema error|1|0|1", EntryDateRule + "|1|0|1", DomicileRule + "|1|1|0" }, Rows(summary));
            Assert.Contains("BIRTHDTE", summary.Issues[0].Description);
            Assert.Equal("https://rules.example/DataValidation/Manual/" + EntryDateRule, summary.Issues[1].ManualLink);
            Assert.Equal("Student.SID", summary.KeyFieldsFound);
            Assert.Equal("Lorvivo Sample College", _providerName);
            // The diagnostics record the feed's full path, that it was reachable, the installed
            // package name and version, the file's UKPRN and the collection for record 2526.
            Assert.Equal("<RulePackageDetails uri=\"" + TestFiles.Feed + "\" repositoryAvailable=\"true\" name=\"C2526 1.0.0\" />", Diagnostic("RulesRepository"));
            Assert.Equal("<ukprn>10000001</ukprn>", Diagnostic("UKPRN"));
            Assert.Equal("<id record=\"2526\" collection=\"C2526\" />", Diagnostic("CollectionId"));

            // Reloading detailedResults.xml into a fresh summary must rebuild the same rows and
            // key fields as the live run.
            var reloaded = new SummaryResult();
            DetailedResults.LoadFromFile(reloaded, Path.Combine(_folder, "detailedResults.xml"));
            Assert.Equal(Rows(summary), Rows(reloaded));
            Assert.Equal("Student.SID", reloaded.KeyFieldsFound);

            var details = new List<ValidationIssueDto>();
            DetailedResults.LoadValidationIssueFromFile(EntryDateRule, null, details, Path.Combine(_folder, "detailedResults.xml"));
            Assert.StartsWith("Student.SID S002, ", details.Single().Location.ToString());
            Assert.Equal("https://rules.example/DataValidation/Manual/" + EntryDateRule, details.Single().ManualLink);
        }

        [Fact]
        public void TheRunOfAStreamWithoutAFileNameReloadsItsDetails()
        {
            // A MemoryStream has no file name, so the reloaded Filename is expected to be empty,
            // while the collection id still comes from the data.
            using (var session = new SessionResults(_folder))
            using (var stream = new MemoryStream(File.ReadAllBytes(TestFiles.Data("sample.xml"))))
            {
                new Engine(Manager(), session).Execute(stream);
            }

            var reloaded = new SummaryResult();
            DetailedResults.LoadFromFile(reloaded, Path.Combine(_folder, "detailedResults.xml"));
            Assert.Equal("", reloaded.Filename);
            Assert.Equal("C2526", reloaded.CollectionId);
        }

        [Fact]
        public void AGivenUkprnThatDiffersFromTheFileIsValidated()
        {
            // 10000002 differs from the file's 10000001. The checker reports UkprnRule only when
            // the package's UkPrn is set and differs from the file, so this row, together with the
            // second provider's name, shows that the given value was used.
            var summary = Execute("10000002");

            Assert.Contains(UkprnRule + "|1|0|1", Rows(summary));
            Assert.Equal("Lorvivo Second College", _providerName);
            Assert.Equal("<ukprn>10000002</ukprn>", Diagnostic("UKPRN"));
        }

        [Fact]
        public void ExecuteSingleRuleRunsOnlyThatRule()
        {
            using (var session = new SessionResults(_folder))
            using (var stream = File.OpenRead(TestFiles.Data("sample.xml")))
            {
                // The summary object is taken once before both runs, and the second call appends
                // its row to it rather than starting a new summary.
                var engine = new Engine(Manager(), session);
                var summary = (SummaryResult)session.SummaryResult;

                Assert.False(engine.ExecuteSingleRule(stream, DomicileRule));
                Assert.Equal(new[] { DomicileRule + "|1|1|0" }, Rows(summary));

                Assert.False(engine.ExecuteSingleRule(stream, "Schema error"));
                Assert.Equal("Schema error|1|0|1", Rows(summary).Last());
                Assert.Equal(2, summary.Issues.Count);
            }
        }

        [Fact]
        public void PackageSourcesAndTheInstalledCopy()
        {
            var missingFeed = Path.Combine(_folder, "no-feed");

            var overridden = new PackageManager(Path.Combine(_folder, "packages"), missingFeed, TestFiles.Feed);
            overridden.PackageForCollection("C2526", null, false).Dispose();
            Assert.True(overridden.RulesRepositoryNotAccessed);

            // The missing feed leaves only the copy that the first step installed into packages,
            // so these steps depend on their order. The fallback is told to the listener as
            // exactly one event.
            var manager = Manager(missingFeed);
            var diagnostics = new Listener();
            using (var package = manager.PackageForCollection("C2526", diagnostics, false))
            {
                Assert.Equal("C2526 1.0.0", package.FullName);
            }
            Assert.True(manager.RulesRepositoryNotAccessed);
            Assert.Equal("RulesRepositoryNotAccessed", ((RuleDiagnosticEvent)diagnostics.Events.Single()).Id);

            var exception = Assert.ThrowsAny<Exception>(() => Manager(missingFeed, "empty").PackageForCollection("C2526", null, false));
            Assert.Contains("C2526", exception.Message);
        }

        [Fact]
        public void AKeyFieldsMapsetTakesPriorityOverTheSchema()
        {
            using (var package = Manager().PackageForCollection("C2526", null, false))
            {
                package.MapsetLookups["keyfields"] = new Dictionary<string, string> { { "keyfields", "Student.SID,Student.DOMICILE" } };

                Assert.Equal("Student.SID,Student.DOMICILE", Execute(null, package).KeyFieldsFound);
            }
        }

        [Fact]
        public void ValidatorFactoryFindsTheCheckerOfAPlugin()
        {
            Manager().PackageForCollection("C2526", null, false).Dispose();
            var plugin = new FileInfo(Path.Combine(_folder, "packages", "C2526.1.0.0", "lib", "net48", "SampleRules.dll"));

            Assert.Equal("SampleRules.SampleChecker", ValidatorFactory.CreateValidator(plugin).GetType().FullName);
            Assert.Null(ValidatorFactory.CreateValidator(new FileInfo(typeof(EndToEndTests).Assembly.Location)));
        }

        [Fact]
        public void ACancelledRunStops()
        {
            // The token is cancelled before the run starts, and the exception must come out of
            // Execute rather than be recorded as an issue.
            var source = new CancellationTokenSource();
            source.Cancel();

            Assert.Throws<OperationCanceledException>(() => Execute(token: source.Token));
        }
    }
}
