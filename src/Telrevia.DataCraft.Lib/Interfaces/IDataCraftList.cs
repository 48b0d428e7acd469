namespace Telrevia.DataCraft.Lib.Interfaces
{
    /// <summary>
    /// Marks a list that only sends what was added and removed since it was loaded.
    /// </summary>
    public interface IDataCraftList
    {
    }
}
