/*
 * Adds up rule detail events into summary rows and stores the named run details it is given. Each
 * detail event finds or creates the row for its rule id and description and raises that row's
 * counts; events of other types are ignored.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Schema;
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// Counts rule detail events into summary rows, one a rule id and description. Errors count
    /// as remaining issues, other severities as tolerated ones.
    /// </summary>
    public class SummaryResult : IValidationListener, IEnhancedListener
    {
        private readonly object _sync = new object();

        public ObservableCollection<SummaryIssueDto> Issues { get; set; } = new ObservableCollection<SummaryIssueDto>();
        public string KeyFieldsFound { get; private set; }
        public string Filename { get; private set; }
        public string ProcessingDuration { get; private set; }
        public string RecId { get; private set; }
        public string CollectionId { get; private set; }

        public void WriteEvent(object sender, EventArgs e)
        {
            var evt = e as IRuleDetailEvent;
            if (evt == null) return;

            // The lock keeps the find-or-add and the increments of one event together, so
            // concurrent events cannot create two rows for one rule.
            lock (_sync)
            {
                var issue = Issues.FirstOrDefault(i => i.Id == evt.Id && SummaryIssueDto.DescriptionsMatch(evt.Id, evt.Description, i.Description));
                if (issue == null)
                {
                    // A new row takes its severity and link from its first event and starts its
                    // split counts at zero so that they can be incremented.
                    issue = new SummaryIssueDto
                    {
                        Id = evt.Id,
                        Description = evt.Description,
                        Severity = evt.Severity,
                        ManualLink = evt.ManualLink,
                        ToleratedIssues = 0,
                        RemainingIssues = 0
                    };
                    Issues.Add(issue);
                }

                issue.Count++;
                // Only the exact text Error counts as remaining, and any other severity counts as
                // tolerated; two Error events and one Warning for one rule give Count 3,
                // RemainingIssues 2 and ToleratedIssues 1.
                if (evt.Severity == XmlSeverityType.Error.ToString())
                {
                    issue.RemainingIssues++;
                }
                else
                {
                    issue.ToleratedIssues++;
                }
            }
        }

        public void WriteElementString(string name, string value)
        {
            // Unknown names are ignored, and a name given again keeps only its last value.
            switch (name)
            {
                case "KeyFields":
                    KeyFieldsFound = value;
                    break;
                case "Filename":
                    Filename = value;
                    break;
                case "Duration":
                    ProcessingDuration = value;
                    break;
                case "RecId":
                    RecId = value;
                    break;
                case "CollectionId":
                    CollectionId = value;
                    break;
            }
        }
    }
}
