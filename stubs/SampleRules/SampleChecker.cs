// Stand-in for the checker plugin of a rules package of the rules repository (collection 2526).
// Its rules are computed from the data it is given.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Events;

namespace SampleRules
{
    public class SampleChecker : IValidator
    {
        public const string EntryDateRule = "R.2526.Student.ENTRYDTE.01";
        public const string DomicileRule = "R.2526.Student.DOMICILE.01";
        public const string UkprnRule = "R.2526.Header.UKPRN.01";
        public const string ManualAddress = "https://rules.example/DataValidation/Manual/";
        private readonly CancellationToken? _token;

        public SampleChecker(CancellationToken? token)
        {
            _token = token;
        }

        public bool Validate(Stream dataStream, Package package, string ruleId)
        {
            var data = XDocument.Load(dataStream, LoadOptions.SetLineInfo);
            var passed = true;

            var ukprn = data.Descendants("UKPRN").FirstOrDefault();
            if (Runs(UkprnRule, ruleId) && ukprn != null && package.UkPrn != null && ukprn.Value != package.UkPrn)
            {
                passed = Fail(package, UkprnRule, $"The UKPRN {ukprn.Value} is not the provider's UKPRN {package.UkPrn}", "Error", ukprn.Parent, ukprn);
            }

            var domiciles = package.MapsetLookups["domicile"];
            foreach (var student in data.Descendants("Student"))
            {
                _token?.ThrowIfCancellationRequested();
                if (Runs(EntryDateRule, ruleId)
                    && DateTime.TryParse((string)student.Element("BIRTHDTE"), out var birth)
                    && DateTime.TryParse((string)student.Element("ENTRYDTE"), out var entry)
                    && entry < birth)
                {
                    passed = Fail(package, EntryDateRule, "ENTRYDTE must not be before BIRTHDTE", "Error", student, student.Element("ENTRYDTE"));
                }

                var domicile = student.Element("DOMICILE");
                if (Runs(DomicileRule, ruleId) && domicile != null && !domiciles.ContainsKey(domicile.Value))
                {
                    passed = Fail(package, DomicileRule, $"DOMICILE {domicile.Value} is not a valid code", "Warning", student, domicile);
                }
            }
            return passed;
        }

        private static bool Runs(string rule, string ruleId)
        {
            return ruleId == null || ruleId == rule;
        }

        private static bool Fail(Package package, string rule, string description, string severity, XElement entity, IXmlLineInfo field)
        {
            var location = new ErrorLocation(entity);
            location.CreateLocation(field.LineNumber, field.LinePosition, null);
            package.WriteEvent(package, new RuleDetailEvent { Id = rule, Description = description, Severity = severity, Location = location, ManualLink = ManualAddress + rule });
            return false;
        }
    }
}
