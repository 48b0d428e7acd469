/*
 * Scope levels; Global, being first, is the enum default.
 */
namespace Telrevia.DataCraft.Lib.Models
{
    public enum DataCraftScopes
    {
        Global,
        Leaf,
        User,
        Unit
    }
}
