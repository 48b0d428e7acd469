/*
 * Wraps a node property that may not be loaded. The base type holds the owning node and the
 * property name. The constructor that takes a value sets HasValue, and DCLib uses it when fields
 * exist; ExtractNodeValues skips wrappers without a value.
 */
using Telrevia.DataCraft.Lib.Interfaces;

namespace Telrevia.DataCraft.Lib.Models
{
    public abstract class DataCraftLazyLoad
    {
        public readonly INode parent;
        public readonly string propertyName;
        public bool HasValue { get; set; }

        public DataCraftLazyLoad(INode parent, string propertyName)
        {
            this.parent = parent;
            this.propertyName = propertyName;
        }
    }

    public class DataCraftLazyLoad<T> : DataCraftLazyLoad
    {
        public T? Value { get; set; }

        public DataCraftLazyLoad(INode parent, string propertyName) : base(parent, propertyName)
        {

        }

        public DataCraftLazyLoad(INode parent, string propertyName, T? value) : base(parent, propertyName)
        {
            this.Value = value;
            this.HasValue = true;
        }
    }
}
