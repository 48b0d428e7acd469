using System;

namespace Telrevia.DataCraft.Lib.Attributes
{
    /// <summary>
    /// Properties with this attribute are neither read from nor written to a node.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataCraftIgnoreAttribute : Attribute
    {
    }
}
