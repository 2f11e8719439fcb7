namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// A listener that also takes named details of the run, such as KeyFields or Filename.
    /// </summary>
    public interface IEnhancedListener
    {
        void WriteElementString(string name, string value);
    }
}
