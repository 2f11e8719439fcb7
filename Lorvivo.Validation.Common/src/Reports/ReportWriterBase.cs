/*
 * Gives report writers shared helpers: turning an issue's location elements into name/value pairs,
 * pulling out the pairs whose names match the configured key fields, and deciding whether an issue
 * passes the Id filter. KeyFields must be set before either key-field helper runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lorvivo.Validation.Common.Annotations;

namespace Lorvivo.Validation.Common.Reports
{
    public abstract class ReportWriterBase
    {
        protected List<string> KeyFields;
        /// <summary>
        /// Null or empty means every issue is included.
        /// </summary>
        public List<string> FilterIdList;

        public abstract void Save(Stream stream, [CanBeNull] string resultFileName = null);

        /// <summary>
        /// Moves matching pairs out of locationValues in place, renaming each to its key field
        /// name; decrementing i after RemoveAt keeps the next element from being skipped.
        /// </summary>
        protected List<KeyValuePair<string, string>> ExtractKeyFields(List<KeyValuePair<string, string>> locationValues)
        {
            var keyFields = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < locationValues.Count; i++)
            {
                var locationValue = locationValues[i];
                var keyFieldName = KeyFieldNameFor(locationValue.Key);
                if (!string.IsNullOrWhiteSpace(keyFieldName))
                {
                    keyFields.Add(new KeyValuePair<string, string>(keyFieldName, locationValue.Value));
                    locationValues.RemoveAt(i);
                    i--;
                }
            }
            return keyFields;
        }

        /// <summary>
        /// Returns the key field a raw location name stands for, or null.
        /// </summary>
        private string KeyFieldNameFor(string rawKey)
        {
            var keyField = KeyFields.FirstOrDefault(k => k == rawKey);
            if (!string.IsNullOrWhiteSpace(keyField))
            {
                // Exact match
                return keyField;
            }

            // A dotted name such as ns.Code drops everything up to the first dot and must then
            // equal a key field exactly, giving Code.
            if (rawKey.Contains("."))
            {
                // We have a namespace - remove it before matching
                var fieldOnly = rawKey.Substring(rawKey.IndexOf(".", StringComparison.Ordinal) + 1);
                return !KeyFields.Any(k => k == fieldOnly) ? null : fieldOnly;
            }

            // No namespace - match with end only
            var fieldAndSeparator = "." + rawKey.Substring(rawKey.IndexOf(".", StringComparison.Ordinal) + 1);

            var matchingKeyField = KeyFields.FirstOrDefault(k => k.EndsWith(fieldAndSeparator));
            return string.IsNullOrWhiteSpace(matchingKeyField) ? null : matchingKeyField;
        }

        protected static List<KeyValuePair<string, string>> XmlDeserializeLocationValues(IEnumerable<XElement> data)
        {
            return data.Select(location => new KeyValuePair<string, string>(location.AttributeValue("name"), location.Value)).ToList();
        }

        /// <summary>
        /// Remembers the last Id looked up, so a run of issues sharing one Id checks the list once.
        /// </summary>
        private string _lastFilterId = "";
        private bool _lastFilterResult = true;

        protected bool IncludedInFilter(ValidationIssueDto detailedIssue)
        {
            if (!string.IsNullOrWhiteSpace(_lastFilterId) && _lastFilterId == detailedIssue.Id)
            {
                // Cache Id
                return _lastFilterResult;
            }

            // Checked after the cache, but with no filter nothing is cached, so every issue is
            // included.
            if ((FilterIdList == null) || !FilterIdList.Any()) return true; // no filter, return all

            _lastFilterId = detailedIssue.Id;
            _lastFilterResult = FilterIdList.Contains(detailedIssue.Id);
            return _lastFilterResult;
        }
    }
}
