/*
 * Shared paths and files for the tests: the data folder next to the test binaries, the stub rules
 * feed, a fresh temp folder per call, and a detailed results file with known issues and run
 * details.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Tests
{
    internal static class TestFiles
    {
        public static string Data(string name)
        {
            // Test data is expected in a data folder under the test binaries' base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        /// <summary>
        /// The folder feed that the SampleRules stand-in packs into.
        /// </summary>
        public static string Feed => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/rules-repository"));

        public static string NewFolder()
        {
            // A new GUID gives each call a distinct folder, so tests share no files. The folders
            // are not deleted afterwards.
            var folder = Path.Combine(Path.GetTempPath(), "lorvivo-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static RuleDetailEvent Issue(string id, string description, string severity, string sid, int line = 7)
        {
            var location = new ErrorLocation(new XElement("Student", new XElement("SID", sid)));
            // Position is fixed at 3 for every issue. The entity is a Student holding only its
            // SID, which the saved location shows as "Student.SID" and the value.
            location.CreateLocation(line, 3, null);
            return new RuleDetailEvent { Id = id, Description = description, Severity = severity, ManualLink = "https://manual.example/" + id, Location = location };
        }

        /// <summary>
        /// A detailed results file as a run writes it: three issues of rule A (two descriptions),
        /// one of rule B, then the run's details.
        /// </summary>
        public static string DetailedResultsFile()
        {
            var folder = NewFolder();
            // The writer is disposed before the path is returned, and callers read the file only
            // after that.
            using (var results = new DetailedResults(folder))
            {
                results.WriteElementString("Filename", "data.xml");
                results.WriteEvent(null, Issue("A", "Entry date < birth date, \"check\"", "Error", "S1", 8));
                results.WriteEvent(null, Issue("A", "Entry date < birth date, \"check\"", "Error", "S2", 14));
                results.WriteEvent(null, Issue("A", "Other text", "Warning", "S3", 20));
                results.WriteEvent(null, Issue("B", "Unknown domicile", "Warning", "S1", 9));
                results.WriteElementString("RecId", "2526");
                results.WriteElementString("CollectionId", "C2526");
                results.WriteElementString("Duration", "00:00:05");
                results.WriteElementString("KeyFields", "Student.SID");
            }
            return Path.Combine(folder, "detailedResults.xml");
        }
    }
}
