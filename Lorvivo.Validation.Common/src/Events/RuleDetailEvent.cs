/*
 * RuleDetailEvent carries one rule failure and turns it into an Issue element and back: WriteTo
 * builds the element from the properties, and Create rebuilds an event from an element written
 * that way. Location entries travel as Value children of a Location element.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace Lorvivo.Validation.Common.Events
{
    /// <summary>
    /// A failure of one rule and where it was found. It is stored as an Issue element of the
    /// detailed results file.
    /// </summary>
    public class RuleDetailEvent : EventArgs, IRuleDetailEvent
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Severity { get; set; }
        public string ManualLink { get; set; }
        public ErrorLocation Location { get; set; }
        public bool IsStructuralFailure { get; set; }

        public void WriteTo(XmlWriter writer)
        {
            var issue = new XElement("Issue");
            issue.SetAttributeValue("id", Id);
            issue.SetAttributeValue("severity", Severity);
            // A bool is written as "true" or "false"; Create reads it back, and a missing
            // attribute gives false.
            issue.SetAttributeValue("structural", IsStructuralFailure);

            var description = new XElement("Description");
            // SafeAddCData swaps text that cannot form CDATA for a fallback.
            description.SafeAddCData(Description);
            issue.Add(description);

            if (ManualLink != null)
            {
                issue.Add(new XElement("ManualLink", ManualLink));
            }

            // A null Location writes an empty Location element, which Create reads as an empty
            // ErrorLocation.
            issue.Add(new XElement("Location", Location?.Data));
            issue.WriteTo(writer);
        }

        /// <summary>
        /// Reads the Issue element the reader is on. The reader stays on that element.
        /// </summary>
        public static RuleDetailEvent Create(XmlReader reader)
        {
            // ReadSubtree limits the load to the current Issue element, so the caller must move
            // the reader on itself.
            var issue = XElement.Load(reader.ReadSubtree());
            // A null entity adds no values, giving an empty list to fill.
            var location = new ErrorLocation(null);
            foreach (var value in issue.Elements("Location").Elements("Value"))
            {
                location.AddValue(value.AttributeValue("name"), value.Value);
            }

            // A missing attribute or element casts to null rather than throwing.
            return new RuleDetailEvent
            {
                Id = (string)issue.Attribute("id"),
                Severity = (string)issue.Attribute("severity"),
                IsStructuralFailure = (bool?)issue.Attribute("structural") ?? false,
                Description = (string)issue.Element("Description"),
                ManualLink = (string)issue.Element("ManualLink"),
                Location = location
            };
        }
    }
}
