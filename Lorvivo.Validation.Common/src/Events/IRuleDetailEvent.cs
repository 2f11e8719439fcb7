namespace Lorvivo.Validation.Common.Events
{
    /// <summary>
    /// A failure of one rule, as the listeners see it.
    /// </summary>
    public interface IRuleDetailEvent
    {
        string Id { get; }
        string Description { get; }
        string Severity { get; }
        string ManualLink { get; }
    }
}
