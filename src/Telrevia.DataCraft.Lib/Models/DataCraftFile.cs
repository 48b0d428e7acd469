/*
 * Represents a node's file field. DCLib.GetValue finds Parse through its static (INode, NodeField)
 * signature; Parse sets HasFile true and converts the field's extra properties with
 * DCLib.Instance.JsonObjectHandler. CreateEmpty builds a placeholder with HasFile false when no
 * field exists.
 */
using System;
using Telrevia.DataCraft.Lib.Interfaces;
using Telrevia.DataCraft.Api.Models;

namespace Telrevia.DataCraft.Lib.Models;

[Serializable]
public class DataCraftFile : NodeFieldTyped<DataCraftFileProperties>
{
    public INode Node { get; set; } = null!;
    public bool HasFile { get; set; }
    public static DataCraftFile Parse(INode node, NodeField field)
    {
        return new DataCraftFile()
        {
            HasFile = true,
            Node = node,
            Key = field.Key,
            Value = field.Value,
            Relation = field.Value,
            ValueType = field.ValueType,
            ExtraProperties = (DataCraftFileProperties)DCLib.Instance.JsonObjectHandler(typeof(DataCraftFileProperties), field.ExtraProperties)
        };
    }

    public static DataCraftFile CreateEmpty(INode node, string key)
    {
        return new DataCraftFile()
        {
            HasFile = false,
            Node = node,
            Key = key
        };
    }
}

/// <summary>
/// File name and content type, filled from the field's extra properties.
/// </summary>
public class DataCraftFileProperties
{
    public string FileName { get; set; }
    public string ContentType { get; set; }
}
