using System;

namespace Lorvivo.Validation.Common.Events
{
    /// <summary>
    /// Tells the progress listener which collection the data file belongs to.
    /// </summary>
    public class ProgressEvent : EventArgs
    {
        public string RecId { get; set; }
        public string CollectionId { get; set; }
    }
}
