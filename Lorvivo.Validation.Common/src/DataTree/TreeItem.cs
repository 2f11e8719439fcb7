using System.Collections.Generic;
using System.Linq;

namespace Lorvivo.Validation.Common.DataTree
{
    /// <summary>
    /// One element of the schema tree, with its occurrence limits.
    /// </summary>
    public class TreeItem
    {
        public string Name { get; }
        public decimal? MinOccurs { get; }
        public decimal? MaxOccurs { get; }
        public TreeItem Parent { get; private set; }
        public List<TreeItem> Children { get; } = new List<TreeItem>();
        public bool IsKey { get; set; }

        public TreeItem(string name, decimal? minOccurs = null, decimal? maxOccurs = null)
        {
            Name = name;
            MinOccurs = minOccurs;
            MaxOccurs = maxOccurs;
        }

        /// <summary>
        /// The names from the root down, such as /Provider/Student/SID.
        /// </summary>
        public string FullPath => (Parent?.FullPath ?? "") + "/" + Name;

        public TreeItem Add(TreeItem child)
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }

        /// <summary>
        /// This item or the first descendant of that name, depth first; null when there is none.
        /// </summary>
        public TreeItem Find(string name)
        {
            return Name == name ? this : Children.Select(c => c.Find(name)).FirstOrDefault(f => f != null);
        }
    }
}
