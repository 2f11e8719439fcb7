/*
 * Keeps the list of summary issues and narrows it with string filters whose first character is '+'
 * (include) or '-' (exclude). The first filter added after construction or Clear snapshots the
 * current issues. Every later filter change re-evaluates that snapshot against all active filters
 * and replaces the contents of SummaryIssues in place. The AddFilterWith methods build filter text
 * from a dotted issue id, and FilterLabel renders the active filters as text. ResetFilter drops
 * the filters but keeps the snapshot, while Clear drops everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Lorvivo.Validation.Common;
using NuGet;

namespace Lorvivo.Validation.Kit
{
    public class SummaryCollection
    {
        public ObservableCollection<SummaryIssueDto> SummaryIssues = new ObservableCollection<SummaryIssueDto>();
        public readonly List<string> Filters = new List<string>();
        public int Count => SummaryIssues.Count;
        public bool IsFiltered => Filters.Any();
        public const string IncludeFilterType = "Include";
        private const string IncludeFilterSymbol = "+";
        public const string ExcludeFilterType = "Exclude";
        private const string ExcludeFilterSymbol = "-";
        /// <summary>
        /// Full issue list captured by the first AddFilter; null until a filter is added after
        /// construction or Clear.
        /// </summary>
        private List<SummaryIssueDto> _originalSummaryIssues;

        /// <summary>
        /// An include filter replaces every existing filter, while exclude filters accumulate; each
        /// call re-filters from the full list captured on the first call since the last Clear.
        /// </summary>
        public void AddFilter(string value)
        {
            if (GetFilterMode(value) == IncludeFilterSymbol)
            {
                Filters.Clear();
            }

            Filters.Add(value);

            // create a full list if not previously a filtered list of issues
            if (_originalSummaryIssues == null)
            {
                _originalSummaryIssues = new List<SummaryIssueDto>();
                _originalSummaryIssues.AddRange(SummaryIssues);
            }

            // The query runs over the snapshot rather than SummaryIssues because it is lazy, and
            // SetIssues clears SummaryIssues before enumerating it.
            var issuesToAdd = _originalSummaryIssues.Where(IssueSurvivesFilters);
            SetIssues(issuesToAdd);
        }

        private static string GetFilterMode(string value)
        {
            // Blank or whitespace filters count as include filters, and their empty match text
            // lets every issue through.
            return string.IsNullOrWhiteSpace(value) ? IncludeFilterSymbol : value.Substring(0, 1);
        }

        private bool IssueSurvivesFilters(SummaryIssueDto i)
        {
            foreach (var f in Filters)
            {
                // get the filter mode - include or exclude
                var filterMode = GetFilterMode(f);
                // A filter with exactly four dots is matched as raw text; anything else is wrapped
                // in dots so it matches whole segments, e.g. "-Account.Name" looks for
                // ".Account.Name." in the id.
                var format = f.Count(c => c == '.') == 4 ? "{0}" : ".{0}.";
                var filterText = string.IsNullOrWhiteSpace(f) ? "" : string.Format(format, f.Substring(1));

                // An issue must contain every include text and no exclude text; the first filter
                // it fails rejects it.
                if (filterMode == IncludeFilterSymbol && !i.Id.Contains(filterText))
                {
                    return false;
                }

                if (filterMode == ExcludeFilterSymbol && i.Id.Contains(filterText))
                {
                    return false;
                }
            }

            return true;
        }

        private void SetIssues(IEnumerable<SummaryIssueDto> issuesToAdd)
        {
            // The same ObservableCollection instance is reused, so anything observing its change
            // notifications sees the new rows.
            SummaryIssues.Clear();

            SummaryIssues.AddRange(issuesToAdd);
        }

        public void Clear()
        {
            SummaryIssues.Clear();
            Filters.Clear();
            _originalSummaryIssues = null;
        }

        /// <summary>
        /// Example: filters "+c", "-b", "-a" give "Hiding: a, b Showing: c"; Trim removes the stray
        /// space when one part is empty.
        /// </summary>
        public string FilterLabel => (FilterLabelFor(ExcludeFilterSymbol, "Hiding") + " " + FilterLabelFor(IncludeFilterSymbol, "Showing")).Trim();

        private string FilterLabelFor(string symbol, string label)
        {
            var entityFields = "";
            var entityFieldFilters = Filters.Where(s => s.StartsWith(symbol)).Select(s => s.Substring(1)).ToList();
            if (!entityFieldFilters.Any())
            {
                return entityFields;
            }

            var entityFilterList = entityFieldFilters.OrderBy(s => s).Aggregate((c, s) => $"{c}, {s}");
            if (!string.IsNullOrWhiteSpace(entityFilterList))
            {
                entityFields = entityFields + label + ": " + entityFilterList.Trim(',', ' ');
            }

            return entityFields;
        }

        /// <summary>
        /// Restores the snapshot without clearing it, so later filters still work from the same
        /// full list. Before any filter there is no snapshot, and the rows are already the full
        /// list.
        /// </summary>
        public void ResetFilter()
        {
            Filters.Clear();
            if (_originalSummaryIssues == null) return;
            SetIssues(_originalSummaryIssues);
        }

        public void AddFilterWithEntityField(string id, string filterMode)
        {
            // Any mode other than IncludeFilterType produces an exclude filter.
            var includedOrExcludedFilter = (filterMode == IncludeFilterType ? IncludeFilterSymbol : ExcludeFilterSymbol) + GetEntityFieldFromId(id);
            AddFilter(includedOrExcludedFilter);
        }

        private string GetEntityFieldFromId(string id)
        {
            // Keeps the third and fourth dot-separated segments, e.g. "X.Y.Account.Name.Rule"
            // gives "Account.Name", which IssueSurvivesFilters then wraps in dots.
            return id.Split('.').Skip(2).Take(2).Aggregate((a, s) => $"{a}.{s}").Trim('.');
        }

        public void AddFilterWithEntity(string id, string filterMode)
        {
            var includedOrExcludedFilter = (filterMode == IncludeFilterType ? IncludeFilterSymbol : ExcludeFilterSymbol) + GetEntityFromId(id);
            AddFilter(includedOrExcludedFilter);
        }

        private static string GetEntityFromId(string id)
        {
            // Takes only the third segment, e.g. "X.Y.Account.Name.Rule" gives "Account".
            return id.Split('.').Skip(2).FirstOrDefault();
        }

        public void AddFilterWithId(string id, string filterMode)
        {
            var includedOrExcludedFilter = (filterMode == IncludeFilterType ? IncludeFilterSymbol : ExcludeFilterSymbol) + id;
            AddFilter(includedOrExcludedFilter);
        }
    }
}
