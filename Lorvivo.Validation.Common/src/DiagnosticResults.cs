/*
 * Writes each diagnostic event as an Event element under a Diagnostics root, either to a file or
 * to the console, and flushes after every event. Each element holds the event's id, its Action
 * content and an optional Count and Duration. Dispose closes the root and must be the last call.
 * The static LoadFromFile reads such a file back and picks out the data file path, collection and
 * record ids, and duration from events with the ids Engine uses for file details and collection
 * ids, plus a Duration event.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Common
{
    public class DiagnosticResults : IValidationListener, IDisposable
    {
        private const string DiagnosticResultsXml = "diagnosticResults.xml";
        private readonly XmlWriter _writer;
        private readonly object _sync = new object();

        public DiagnosticResults(string path = "", string fileName = "")
        {
            // A file is written when either argument is given: path "out" alone gives
            // out/diagnosticResults.xml, and fileName "run.xml" alone gives run.xml in the current
            // directory. A null path is turned into "" first.
            if (!string.IsNullOrWhiteSpace(path) || !string.IsNullOrWhiteSpace(fileName))
            {
                if (path == null)
                    path = "";
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = DiagnosticResultsXml;

                _writer = XmlWriter.Create(Path.Combine(path, fileName), new XmlWriterSettings() { Indent = true });
                _writer.WriteStartDocument();
            }
            else
            {

                _writer = XmlWriter.Create(Console.Out, new XmlWriterSettings() { Indent = true });
            }

            _writer.WriteStartElement("Diagnostics");
        }

        public void WriteEvent(object sender, EventArgs e)
        {
            // Other event kinds are dropped before the lock is taken.
            var evt = e as IRuleDiagnosticEvent;
            if (evt == null) return;

            lock (_sync)
            {
                _writer.WriteStartElement("Event");
                _writer.WriteAttributeString("id", evt.Id);
                
                //  Action element
                _writer.WriteStartElement("Action");
                if (evt.Action != null)
                {
                    evt.Action.WriteTo(_writer);
                }
                _writer.WriteEndElement();

                if (evt.Count != null)
                {
                    // The "N" format adds group separators and decimals by the current culture, so
                    // 1234 becomes "1,234.00" under en-US.
                    _writer.WriteElementString("Count", evt.Count.Value.ToString("N"));
                }

                if (evt.ElapsedTime != null)
                {
                    _writer.WriteElementString("Duration", evt.ElapsedTime.ToString());
                }

                _writer.WriteEndElement();
                // Flushing per event keeps finished events in the output even if Dispose is never
                // reached.
                _writer.Flush();
            }
        }

        public void Dispose()
        {
            if (_writer == null) return;

            _writer.WriteEndDocument();
            _writer.Flush();
            _writer.Close();
        }

        public static void LoadFromFile(out string dataFile, out string duration, out string collectionId, out string recId, string fileName = "")
        {
            // Callers get these defaults for any value no event supplies, including when the file
            // is missing or unreadable.
            dataFile = "";
            duration = "--:--:--";
            collectionId = "";
            recId = "";

            if (!string.IsNullOrWhiteSpace(fileName) && !File.Exists(fileName)) return;

            if (string.IsNullOrWhiteSpace(fileName))
            {
                // With no name given, this takes the matching file in the current directory that
                // sorts last, so b_diagnosticResults.xml wins over a_diagnosticResults.xml. The
                // pattern also matches the default diagnosticResults.xml.
                fileName = Directory.GetFiles(".", "*diagnosticResults*.xml").OrderByDescending(f => f).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(fileName))
                    return;
            }


            try
            {
                using (var reader = new XmlTextReader( fileName)) 
                {
                    
                    reader.ReadToDescendant("Event");
                   
                    XElement element;
                    while ((element = ReadNextEvent(reader)) != null)
                    {

                        string eventName = element.Attribute("id").Value;
                        // Later events with the same id overwrite earlier values; these ids and
                        // child names match what Engine reports.
                        if (eventName == "CollectionId")
                        {
                            collectionId = element.Descendants("id").FirstOrDefault().AttributeValue("collection");
                            recId = element.Descendants("id").FirstOrDefault().AttributeValue("record");
                        }

                        if (eventName == "Processing input file")
                        {
                            var fileElement = element.Descendants("FilePath").FirstOrDefault();
                            if (fileElement != null)
                                dataFile = fileElement.Value;
                        }
                        if (eventName == "Duration")
                        {
                            // Descendants searches the whole event, so this finds the Duration
                            // element WriteEvent adds from ElapsedTime as well as one inside the
                            // Action.
                            var durationElement = element.Descendants("Duration").FirstOrDefault();
                            if (durationElement != null)
                                duration = durationElement.Value;
                        }
                    }

                }
            }
            catch (XmlException)
            {
                //simply ignore invalid xml for this implementation
            }
        }

        private static XElement ReadNextEvent(XmlReader reader)
        {
            try
            {
                if (reader.Name != "Event" || reader.NodeType != XmlNodeType.Element) return null;
                
                // Loads one whole Event through a subtree reader. ReadToNextSibling then moves the
                // outer reader to the following Event, or finds none, and the next call ends the
                // loop.
                XElement doc = XElement.Load(reader.ReadSubtree());

                //move reader to next "Event" element
                reader.ReadToNextSibling("Event");

                return doc;
            }
            catch { return null; }
        }
    }
}
