/*
 * Identity members shared by the node models DCLib maps.
 */
namespace Telrevia.DataCraft.Lib.Interfaces
{
    public interface INode
    {
        string AppIdentifier { get; set; }
        string Id { get; set; }
    }
}
