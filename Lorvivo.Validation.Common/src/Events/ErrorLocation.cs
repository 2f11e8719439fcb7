using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Lorvivo.Validation.Common.Events
{
    /// <summary>
    /// Where an issue was found, as a list of Value elements with a name attribute.
    /// </summary>
    public class ErrorLocation
    {
        private readonly List<XElement> _data = new List<XElement>();

        public IEnumerable<XElement> Data => _data;

        /// <summary>
        /// Takes each field of the entity that has no child elements, named Entity.Field, so
        /// Student/SID gives Student.SID.
        /// </summary>
        public ErrorLocation(XElement entity)
        {
            if (entity == null) return;

            foreach (var field in entity.Elements().Where(e => !e.HasElements))
            {
                AddValue(entity.Name.LocalName + "." + field.Name.LocalName, field.Value);
            }
        }

        public void CreateLocation(int? line, int? position, string data)
        {
            if (line != null) AddValue("Line", line.ToString());
            if (position != null) AddValue("Position", position.ToString());
            if (data != null) AddValue("data", data);
        }

        internal void AddValue(string name, string value)
        {
            _data.Add(new XElement("Value", new XAttribute("name", name), value));
        }

        public override string ToString()
        {
            return string.Join(", ", _data.Select(v => v.AttributeValue("name") + " " + v.Value));
        }
    }
}
