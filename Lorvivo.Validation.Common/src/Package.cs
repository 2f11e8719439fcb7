/*
 * Loads an installed rules package and runs its checks on one data stream. The constructor reads
 * each mapset into a lookup, unpacks and compiles the packed schemas, and derives the schema key
 * fields. Execute runs the schema check first and then each plugin the factory can load, and each
 * of them reads the stream from its start. Every RuleDetailEvent, whether it comes from the schema
 * check or from a plugin writing back through WriteEvent, sets one flag that decides the result,
 * and the event is then passed to each subscribed listener. Dispose removes the temporary folder
 * the schemas were unpacked into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Lorvivo.Validation.Common.Events;
using Lorvivo.Validation.Common.SchemaParser;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// An installed rules package: the schema set and mapsets under content/ and the checker
    /// plugins under lib/. Events written to it go to every subscribed listener.
    /// </summary>
    public class Package : IValidationListener, IDisposable
    {
        /// <summary>
        /// The rule id given to schema failures; ExecuteSingleRule with this id runs only the
        /// schema check.
        /// </summary>
        private const string SchemaErrorId = "Schema error";
        private readonly string _folder;
        private readonly List<IValidationListener> _listeners = new List<IValidationListener>();
        private readonly XmlSchemaSet _schemaSet;
        private readonly string _schemaFolder;
        /// <summary>
        /// Set by WriteEvent on any RuleDetailEvent, whatever its severity, and cleared at the
        /// start of each Execute, so a schema warning alone also makes the run return false.
        /// </summary>
        private bool _ruleFailed;

        public string FullName { get; }
        public string UkPrn { get; set; }
        public string Country { get; set; }
        public CancellationToken? Token { get; set; }
        /// <summary>
        /// Keyed by the mapset file name without its extension; each lookup maps the key attribute
        /// of a Map element to its value attribute.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> MapsetLookups { get; } = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Stays empty when the package has no packed schema set.
        /// </summary>
        public string SchemaKeyFields { get; } = "";

        internal Package(string fullName, string folder)
        {
            FullName = fullName;
            _folder = folder;

            var mapsetFolder = Path.Combine(folder, "content", "mapsets");
            if (Directory.Exists(mapsetFolder))
            {
                foreach (var mapset in Directory.GetFiles(mapsetFolder, "*.xml"))
                {
                    // ToDictionary throws on a repeated key, so a mapset with two Map elements of
                    // one key stops the package from loading.
                    MapsetLookups[Path.GetFileNameWithoutExtension(mapset)] = XDocument.Load(mapset).Root
                        .Elements("Map").ToDictionary(m => m.AttributeValue("key"), m => m.AttributeValue("value"));
                }
            }

            var contentFolder = Path.Combine(folder, "content");
            // Only the first .schemaSet file found is used; with none, no schema set exists and
            // CheckSchema does nothing.
            var packedSchemas = Directory.Exists(contentFolder) ? Directory.GetFiles(contentFolder, "*.schemaSet").FirstOrDefault() : null;
            if (packedSchemas == null) return;

            // Each package gets a new folder under the temp path, so two packages never unpack
            // into one place; Dispose deletes it.
            _schemaFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            _schemaSet = new XmlSchemaSet();
            foreach (var schemaFile in new Pack().UnPackFiles(packedSchemas, _schemaFolder))
            {
                _schemaSet.Add(null, schemaFile.FullName);
            }
            // Compiled once here, so every CheckSchema run reuses the same set.
            _schemaSet.Compile();

            // Provider/Student/SID gives Student.SID.
            SchemaKeyFields = string.Join(",", new TreeBuilder(new Parser(_schemaSet)).KeyFields
                .Select(path => string.Join(".", path.Replace("@", "").Split('/').Reverse().Take(2).Reverse())));
        }

        /// <summary>
        /// Looks up UkPrn in the providers mapset; returns empty when that mapset is absent, UkPrn
        /// is null or the number is not in it.
        /// </summary>
        public string ProviderName
        {
            get
            {
                string name = null;
                if (MapsetLookups.TryGetValue("providers", out var providers) && UkPrn != null)
                {
                    providers.TryGetValue(UkPrn, out name);
                }
                return name ?? "";
            }
        }

        public void Subscribe(IEnumerable<IValidationListener> listeners)
        {
            // Appends to the list, so a listener subscribed twice gets each event twice.
            _listeners.AddRange(listeners);
        }

        public void WriteEvent(object sender, EventArgs e)
        {
            // Plugins report through this method too, so their failures set the same flag as
            // schema errors.
            if (e is RuleDetailEvent) _ruleFailed = true;

            foreach (var listener in _listeners)
            {
                listener.WriteEvent(sender, e);
            }
        }

        /// <summary>
        /// Runs the schema check and then every plugin. True when no rule failed.
        /// </summary>
        public bool ExecuteRules(Stream dataStream)
        {
            return Execute(dataStream, null);
        }

        /// <summary>
        /// Runs the one rule: the schema check for "Schema error", else every plugin for that id.
        /// </summary>
        public bool ExecuteSingleRule(Stream dataStream, string id)
        {
            return Execute(dataStream, id);
        }

        private bool Execute(Stream dataStream, string ruleId)
        {
            // Cleared first so that a failure from an earlier run on this package does not carry
            // over.
            _ruleFailed = false;
            if (ruleId == null || ruleId == SchemaErrorId)
            {
                // Cancellation is checked only between steps, where it throws
                // OperationCanceledException, and not while the schema check or a plugin is
                // running.
                Token?.ThrowIfCancellationRequested();
                CheckSchema(dataStream);
            }

            // A schema-only run stops here without loading any plugin.
            if (ruleId == SchemaErrorId) return !_ruleFailed;

            var libFolder = Path.Combine(_folder, "lib");
            // Every DLL under lib and its subfolders is tried; a missing lib folder means no
            // plugins run.
            var plugins = Directory.Exists(libFolder) ? Directory.GetFiles(libFolder, "*.dll", SearchOption.AllDirectories) : new string[0];
            foreach (var plugin in plugins)
            {
                Token?.ThrowIfCancellationRequested();
                var validator = ValidatorFactory.CreateValidator(new FileInfo(plugin), Token);
                // Files the factory returns no validator for are skipped.
                if (validator == null) continue;

                // The previous reader left the stream at its end, so it is rewound here; the
                // stream must therefore be seekable.
                dataStream.Position = 0;
                // The returned value is not used; the result comes from the events the plugin
                // writes to this package.
                validator.Validate(dataStream, this, ruleId);
            }

            return !_ruleFailed;
        }

        private void CheckSchema(Stream dataStream)
        {
            if (_schemaSet == null) return;

            dataStream.Position = 0;
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = _schemaSet };
            // Warnings are reported as well as errors and become detail events with Warning
            // severity.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            // Declared outside the handler and the try block so that both can read the text the
            // reader is on when a problem is reported.
            XmlReader reader = null;
            settings.ValidationEventHandler += (sender, args) =>
                WriteSchemaError(args.Message, args.Severity, args.Exception.LineNumber, args.Exception.LinePosition, reader.Value);
            try
            {
                using (reader = XmlReader.Create(dataStream, settings))
                {
                    // Reading to the end is what drives validation; each problem arrives through
                    // the handler while reading goes on.
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException exception)
            {
                // Malformed XML ends the read, and it is reported once as an Error at the line and
                // position the parser gave.
                WriteSchemaError(exception.Message, XmlSeverityType.Error, exception.LineNumber, exception.LinePosition, reader?.Value);
            }
        }

        private void WriteSchemaError(string message, XmlSeverityType severity, int line, int position, string data)
        {
            // No entity is given, so the location holds only Line, Position and, when present, the
            // data text.
            var location = new ErrorLocation(null);
            location.CreateLocation(line, position, data);
            // Going through WriteEvent sets the failure flag and passes the event to every
            // listener.
            WriteEvent(this, new RuleDetailEvent
            {
                Id = SchemaErrorId,
                Description = message,
                Severity = severity.ToString(),
                IsStructuralFailure = true,
                Location = location
            });
        }

        public void Dispose()
        {
            if (_schemaFolder != null && Directory.Exists(_schemaFolder))
            {
                // The recursive delete removes the unpacked schema files together with the folder.
                Directory.Delete(_schemaFolder, true);
            }
        }
    }
}
