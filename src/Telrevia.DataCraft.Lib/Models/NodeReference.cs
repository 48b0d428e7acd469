/*
 * Relations to another node by its AppIdentifier. The base class carries the identifier, the type
 * name and the field's extra properties. NodeReference<T> can also hold the loaded node, and it
 * takes its type name from T.
 */
using Telrevia.DataCraft.Api.Models;
using Telrevia.DataCraft.Lib.Interfaces;

namespace Telrevia.DataCraft.Lib.Models
{
    public abstract class NodeReference
    {
        public string AppIdentifier { get; set; } = "";
        public abstract string Type { get; }
        public object? ExtraProperties { get; set; }
    }

    public class NodeReference<T> : NodeReference where T : INode
    {
        public T? Node { get; set; }
        /// <summary>
        /// Computed on each read; the tests expect PetNode to give "Pet".
        /// </summary>
        public override string Type => DCLib.Instance.GetNameFromNodeType(typeof(T));

        /// <summary>
        /// Reads a relation field: its value is the related node's AppIdentifier.
        /// </summary>
        public static NodeReference<T> Parse(NodeField field)
        {
            return new NodeReference<T>()
            {
                AppIdentifier = field.Value,
                ExtraProperties = field.ExtraProperties
            };
        }
    }
}
