using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telrevia.DataCraft.Api.Models;
using Telrevia.DataCraft.Events.Shared.Models;
using Telrevia.DataCraft.Lib.Interfaces;

namespace Telrevia.DataCraft.Lib.Models
{
    /// <summary>
    /// A list that, when extracted, only gives the items added and removed since it was loaded from a node.
    /// </summary>
    public class DataCraftList<T> : List<T>, IDataCraftList
    {
        private List<T> Loaded { get; } = new();

        public DataCraftList()
        {
        }

        public DataCraftList(IEnumerable<NodeField> values) : base(values.Select(v => (T)DCLib.Instance.GetValue(null!, typeof(T), v, v.Key)!))
        {
            // This snapshot is the baseline for diffs. The parameterless constructor leaves it
            // empty, so every item then counts as added.
            Loaded.AddRange(this);
        }

        public IEnumerable<DataCraftEventValue> GetEventValuesForProperty(string key)
        {
            var added = new List<T>(this);
            // Each loaded item cancels one equal current item. For example, loaded [math, poetry]
            // and current [poetry, chess] give added [chess] and removed [math]. ToList runs the
            // mutating Where exactly once.
            var removed = Loaded.Where(item => !added.Remove(item)).ToList();
            // Loaded is a List<T>, from which DCLib reads the item type
            var loadedProperty = typeof(DataCraftList<T>).GetProperty(nameof(Loaded), BindingFlags.NonPublic | BindingFlags.Instance)!;
            var removedValues = DCLib.Instance.GetValuesFromEnumerable(loadedProperty, removed, key).ToList();
            // Only removals are re-marked; added values keep the mode they are given.
            removedValues.ForEach(v => v.Mode = ValueMode.Remove);
            return DCLib.Instance.GetValuesFromEnumerable(loadedProperty, added, key).Concat(removedValues);
        }
    }
}
