using System.IO;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// A checker plugin of a rules package. It writes each failure as a RuleDetailEvent to the
    /// package and returns false when a rule failed; a null ruleId runs every rule.
    /// </summary>
    public interface IValidator
    {
        bool Validate(Stream dataStream, Package package, string ruleId);
    }
}
