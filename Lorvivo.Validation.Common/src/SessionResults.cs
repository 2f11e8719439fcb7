using System;
using System.Collections.Generic;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// The listeners of one run: detailed and diagnostic results written into the folder given
    /// (to the console when it is ""), the summary, and the progress listener when set.
    /// </summary>
    public class SessionResults : IDisposable
    {
        public DetailedResults Detailed { get; }
        public IValidationListener SummaryResult { get; } = new SummaryResult();
        public IValidationListener DiagnosticResult { get; }
        public IValidationListener Progress { get; set; }

        public SessionResults(string path)
        {
            Detailed = new DetailedResults(path);
            DiagnosticResult = new DiagnosticResults(path);
        }

        public IEnumerable<IValidationListener> Listeners
        {
            get
            {
                yield return Detailed;
                yield return SummaryResult;
                yield return DiagnosticResult;
                if (Progress != null) yield return Progress;
            }
        }

        public void Dispose()
        {
            Detailed.Dispose();
            ((DiagnosticResults)DiagnosticResult).Dispose();
        }
    }
}
