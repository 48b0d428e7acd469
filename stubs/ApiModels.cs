// Stand-in for the DataCraft server's API models (package Telrevia.DataCraft.Api.Models), which no registry serves:
// plain data classes holding only the members that Telrevia.DataCraft.Lib uses.
using System.Collections.Generic;

namespace Telrevia.DataCraft.Api.Models;

public class Node
{
    public string Id { get; set; } = "";
    public string AppIdentifier { get; set; } = "";
    public string Type { get; set; } = "";
    public List<NodeField> Fields { get; set; } = new();
}

public class NodeField
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public string ValueType { get; set; } = "";
    public object? ExtraProperties { get; set; }
}

public class NodeFieldTyped<T>
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public string Relation { get; set; } = "";
    public string ValueType { get; set; } = "";
    public T? ExtraProperties { get; set; }
}
