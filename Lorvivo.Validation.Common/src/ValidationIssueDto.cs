/*
 * Holds one detail issue as it is shown in the grid and written to the reports, built from a rule
 * detail event.
 */
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// One row of the detail grid and of the detail reports.
    /// </summary>
    public class ValidationIssueDto
    {
        public long Position { get; set; }
        public string Severity { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public string ManualLink { get; set; }
        public ErrorLocation Location { get; set; }

        /// <summary>
        /// Position is not set here and stays 0; Location is the event's own object, not a copy.
        /// </summary>
        public static ValidationIssueDto Create(RuleDetailEvent ruleDetailEvent)
        {
            return new ValidationIssueDto
            {
                Severity = ruleDetailEvent.Severity,
                Id = ruleDetailEvent.Id,
                Description = ruleDetailEvent.Description,
                ManualLink = ruleDetailEvent.ManualLink,
                Location = ruleDetailEvent.Location
            };
        }
    }
}
