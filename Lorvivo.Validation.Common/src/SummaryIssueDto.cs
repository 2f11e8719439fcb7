using System.ComponentModel;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// One row of the summary grid: a rule and description with the number of issues found. The
    /// counts raise PropertyChanged, so a bound grid shows them growing during a run.
    /// </summary>
    public class SummaryIssueDto : INotifyPropertyChanged
    {
        private int _count;
        private int? _toleratedIssues;
        private int? _remainingIssues;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Description { get; set; }
        public string Severity { get; set; }
        public string ManualLink { get; set; }

        /// <summary>
        /// The description up to its first line break.
        /// </summary>
        public string ShortDescription => Description?.Split('\r', '\n')[0];

        public int Count
        {
            get { return _count; }
            set { _count = value; OnPropertyChanged(nameof(Count)); }
        }

        public int? ToleratedIssues
        {
            get { return _toleratedIssues; }
            set { _toleratedIssues = value; OnPropertyChanged(nameof(ToleratedIssues)); }
        }

        public int? RemainingIssues
        {
            get { return _remainingIssues; }
            set { _remainingIssues = value; OnPropertyChanged(nameof(RemainingIssues)); }
        }

        public static bool DescriptionsMatch(string ruleId, string detailDescription, string summaryDescription)
        {
            return detailDescription == summaryDescription;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
