/*
 * Reads a compiled XmlSchemaSet to find its top element, the parent/child links between its global
 * elements, and the paths of its single-field unique constraints. Only global elements whose
 * complex type content is a plain sequence are examined, and names are compared by local name
 * only. TreeBuilder combines all three results to build the element tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;

namespace Lorvivo.Validation.Common.SchemaParser
{
    public class Parser
    {
        private readonly XmlSchemaSet _schemaSet;

        public Parser(XmlSchemaSet schemaSet)
        {
            _schemaSet = schemaSet;
        }

        public string TopOfTheSchema()
        {
            // Starts with every global element name, then removes each one that appears as a
            // direct child in another global element's sequence.
            var topElements = _schemaSet.GlobalElements.Values
                .OfType<XmlSchemaElement>()
                .Select(element => element.QualifiedName.Name)
                .ToList();

            foreach (var element in _schemaSet.GlobalElements.Values.OfType<XmlSchemaElement>())
            {
                var complexType = element.ElementSchemaType as XmlSchemaComplexType;
                if (complexType == null) continue;

                var sequence = complexType.ContentTypeParticle as XmlSchemaSequence;
                if (sequence == null) continue;

                foreach (var name in sequence
                                        .Items
                                        .OfType<XmlSchemaElement>()
                                        .Select(c => c.QualifiedName.Name)
                                        .Where(topElements.Contains))
                {
                    topElements.Remove(name);
                }
            }

            // With global A containing B in its sequence and global B, only A is left; if several
            // remain, the first in GlobalElements order is returned, and if none remain it throws.
            var top = topElements.FirstOrDefault();
            if (top == null)
            {
                throw new Exception(@"Can't find the top of the schema");
            }

            return top;
        }

        /// <summary>
        /// Rebuilt on every read: one relationship per element item of each global element's
        /// sequence, paired with the parent's local name.
        /// </summary>
        public IEnumerable<SchemaElementRelationship> ParentChildRelationships
        {
            get
            {
                var relationships = new List<SchemaElementRelationship>();
                foreach (var element in _schemaSet.GlobalElements.Values.OfType<XmlSchemaElement>())
                {
                    var parent = element.QualifiedName.Name;

                    var complexType = element.ElementSchemaType as XmlSchemaComplexType;
                    if (complexType == null) continue;

                    var sequence = complexType.ContentTypeParticle as XmlSchemaSequence;
                    if (sequence == null) continue;

                    foreach (var child in sequence
                        .Items
                        .OfType<XmlSchemaElement>()
                    )
                    {
                        var schemaElementRelationship = new SchemaElementRelationship(child.QualifiedName.Name, parent);
                        // Passes the particle's bounds on, where unbounded maxOccurs becomes -1.
                        schemaElementRelationship.SetOccurrenceConstraints(child.MinOccurs, child.MaxOccurs);
                        relationships.Add(schemaElementRelationship);
                    }
                }
                return relationships;
            }
        }

        public IEnumerable<string> Constraints
        {
            get
            {
                var constraints = new List<string>();

                // Only xs:unique constraints are read, and one with more than one field is
                // skipped.
                foreach (var element in _schemaSet.GlobalElements.Values.OfType<XmlSchemaElement>().Where(e => e.Constraints.Count > 0))
                {
                    foreach (var constraint in element.Constraints.OfType<XmlSchemaUnique>())
                    {
                        var fieldPaths = constraint.Fields.OfType<XmlSchemaXPath>().Select(path => path.XPath).ToList();
                        if (fieldPaths.Count() > 1) continue;

                        // Ancestor element names come first, then the selector: if the
                        // constraint's Parent is global element Root with selector Item and field
                        // Id, the path is Root/Item/Id.
                        var parentPath = GetParents(constraint.Parent) + constraint.Selector.XPath;

                        constraints.AddRange(fieldPaths.Select(fieldPath => string.Format("{0}/{1}", parentPath, fieldPath)));
                    }
                }

                return constraints;
            }
        }

        /// <summary>
        /// Walks up through element parents, appending each name and a slash; the first ancestor
        /// that is not an element ends the walk with an empty string.
        /// </summary>
        private static string GetParents(XmlSchemaObject parent)
        {
            if (!(parent is XmlSchemaElement)) return "";

            var elementParent = parent as XmlSchemaElement;
            return GetParents(elementParent.Parent) + elementParent.Name + "/";
        }
    }
}
