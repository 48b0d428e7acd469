// Stand-in for the event models shared with the DataCraft server (package Telrevia.DataCraft.Events.Shared.Models),
// which no registry serves: plain data classes holding only the members that Telrevia.DataCraft.Lib uses.
using System.Collections.Generic;

namespace Telrevia.DataCraft.Events.Shared.Models;

public class DataCraftEventValue
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Relation { get; set; }
    public IEnumerable<DataCraftEventValue>? RelationValues { get; set; }
    public object? ExtraProperties { get; set; }
    public ValueMode Mode { get; set; }
}

public enum ValueMode
{
    Update,
    Add,
    Remove
}
