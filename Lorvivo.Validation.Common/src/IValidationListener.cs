using System;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// Receives every event of a run; each listener keeps the event types it handles.
    /// </summary>
    public interface IValidationListener
    {
        void WriteEvent(object sender, EventArgs e);
    }
}
