/*
 * Validates one XML data stream against the rules package for its collection and reports what
 * happens to the session's listeners. Execute first reports file details, then reads RECID and
 * UKPRN by rescanning the stream from the start, so the stream must be seekable. A blank or
 * missing value is reported as a structural failure and makes Execute return false. Execute then
 * picks or looks up the package, subscribes the listeners, records UKPRN, repository and country
 * diagnostics, runs the rules and finally writes the key fields. ExecuteSingleRule reports file
 * details and the collection the same way, then runs one rule by id.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Common
{
    public class Engine
    {
        private readonly SessionResults _sessionResults;
        private readonly PackageManager _packageManager;
        /// <summary>
        /// Copied onto each package before it runs.
        /// </summary>
        public string Country { get; set; }
        /// <summary>
        /// Optional; called with the package's provider name just before the rules run.
        /// </summary>
        public ProviderNameDelegate SetProviderName;

        public Engine(PackageManager packageManager, SessionResults sessionResults)
        {
            _packageManager = packageManager;
            _sessionResults = sessionResults ?? new SessionResults("");
        }
     
        /// <summary>
        /// This constructor leaves _sessionResults null, which ReportXmlException and
        /// ReportCollectionAndRecId check for before reporting.
        /// </summary>
        public Engine(PackageManager packageManager)
        {
            _packageManager = packageManager;
        }

        public delegate void ProviderNameDelegate(string value);

        public virtual bool Execute(Stream dataStream, CancellationToken? token=null, Package package = null, string ukprn = null)
        {
            ReportDiagnostics(dataStream);

            var targetCollection = GetCollectionId(dataStream);

            string ukPrnFromData = GetMandatoryDataValue(dataStream, "UKPRN");

            // Both values have already been reported if blank or missing, so this only stops the
            // run.
            if (string.IsNullOrWhiteSpace(targetCollection) || string.IsNullOrWhiteSpace(ukPrnFromData))
                return false;

            // An explicit ukprn overrides the data: ukprn "X" with UKPRN "Y" in the file validates
            // as "X". An empty string, unlike null, is kept, reported and ends the run. The data
            // value must be present anyway because of the check above.
            string validatingUkprn = GetMandatoryValidatingUkprn(ukprn, ukPrnFromData);
            if (string.IsNullOrWhiteSpace(validatingUkprn))
                return false;

            _sessionResults.DiagnosticResult.WriteEvent(this, new RuleDiagnosticEvent {Id = "UKPRN", Action= new XElement("ukprn",validatingUkprn)  });

            // A supplied package is used as is; otherwise the package for the collection, such as
            // "C1234", is looked up with the diagnostic listener.
            var packageToExecute = package ?? _packageManager.PackageForCollection(targetCollection, _sessionResults.DiagnosticResult, false);
            // Listeners are subscribed first so that rule events raised during ExecuteRules reach
            // them.
            packageToExecute.Subscribe(_sessionResults.Listeners);

            RecordRulesPackageDetails(packageToExecute, _packageManager.RulesRepositoryNotAccessed);

            packageToExecute.UkPrn = validatingUkprn;
            packageToExecute.Country = Country;

            // Reports the country as set on the package, which is this engine's Country.
            _sessionResults.DiagnosticResult.WriteEvent(this, new RuleDiagnosticEvent { Id = "Country", Action = new XElement("country", packageToExecute.Country) });

            packageToExecute.Token = token;

            SetProviderName?.Invoke(packageToExecute.ProviderName);
                
            bool result;
            try
            {
                result = packageToExecute.ExecuteRules(dataStream);

                // Key fields are reported only when ExecuteRules returns without throwing.
                ReportKeyFields(new KeyFieldsFromLookup(packageToExecute),packageToExecute);
            }
            finally
            {
                // Only a package this method looked up itself is disposed here, also when the rules
                // throw.
                if (package == null)
                {
                    packageToExecute.Dispose();
                }
            }

            return result;
        }

        private string GetMandatoryValidatingUkprn(string ukprn, string ukPrnFromData)
        {
            // Returns the value even when blank; this method only reports, and the caller decides
            // whether to stop.
            string validatingUkprn = ukprn ?? ukPrnFromData;

            if (string.IsNullOrWhiteSpace(validatingUkprn))
            {
                ReportMandatoryValueNullOrWhiteSpace("UKPRN");
            }

            return validatingUkprn;
        }

        private void ReportKeyFields(KeyFieldsFromLookup keyFieldsFromLookup, Package packageToExecute)
        {

            // Prefers the keyfields mapset entry and falls back to the package schema's key
            // fields. The Detailed and Summary listeners each get them only if they implement
            // IEnhancedListener.
            if (_sessionResults.Detailed is IEnhancedListener)
            {
                ((IEnhancedListener)_sessionResults.Detailed).WriteElementString("KeyFields", (keyFieldsFromLookup.Fields ?? packageToExecute.SchemaKeyFields));
            }

            if (_sessionResults.SummaryResult is IEnhancedListener)
            {
                ((IEnhancedListener)_sessionResults.SummaryResult).WriteElementString("KeyFields", (keyFieldsFromLookup.Fields ?? packageToExecute.SchemaKeyFields));
            }
          

        }

        private void RecordRulesPackageDetails(Package packageToExecute,bool rulesRepositoryNotAccessed)
        {
            XElement element = new XElement("RulePackageDetails");
            element.SetAttributeValue("uri", _packageManager.RemoteRepoPath);
            // repositoryAvailable is the negation of the manager's not-accessed flag. A null
            // RemoteRepoPath leaves the uri attribute out, since XElement drops attributes set to
            // null.
            element.SetAttributeValue("repositoryAvailable", !rulesRepositoryNotAccessed);
            element.SetAttributeValue("name", packageToExecute.FullName);

            _sessionResults.DiagnosticResult.WriteEvent(this, new RuleDiagnosticEvent { Id = "RulesRepository", Action = element });
        }

        /// <summary>
        /// Unlike Execute, this needs no UKPRN and passes no diagnostic listener to the package
        /// lookup. The package is disposed once the rule has run.
        /// </summary>
        public virtual bool ExecuteSingleRule(Stream dataStream, string id)
        {
            ReportDiagnostics(dataStream);

            var targetCollection = GetCollectionId(dataStream);

            if (string.IsNullOrWhiteSpace(targetCollection)) return false;

            using (var packageToExecute = _packageManager.PackageForCollection(targetCollection, null, false))
            {
                packageToExecute.Subscribe(_sessionResults.Listeners);
                packageToExecute.Country = Country;
                var result = packageToExecute.ExecuteSingleRule(dataStream, id);


                return result;
            }
        }

        private void ReportDiagnostics(Stream dataStream)
        {
            string fileName = GetFileName(dataStream);
            // Integer division gives whole megabytes rounded down: 3,500,000 bytes gives 3, and
            // anything under 1 MB gives 0. Length needs a stream that supports seeking.
            var size = dataStream.Length / (1024 * 1024);
            XElement element = new XElement("FileDetails");
            element.Add(new XElement("FileSizeMb", size));
            // For a stream that is not a FileStream the name is null, giving an empty FilePath
            // here and an empty Filename element in the detailed results.
            element.Add(new XElement("FilePath", fileName));
            _sessionResults.DiagnosticResult.WriteEvent(this, new RuleDiagnosticEvent { Id = "Processing input file", Action = element });
            if (_sessionResults.Detailed is IEnhancedListener)
            {
                ((IEnhancedListener)_sessionResults.Detailed).WriteElementString("Filename", fileName);
            }

            
        }

        private string GetFileName(Stream dataStream)
        {
            FileStream fileStream = dataStream as FileStream;
            if (fileStream != null)
            {
                return fileStream.Name;
            }
            return null;
        }

        public string GetCollectionId(Stream dataStream)
        {
            string recId = GetMandatoryDataValue(dataStream, "RECID");
            // RECID "1234" becomes "C1234". A blank RECID gives "", which is still reported before
            // the caller rejects it.
            string collectionId = !string.IsNullOrWhiteSpace(recId) ? string.Format("C{0}", recId) : "";
            ReportCollectionAndRecId(recId, collectionId);
            return collectionId;
            
        }

        public string GetMandatoryDataValue(Stream dataStream,string elementName)
        {
            bool exceptionRaised = false;
            try
            {
                // Every call rewinds and scans from the start for the first element of this name
                // at any depth, so values are found regardless of earlier reads.
                dataStream.Position = 0;
                XmlReader reader = XmlReader.Create(dataStream);
                while (reader.Read())
                {
                    if (!reader.IsStartElement(elementName)) continue;
                    reader.MoveToContent();
                    // ReadElementString throws an XmlException for an element with child elements,
                    // which is then reported like malformed XML.
                    string elementValue = reader.ReadElementString();
                    if (string.IsNullOrWhiteSpace(elementValue))
                    {
                        ReportMandatoryValueNullOrWhiteSpace(elementName);
                    }
                    // A blank value is reported but still returned, so callers see the blank
                    // string.
                    return elementValue;
                }
            }
            catch (XmlException e)
            {
                ReportXmlException(elementName, e);
                exceptionRaised = true;
            }

            // Not-found is reported only when parsing did not fail, so a malformed file produces
            // one report rather than two.
            if (!exceptionRaised)
            {
                ReportCriticalElementNotFound(elementName);
            }
            return "";
        }

        private void ReportMandatoryValueNullOrWhiteSpace(string elementName)
        {
            // Sent only to the summary listener, unlike the other failures, which go to every
            // listener.
            var evt = new RuleDetailEvent {Id = "Mandatory element",
                 Description = "A value must be returned in the "+elementName+" element.",
                 IsStructuralFailure = true,
                 Severity = System.Xml.Schema.XmlSeverityType.Error.ToString()
            };

            _sessionResults.SummaryResult.WriteEvent(this, evt);
        }

        private void ReportXmlException(string elementName, XmlException e)
        {
            if (_sessionResults == null)
                return;

            // The location comes from the line and position at which the parser failed.
            var location = new ErrorLocation(null);
            location.CreateLocation(e.LineNumber, e.LinePosition, null);

            var ruleDetailEvent = new RuleDetailEvent
            {
                Severity = System.Xml.Schema.XmlSeverityType.Error.ToString(),
                Id = "Unable to find the "+elementName+". This is not a well formed XML file",
                Description = e.Message,
                Location = location,
                IsStructuralFailure=true
            };
            var diagnostic = new RuleDiagnosticEvent()
            {
                Id = "Unable to find the " + elementName + ". This is not a well formed XML file",
                Action = new XElement("Error", "Unable to find the " + elementName + ". This is not a well formed XML file")
            };
           // Each listener gets both a detail and a diagnostic event and keeps whichever kind it
           // handles, as DetailedResults and DiagnosticResults do by their type checks.
           foreach (var listener in  _sessionResults.Listeners)
           {
                listener.WriteEvent(this,ruleDetailEvent);
                listener.WriteEvent(this, diagnostic);
            }
        }

        private void ReportCriticalElementNotFound(string elementName)
        {
           
            var location = new ErrorLocation(null);
            location.CreateLocation(1, 1, null);

            var ruleDetailEvent = new RuleDetailEvent
            {
                Severity = System.Xml.Schema.XmlSeverityType.Error.ToString(),
                Id = "Unable to find the " + elementName + ". This is not a well formed XML file",
                Description = elementName+" has not been found",
                Location = location,
                IsStructuralFailure = true

            };

            var diagnostic = new RuleDiagnosticEvent()
            {
                Id = "Unable to find the " + elementName + ". This is not a well formed XML file",
                Action = new XElement("Error", elementName + " has not been found")
            };

            foreach (var listener in _sessionResults.Listeners)
            {
                listener.WriteEvent(this, ruleDetailEvent);
                listener.WriteEvent(this, diagnostic);
            }
        }

        private void ReportCollectionAndRecId(string recId, string collectionId)
        {
            if (_sessionResults == null)
                return;

            // DiagnosticResults.LoadFromFile reads the record and collection attributes back from
            // this id element.
            XElement idElement = new XElement("id");
            idElement.SetAttributeValue("record", recId);
            idElement.SetAttributeValue("collection", collectionId);
            _sessionResults.DiagnosticResult.WriteEvent(this, new RuleDiagnosticEvent { Id = "CollectionId", Action = idElement });

            if (_sessionResults.Detailed is IEnhancedListener)
            {
                ((IEnhancedListener) _sessionResults.Detailed).WriteElementString("CollectionId", collectionId);
                ((IEnhancedListener) _sessionResults.Detailed).WriteElementString("RecId", recId);
            }

            if (_sessionResults.Progress != null)
                _sessionResults.Progress.WriteEvent(this, new ProgressEvent { RecId = recId, CollectionId = collectionId });
        }
        }

        /// <summary>
        /// Fields stays null when the package has no keyfields mapset, which makes ReportKeyFields
        /// fall back to the schema key fields.
        /// </summary>
        internal class KeyFieldsFromLookup
        {
            public string Fields;

            public KeyFieldsFromLookup(Package package)
            {
                if (!package.MapsetLookups.ContainsKey("keyfields"))
                    return;

                var keyFieldsMapset = package.MapsetLookups["keyfields"];
                Fields = keyFieldsMapset["keyfields"];
            }
        }

}
