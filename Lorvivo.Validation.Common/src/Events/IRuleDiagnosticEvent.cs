using System;
using System.Xml.Linq;

namespace Lorvivo.Validation.Common.Events
{
    /// <summary>
    /// A note on how the run went, written to the diagnostic results.
    /// </summary>
    public interface IRuleDiagnosticEvent
    {
        string Id { get; }
        XElement Action { get; }
        int? Count { get; }
        TimeSpan? ElapsedTime { get; }
    }
}
