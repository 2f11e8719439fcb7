/*
 * XElement helpers for building element paths, reading attribute and child values with
 * empty-string defaults, and wrapping text in CDATA with a fallback when it cannot be serialised.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Lorvivo.Validation.Common
{
    public static class XElementExtension
    {
        /// <summary>
        /// Recurses to the root, so b inside a gives /a/b.
        /// </summary>
        public static string FullPath(this XElement node)
        {
            return (node.Parent != null ? node.Parent.FullPath() : "") + "/" + node.Name;
        }

        public static void SafeAddCData(this XElement parent, string value)
        {
            parent.Add(CreateSafeCData(value));
        }

        /// <summary>
        /// Serialising the CDATA in CreateCData is what can throw; on an invalid-character error it
        /// retries once with the first three characters dropped and leading quotes, commas and
        /// spaces trimmed, and any other failure, or a retry that fails, yields the text XML not
        /// well formed.
        /// </summary>
        public static XCData CreateSafeCData(string value)
        {
            XCData cData;
            try
            {
                cData = CreateCData(value);
            }
            catch (ArgumentException exception)
            {
                cData = null;
                if (exception.Message.Contains("invalid character"))
                {
                    try
                    {
                        cData = CreateCData(value.Substring(3).TrimStart('\'', ',', ' '));
                    }
                    catch
                    {
                        cData = null;
                    }
                }
            }

            if (cData == null)
            {
                cData = CreateCData("XML not well formed");
            }

            return cData;
        }

        private static XCData CreateCData(string value)
        {
            var cData = new XCData(value);
            // ToString forces the text through an XML writer, so bad content fails here rather
            // than later.
            return string.IsNullOrEmpty(cData.ToString()) ? null : cData;
        }

        /// <summary>
        /// A null element or a missing attribute both give an empty string.
        /// </summary>
        public static string AttributeValue(this XElement element, string attributeName)
        {
            if (element == null)
            {
                return "";
            }
            var a = element.Attribute(attributeName);
            return a == null ? "" : a.Value;
        }

        public static string ElementValue(this XElement element, string elementName)
        {
            var a = element.Element(elementName);
            return a == null ? "" : a.Value;
        }
    }
}
