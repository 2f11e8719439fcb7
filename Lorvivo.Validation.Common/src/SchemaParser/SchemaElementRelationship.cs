/*
 * Holds one schema link from a parent element to a child, both by local name, with the child's
 * occurrence bounds; ToString prints Parent:Child.
 */
namespace Lorvivo.Validation.Common.SchemaParser
{
    public class SchemaElementRelationship
    {
        public readonly string ElementName;
        public readonly string ParentName;

        public decimal MaxOccurs { get; set; }
        public decimal MinOccurs { get; set; }

        public SchemaElementRelationship(string elementName, string parentName)
        {
            ElementName = elementName;
            ParentName = parentName;
        }

        public override string ToString()
        {
            return $"{ParentName}:{ElementName}";
        }

        public void SetOccurrenceConstraints(decimal minOccurs, decimal maxOccurs)
        {
            MinOccurs = minOccurs;
            // System.Xml reports maxOccurs unbounded as decimal.MaxValue; storing -1 marks it as
            // unbounded.
            MaxOccurs = maxOccurs == decimal.MaxValue ? -1 : maxOccurs;
        }
    }
}
