using System;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// Turns the five predefined XML entity references back into the characters they stand for.
    /// </summary>
    public class XmlHelper
    {
        public static string ReplaceControlCharacters(string text)
        {
            text = text.Replace("&gt;", ">");
            text = text.Replace("&lt;", "<");
            // Runs after the &gt; and &lt; replacements, so "&amp;lt;" ends up as "<" rather than
            // "&lt;".
            text = text.Replace("&amp;", "&");
            text = text.Replace("&quot;", "\"");
            text = text.Replace("&apos;", "'");
            return text;
        }
    }
}
