/*
 * Records rule detail events as XML under a DetailedIssues root, in detailedResults.xml inside a
 * given directory or on the console, and reads such a file back in a later run. WriteEvent and
 * WriteElementString append children while the root stays open, so Dispose, which closes it, must
 * come last. The static loaders walk Issue elements one at a time through ReadNextIssue.
 * LoadFromFile then rereads the file for metadata elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Common
{
    public class DetailedResults : IValidationListener, IDisposable, IEnhancedListener
    {
        private const string DetailedResultsXml = "detailedResults.xml";
        private readonly XmlWriter _writer;
        private readonly object _sync = new object();

        public DetailedResults(string path = "")
        {
            // A blank or whitespace path writes to the console instead, with no XML declaration.
            if (!string.IsNullOrWhiteSpace(path))
            {

                _writer = XmlWriter.Create(Path.Combine(path, DetailedResultsXml), new XmlWriterSettings() { Indent = true });
                _writer.WriteStartDocument();
            }
            else
            {

                _writer = XmlWriter.Create(Console.Out, new XmlWriterSettings() { Indent = true });
            }

            _writer.WriteStartElement("DetailedIssues");
        }

        public void WriteEvent(object sender, EventArgs e)
        {
            lock (_sync)
            {
                // Events that are not rule detail events are dropped here, such as the diagnostic
                // events Engine sends to every listener.
                var evt = e as IRuleDetailEvent;
                if (evt == null) return;

                ((RuleDetailEvent)evt).WriteTo(_writer);
            }
        }

        public void Dispose()
        {
            if (_writer == null) return;

            _writer.WriteEndDocument();
            _writer.Flush();
            _writer.Close();
        }

        /// <summary>
        /// Adds matching issues to the caller's list. A missing file adds nothing, and an
        /// XmlException or a failing issue stops reading but keeps the issues added so far.
        /// </summary>
        public static void LoadValidationIssueFromFile(string ruleId, string description, IList<ValidationIssueDto> issues, string fileName = DetailedResultsXml)
        {
            if (!File.Exists(fileName))
            {
                return;
            }

            // Counts only issues that pass both filters, so positions run 1..n over the kept ones:
            // issues A, B, A with ruleId "A" get positions 1 and 2.
            long count = 0;

            try
            {
                using (var reader = new XmlTextReader(fileName))
                {

                    reader.ReadToDescendant("Issue");
                    ValidationIssueDto issue;
                    while ((issue = ReadNextIssue(reader)) != null)
                    {
                        if (!string.IsNullOrEmpty(ruleId) && issue.Id != ruleId)
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(description) && !SummaryIssueDto.DescriptionsMatch(ruleId, issue.Description, description))
                        {
                            continue;
                        }

                        issue.Position = ++count;

                        issues.Add(issue);
                    }

                }
            }
            catch (XmlException)
            {
            }
        }

        /// <summary>
        /// Replays each stored issue to the listener as a new event with a null sender, carrying
        /// only Description, Id, Severity and ManualLink.
        /// </summary>
        public static void LoadFromFile(IValidationListener listener, string fileName = DetailedResultsXml)
        {
            if (!File.Exists(fileName)) return;

            try
            {
                using (var reader = new XmlTextReader(fileName))
                {

                    reader.ReadToDescendant("Issue");
                    ValidationIssueDto issue;
                    while ((issue = ReadNextIssue(reader)) != null)
                    {

                        listener.WriteEvent(null,
                            new RuleDetailEvent
                            {
                                Description = issue.Description,
                                Id = issue.Id,
                                Severity = issue.Severity,
                                ManualLink = issue.ManualLink
                            });
                    }

                }
            }
            catch (XmlException)
            {
            }

            // Runs as a second pass with its own reader, even when the first pass stopped on an
            // XmlException; a missing file returns before it.
            ReadMetadataForPreviousRun(listener, fileName);

        }

        private static void ReadMetadataForPreviousRun(IValidationListener listener, string fileName)
        {
            try
            {
                using (var reader = new XmlTextReader(fileName))
                {
                    reader.ReadToDescendant("DetailedIssues");

                    // Visits every later node, so these elements are found wherever they sit among
                    // the issues. After a match, ReadMetadataNode leaves the reader on the end
                    // tag, so the remaining checks in that pass do nothing.
                    while (reader.Read())
                    {
                        ReadMetadataNode(listener, reader, "KeyFields");
                        ReadMetadataNode(listener, reader, "CollectionId");
                        ReadMetadataNode(listener, reader, "RecId");
                        ReadMetadataNode(listener, reader, "Filename");
                        ReadMetadataNode(listener, reader, "Duration");
                    }
                }
            }
            catch (XmlException)
            {
            }

        }

        private static void ReadMetadataNode(IValidationListener listener, XmlTextReader reader, string nodeName)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                return;
            }

            if (reader.Name != nodeName)
            {
                return;
            }

            // An empty element, as written for a null value, has no text to move onto.
            var content = string.Empty;
            if (!reader.IsEmptyElement)
            {
                // Moves onto the text node; ReadContentAsString then reads up to the end tag, so
                // <RecId>1234</RecId> yields "1234".
                reader.Read();
                content = reader.ReadContentAsString();
            }
            var enhancedListener = listener as IEnhancedListener;
            if (enhancedListener != null)
            {
                enhancedListener.WriteElementString(nodeName, content);
            }
        }

        private static ValidationIssueDto ReadNextIssue(XmlReader reader)
        {
            try
            {
                if (reader.Name != "Issue" || reader.NodeType != XmlNodeType.Element)
                {
                    return null;
                }

                var found = ValidationIssueDto.Create(RuleDetailEvent.Create(reader));

                // Moves to the next Issue sibling, passing over metadata elements between issues.
                // When none remains, the name check above returns null on the next call.
                reader.ReadToNextSibling("Issue");
                return found;

            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Writes a name/value element directly under the open root, without taking the lock; these
        /// are the elements ReadMetadataNode reads back.
        /// </summary>
        public void WriteElementString(string name, string value)
        {
            _writer.WriteElementString(name, value);
        }
    }
}
