/*
 * Builds a TreeItem tree either from a schema Parser, by walking parent/child relationships down
 * from the top element, or from a slash-separated path. A cursor node, _currentNode, tracks where
 * Add attaches the next child and MoveUp steps back, so Add and MoveUp calls must be paired when
 * descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvivo.Validation.Common.DataTree;

namespace Lorvivo.Validation.Common.SchemaParser
{
    public class TreeBuilder
    {
        private readonly IEnumerable<SchemaElementRelationship> _relationships;
        private TreeItem _currentNode;

        public readonly List<string> KeyFields;
        public TreeItem RootNode { get; private set; }

        public int TreeSize { get; private set; }

        public TreeBuilder(Parser parser)
        {
            if (parser == null) throw new ArgumentNullException("parser");

            _relationships = parser.ParentChildRelationships;
            // Constraint paths from the parser; a node whose full path ends with one of them is
            // marked as a key.
            KeyFields = parser.Constraints.ToList();

            AddTree(parser.TopOfTheSchema());
        }

        /// <summary>
        /// Each non-blank segment of a path like /a/b becomes a child of the one before, so a is
        /// the root and b its child; KeyFields stays null here.
        /// </summary>
        public TreeBuilder(string initialPath)
        {
            if (initialPath == null) throw new ArgumentNullException("initialPath");

            foreach (var path in initialPath.Split('/').Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                Add(path);
            }
        }

        private void AddTree(string fieldName, decimal? minOccurs = null, decimal? maxOccurs = null)
        {
            Add(fieldName, minOccurs, maxOccurs);

            if (KeyFields.Any(p => CurrentPath.EndsWith(p))) _currentNode.IsKey = true;

            // Children are found by parent local name alone, so an element name used under several
            // parents gets the same children under each.
            foreach (var elementRelationship in _relationships.Where(e => e.ParentName == fieldName))
            {
                AddTree(elementRelationship.ElementName, elementRelationship.MinOccurs, elementRelationship.MaxOccurs);
            }
            // Returns the cursor to the parent so the caller's next sibling attaches at the right
            // level.
            MoveUp();
        }

        /// <summary>
        /// With a cursor, adds a new child and moves into it; with no cursor and no root, creates
        /// the root; with no cursor but a root, moves the cursor to the node Find returns without
        /// adding anything. TreeSize counts only nodes created.
        /// </summary>
        public void Add(string nodeName, decimal? minOccurs = null, decimal? maxOccurs = null)
        {
            if (_currentNode != null)
            {
                _currentNode = _currentNode.Add(new TreeItem(nodeName, minOccurs, maxOccurs));
                TreeSize++;
            }
            else
            {
                if (RootNode == null)
                {
                    RootNode = new TreeItem(nodeName, minOccurs, maxOccurs);
                    _currentNode = RootNode;
                    TreeSize++;
                }
                else
                {
                    _currentNode = RootNode.Find(nodeName);
                }
            }
        }

        public void MoveUp()
        {
            _currentNode = _currentNode.Parent;
        }

        public string CurrentPath
        {
            get
            {
                return _currentNode.FullPath;
            }
        }
    }
}
