/*
 * Carries one diagnostic note of a run, filled in by its sender, for the diagnostic listeners.
 */
using System;
using System.Xml.Linq;

namespace Lorvivo.Validation.Common.Events
{
    public class RuleDiagnosticEvent : EventArgs, IRuleDiagnosticEvent
    {
        public string Id { get; set; }
        public XElement Action { get; set; }
        public int? Count { get; set; }
        public TimeSpan? ElapsedTime { get; set; }
    }
}
