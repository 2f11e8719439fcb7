using System;
using System.IO;
using Lorvivo.Validation.Common;

namespace Validate
{
    /// <summary>
    /// Validate DATAFILE REPOSITORY [UKPRN]: validates the data file with the rules package of its
    /// collection from the repository, writes the results files into the working folder and prints
    /// the summary.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Validate DATAFILE REPOSITORY [UKPRN]");
                return;
            }

            var providerName = "";
            using (var packageManager = new PackageManager(Path.GetFullPath("packages"), args[1], null))
            using (var sessionResults = new SessionResults("."))
            using (var stream = new FileStream(args[0], FileMode.Open, FileAccess.Read))
            {
                var engine = new Engine(packageManager, sessionResults) { SetProviderName = name => providerName = name };
                engine.Execute(stream, null, null, args.Length > 2 ? args[2] : null);

                var summary = (SummaryResult)sessionResults.SummaryResult;
                Console.WriteLine($"Provider: {providerName}");
                Console.WriteLine($"Key fields: {summary.KeyFieldsFound}");
                Console.WriteLine("Rule\tDescription\tIssues\tTolerated\tRemaining");
                foreach (var issue in summary.Issues)
                {
                    Console.WriteLine($"{issue.Id}\t{issue.ShortDescription}\t{issue.Count}\t{issue.ToleratedIssues}\t{issue.RemainingIssues}");
                }
            }
        }
    }
}
