/*
 * Maps node records to and from plain C# classes by reflection. ToNode builds a typed node from a
 * node's field list and sends each public property through GetNodePropertyValue and the GetValue
 * overloads, which choose a parser from the property's type. ExtractNodeValues goes the other way:
 * it walks a node's properties, emits DataCraftEventValue entries, and recurses into referenced
 * nodes up to maxDepth. One shared instance, created lazily under a lock, holds replaceable
 * delegates for JSON conversion and logging plus an optional extra parser type, so assigning those
 * fields changes behaviour for every user of Instance. Properties marked with
 * DataCraftIgnoreAttribute are skipped in both directions.
 */
using System.Reflection;
using Telrevia.DataCraft.Api.Models;
using Telrevia.DataCraft.Lib.Attributes;
using Telrevia.DataCraft.Lib.Interfaces;
using Telrevia.DataCraft.Lib.Models;
using Telrevia.DataCraft.Events.Shared.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telrevia.DataCraft.Lib;

public class DCLib
{
    /// <summary>
    /// Turns a loosely typed JSON object into the requested type; DataCraftFile.Parse uses it for a
    /// field's ExtraProperties.
    /// </summary>
    public delegate object JsonObjectConverter(Type type, object jsonObject);
    public delegate string DCJsonSerialize(object o);
    public delegate object DCJsonDeserialize(Type t, string o);
    public delegate void LogFunction(string log);

    private static DCLib? _instance = null;
    private static readonly object _lock = new();

    public static DCLib Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    // The second null check inside the lock stops two threads that both saw null
                    // from each building an instance: only the first thread to take the lock
                    // constructs it.
                    if (_instance == null)
                    {
                        _instance = new DCLib();
                    }
                }
            }
            return _instance;
        }
    }


    public string DefaultUserScopeId { get; set; } = "";
    public string DefaultLeafScopeId { get; set; } = "";
    /// <summary>
    /// Returns the object unchanged when it already has the requested runtime type. Otherwise the
    /// object must be a JsonElement, which is deserialized with case-insensitive property names;
    /// any other runtime type makes the cast throw InvalidCastException.
    /// </summary>
    public JsonObjectConverter JsonObjectHandler = (type, jsonObject) =>
    {
        if(jsonObject.GetType() == type)
            return jsonObject;
        else{
            return JsonSerializer.Deserialize((JsonElement)jsonObject, type, new JsonSerializerOptions(){PropertyNameCaseInsensitive=true})!;
        }};

    /// <summary>
    /// IgnoreCycles writes null at a repeated reference instead of throwing, so object graphs that
    /// point back to themselves still serialize.
    /// </summary>
    public DCJsonSerialize DCJsonSerializer = (o) => JsonSerializer.Serialize(o, new JsonSerializerOptions()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    });

    /// <summary>
    /// Used by GetValue for dictionaries and by DataCraftJsonModel.Parse, with the same cycle
    /// handling as the serializer.
    /// </summary>
    public DCJsonDeserialize DCJsonDeserializer = (t, o) => JsonSerializer.Deserialize(o, t, new JsonSerializerOptions()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    })!;

    /// <summary>
    /// Defaults to a no-op, so the trace messages below are discarded until a function is assigned.
    /// </summary>
    public LogFunction LogHandler = (log) => { };

    /// <summary>
    /// When set, GetValue falls back to a static Parse{TypeName}(string) method on this type for
    /// types that have no Parse of their own.
    /// </summary>
    public Type? AdditionalParseClass = null;

    private DCLib()
    {

    }
    /// <summary>
    /// Method used to get node from entity loaded from both server and in-memory event stream
    /// </summary>
    /// <typeparam name="T">Node to get type of</typeparam>
    /// <param name="e">Node Event value object</param>
    /// <returns></returns>
    public T ToNode<T>(Telrevia.DataCraft.Api.Models.Node e) where T : INode, new()
    {
        LogHandler($"ToNode called for {e.Type}: {e.AppIdentifier}");
        // The INode members are set here, and the loop below sets them again when T exposes them
        // as public properties.
        var node = new T
        {
            AppIdentifier = e.AppIdentifier,
            Id = e.Id
        };
        var typeProperties = typeof(T).GetProperties();

        // Keys are lower-cased once so fields match properties without regard to case, e.g. a
        // field "title" fills property Title.
        var eventValues = e.Fields.Select(v => new { lowerCaseKey = v.Key.ToLowerInvariant(), eventValue = v });

        foreach (var property in typeProperties)
        {
            if (!Attribute.IsDefined(property, typeof(DataCraftIgnoreAttribute)))
            {
                LogHandler($"Processing property {property.Name}");
                if (property.Name == "AppIdentifier")
                {
                    LogHandler("Setting AppIdentifier");
                    property.SetValue(node, e.AppIdentifier);
                }
                else if (property.Name == "Id")
                {
                    LogHandler("Setting Id");
                    property.SetValue(node, e.Id);
                }
                else if (property.Name == "Scope")
                {
                    LogHandler("Setting Scope");
                    // Scope is read from the "_scope" field. A missing field, or any value other
                    // than leaf, user or unit in any casing, becomes Global.
                    var scope = e.Fields.FirstOrDefault(f => f.Key.ToLowerInvariant() == "_scope")?.Value ?? "global";
                    switch (scope.ToLowerInvariant())
                    {
                        case "leaf":
                            property.SetValue(node, DataCraftScopes.Leaf);
                            continue;
                        case "user":
                            property.SetValue(node, DataCraftScopes.User);
                            continue;
                        case "unit":
                            property.SetValue(node, DataCraftScopes.Unit);
                            continue;
                        default:
                            property.SetValue(node, DataCraftScopes.Global);
                            continue;

                    }
                }
                else if (property.Name == "ScopeId")
                {
                    // ScopeId is read from "_scope_id" and becomes an empty string when that field
                    // is absent.
                    var scopeId = e.Fields.FirstOrDefault(f => f.Key.ToLowerInvariant() == "_scope_id")?.Value ?? "";
                    LogHandler("Setting ScopeId to " + scopeId);
                    property.SetValue(node, scopeId);
                }
                else
                {
                    // Every field with a matching key is passed on, so collection properties
                    // receive all entries, while scalar properties keep only the last one in
                    // GetValue.
                    var nodeFields = eventValues.Where(ev => ev.lowerCaseKey == property.Name.ToLowerInvariant()).Select(v => v.eventValue);
                    if (nodeFields != null)
                    {

                        property.SetValue(node, GetNodePropertyValue(node, property, nodeFields));
                    }
                    else
                    {
                        LogHandler($"No values found for this property");
                    }
                }
            }
        }
        LogHandler("Returning node");

        return node;
    }

    /// <summary>
    /// Lazy-load properties are built with (node, property name, parsed value) when at least one
    /// field exists, and that constructor marks them HasValue. With no field they are built with
    /// (node, property name) only. The value is parsed as the wrapper's first generic argument.
    /// </summary>
    public object GetNodePropertyValue<T>(T node, PropertyInfo property, IEnumerable<NodeField> values) where T : INode, new()
    {
        if (typeof(DataCraftLazyLoad).IsAssignableFrom(property.PropertyType))
        {
            if (values.Any())
            {
                return Activator.CreateInstance(property.PropertyType, node, property.Name, GetValue(node, property.PropertyType.GenericTypeArguments.First(), values, property.Name))!;
            }
            else
            {
                return Activator.CreateInstance(property.PropertyType, node, property.Name)!;
            }
        }
        else
        // If it's a dictionary it must be parsed as a json string
        if (typeof(IDictionary).IsAssignableFrom(property.PropertyType))
        {
            // Dictionaries are stored as a single JSON field, so only the first matching field is
            // read.
            var value = values.FirstOrDefault();
            if (value is not null)
            {
                return GetValue(node, property.PropertyType, value, property.Name)!;
            }
            else
            {
                // With no field, a dictionary property gets an empty instance from its
                // parameterless constructor rather than null.
                return Activator.CreateInstance(property.PropertyType)!;
            }
        }
        else
        {
            return GetValue(node, property.PropertyType, values, property.Name)!;
        }
    }

    /// <summary>
    /// Builds the write-side list for a node: each property becomes zero or more
    /// DataCraftEventValue entries keyed by property name, with Scope and ScopeId renamed to _scope
    /// and _scope_id. maxDepth limits how many levels of referenced nodes are embedded as
    /// RelationValues; with the defaults (0, 0), references carry only their AppIdentifier and
    /// type.
    /// </summary>
    public IEnumerable<DataCraftEventValue> ExtractNodeValues(INode node, int maxDepth = 0, int currentDepth = 0)
    {
        LogHandler($"Extracting node values for {node.GetType().FullName}: {node.AppIdentifier}");
        var eventValues = new List<DataCraftEventValue>();
        foreach (var property in node.GetType().GetProperties())
        {
            // Skip properties ignored with the DataCraftIgnore Attribute
            if (property.Name != "Id" &&
                property.Name != "AppIdentifier" &&
                !Attribute.IsDefined(property, typeof(DataCraftIgnoreAttribute)))
            {
                var propertyKey = property.Name;
                var propertyInfo = property;
                // propertyInfo and propertyValue name the property read below and the object it is
                // read from. For a lazy load they are switched to the wrapper's Value property and
                // the wrapper itself, so the rest of the loop sees the wrapped value.
                object propertyValue = node;

                if (property.Name == "Scope")
                {
                    propertyKey = "_scope";
                }
                else if (property.Name == "ScopeId")
                {
                    propertyKey = "_scope_id";
                }
                // Skip properties with DataCraftFile types
                if (typeof(DataCraftFile).IsAssignableFrom(property.PropertyType)
                    || (IsPropertyACollection(property.PropertyType)
                        && (
                            (property.PropertyType.IsGenericType && typeof(DataCraftFile).IsAssignableFrom(property.PropertyType.GenericTypeArguments.FirstOrDefault()))
                            || (property.PropertyType.IsArray && typeof(DataCraftFile).IsAssignableFrom(property.PropertyType.GetElementType()))
                           )))
                {
                    LogHandler($"Skipping filetype property {property.Name}, since Files need to be updated with a seperate upload call.");
                    continue;
                }
                // The property is a lazyload, whoohoo!
                if (typeof(DataCraftLazyLoad).IsAssignableFrom(property.PropertyType))
                {
                    var lazyLoad = (DataCraftLazyLoad?)property.GetValue(node);
                    // A lazy load that is null or has no value emits nothing. A null plain
                    // property, by contrast, emits an empty Update entry.
                    if (lazyLoad == null || !lazyLoad.HasValue)
                    {
                        continue;
                    }
                    else
                    {
                        propertyInfo = property.PropertyType.GetProperty("Value")!;
                        propertyValue = lazyLoad;
                    }
                }

                // A reference writes the target's AppIdentifier and node type. The target's own
                // values are embedded only while currentDepth < maxDepth, e.g. with maxDepth 1 the
                // first level is embedded and references inside it are not.
                if (typeof(NodeReference).IsAssignableFrom(propertyInfo.PropertyType))
                {
                    var propertyValueRef = (NodeReference?)propertyInfo.GetValue(propertyValue);
                    if (propertyValueRef is not null)
                    {
                        eventValues.Add(new DataCraftEventValue()
                        {
                            Key = propertyKey,
                            Value = propertyValueRef.AppIdentifier,
                            Type = "NodeRelation",
                            Relation = propertyValueRef.Type,
                            RelationValues = currentDepth < maxDepth
                                ? GetNodeValues(propertyInfo, propertyValueRef, maxDepth, currentDepth + 1)
                                : null,
                            ExtraProperties = propertyValueRef.ExtraProperties
                        });
                    }
                }
                else
                // The property extends List type, which will add values instead of overwriting them
                if (IsPropertyACollection(propertyInfo.PropertyType))
                {
                    // Comparing Name compares the generic name with its arity suffix, so any
                    // closed DataCraftList<X> takes this branch and the list supplies its own
                    // entries.
                    if (typeof(DataCraftList<>).Name == propertyInfo.PropertyType.Name)
                    {
                        LogHandler($"Extracting values from DataCraft List");
                        eventValues.AddRange(GetValuesFromDataCraftList(propertyInfo, propertyInfo.GetValue(propertyValue), propertyKey));
                    }
                    else
                    {
                        // Other collections emit an empty Update entry first, which the log
                        // describes as replacing earlier values, then one Add entry per non-null
                        // element.
                        var collectionType = propertyInfo.PropertyType.GenericTypeArguments.FirstOrDefault() ?? propertyInfo.PropertyType.GetElementType()!;
                        LogHandler($"WARNING: Extracting values from non-datacraft-list {node.GetType().Name}.{propertyInfo.Name}, therefore deleting and overwriting all previous values with whatever is currently in the list/array.");
                        eventValues.Add(new DataCraftEventValue()
                        {
                            Key = propertyKey,
                            Value = "",
                            Type = GetValueType(propertyInfo, collectionType),
                            Mode = ValueMode.Update
                        });
                        eventValues.AddRange(GetValuesFromEnumerable(propertyInfo, propertyInfo.GetValue(propertyValue), propertyKey));
                    }

                }
                else
                {
                    // For a null value, an empty Update entry is written, except for _scope and
                    // _scope_id, which are left out entirely.
                    var propertyValueBasic = propertyInfo.GetValue(propertyValue);
                    // delete value if no value is defined (no scopes are allowed to be deleted)
                    if (propertyValueBasic == null)
                    {
                        // No scopes are allowed to be deleted
                        if (!propertyKey.StartsWith("_scope"))
                        {
                            eventValues.Add(new DataCraftEventValue()
                            {
                                Key = propertyKey,
                                Value = "",
                                Type = GetValueType(propertyInfo, propertyInfo.PropertyType),
                                Mode = ValueMode.Update
                            });
                        }
                    }
                    else
                    {
                        string value;
                        // Dictionaries are written as JSON and DateTime values in the round-trip
                        // "o" format; a boxed DateTime? with a value also matches that case.
                        // Everything else uses ToString.
                        if (typeof(IDictionary).IsAssignableFrom(propertyInfo.PropertyType))
                        {
                            LogHandler($"Serializing dictionary {propertyInfo.Name} as JSON");
                            value = DCJsonSerializer(propertyValueBasic);
                        }
                        else if (propertyValueBasic is DateTime date)
                        {
                            value = date.ToString("o");
                        }
                        else
                        {
                            value = propertyValueBasic!.ToString()!;
                        }
                        eventValues.Add(new DataCraftEventValue()
                        {
                            Key = propertyKey,
                            Value = value!,
                            Type = GetValueType(propertyInfo, propertyInfo.PropertyType)
                        });
                    }
                }
            }
        }
        return eventValues;
    }

    /// <summary>
    /// Calls the list's own GetEventValuesForProperty by reflection with the key; a null list
    /// yields no entries.
    /// </summary>
    private IEnumerable<DataCraftEventValue> GetValuesFromDataCraftList(PropertyInfo property, object? datacraftList, string keyName)
    {
        if (datacraftList == null)
            return Array.Empty<DataCraftEventValue>();
        var data = (IEnumerable<DataCraftEventValue>?)datacraftList.GetType().GetMethod("GetEventValuesForProperty")!.Invoke(datacraftList, new object[] { keyName });

        return data!;
    }
    /// <summary>
    /// Produces one Add entry per non-null element; null elements are skipped. References become
    /// NodeRelation entries with the target's AppIdentifier. Other elements are written as strings,
    /// with dates in round-trip format, and their type comes from the first generic argument or the
    /// array element type.
    /// </summary>
    internal IEnumerable<DataCraftEventValue> GetValuesFromEnumerable(PropertyInfo property, object? list, string keyName)
    {
        if (list == null)
            return Array.Empty<DataCraftEventValue>();
        var collectionType = property.PropertyType.GenericTypeArguments.FirstOrDefault() ?? property.PropertyType.GetElementType()!;
        var separatedList = new List<DataCraftEventValue>();

        foreach (var val in (IEnumerable)list)
        {
            if (val != null)
            {
                if (typeof(NodeReference).IsAssignableFrom(val.GetType()))
                {
                    var refVal = (NodeReference)val;
                    separatedList.Add(new DataCraftEventValue()
                    {
                        Mode = ValueMode.Add,
                        Key = keyName,
                        Value = refVal.AppIdentifier,
                        Type = "NodeRelation",
                        Relation = refVal.Type,
                        ExtraProperties = refVal.ExtraProperties
                    });
                }
                else
                {
                    var strValue = "";
                    if (val is DateTime date)
                    {
                        strValue = date.ToString("o");
                    }
                    else
                    {
                        strValue = val.ToString();
                    }
                    separatedList.Add(new DataCraftEventValue()
                    {
                        Mode = ValueMode.Add,
                        Key = keyName,
                        Value = strValue!,
                        Type = GetValueType(property, collectionType)
                    });
                }
            }
        }
        return separatedList;
    }

    private IEnumerable<DataCraftEventValue>? GetNodeValues(PropertyInfo propertyInfo, object nodeReference, int maxDepth = 0, int currentDepth = 0)
    {
        if (typeof(NodeReference<>).IsAssignableFrom(propertyInfo.PropertyType))
        {
            return null;
        }

        // The referenced node is read from a "Node" property by reflection. A reference with no
        // loaded node yields null, so the entry carries no RelationValues.
        var node = nodeReference.GetType().GetProperty("Node")!.GetValue(nodeReference) as INode;

        if (node == null)
        {
            return null;
        }

        return ExtractNodeValues(node, maxDepth, currentDepth);
    }

    /// <summary>
    /// Generic shorthand for the single-field overload, with typeof(T) as the target type.
    /// </summary>
    public object GetValue<T>(INode node, NodeField value, string propertyKey)
    {
        return GetValue(node, typeof(T), value, propertyKey);
    }

    /// <summary>
    /// Generic shorthand for the field-list overload, with typeof(T) as the target type.
    /// </summary>
    public object GetValue<T>(INode node, IEnumerable<NodeField> values, string propertyKey)
    {
        return GetValue(node, typeof(T), values, propertyKey);
    }

    /// <summary>
    /// Resolves one field to the target type by trying, in order: defaults for a missing field,
    /// string passthrough, DateTime and bool, then static Parse(INode, NodeField), Parse(NodeField)
    /// and Parse(string) on the type, then DataCraftJsonModel, then dictionaries as JSON, then
    /// AdditionalParseClass. A type none of these handle raises ArgumentException.
    /// </summary>
    public object? GetValue(INode node, Type type, NodeField value, string propertyName)
    {
        if (type.IsArray)
            return new ArgumentException("Expected non-array value");

        // With no field, a file gets an empty placeholder with HasFile false, a value type gets
        // its default (e.g. 0 for int), and a reference type gets null.
        if (value == null)
        {
            if (type == typeof(DataCraftFile))
            {
                LogHandler("There is no value, creating empty file instance.");
                return DataCraftFile.CreateEmpty(node, propertyName);
            }
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            LogHandler("There is no value, returning null");
            return null;
        }
        if (type == typeof(string))
        {
            LogHandler($"Value is a string, returning as is: {value.Value}");
            return value.Value;
        }
        LogHandler($"Parsing {value.Key}:{value.Value}.");


        // Nullable targets are parsed as their underlying type, e.g. int? is parsed with
        // int.Parse.
        var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (underlyingType == typeof(DateTime))
            {
                // Text that DateTime.TryParse rejects yields null rather than an exception.
                if (DateTime.TryParse(value.Value, out var res))
                {
                    return res;
                }
                else
                {
                    LogHandler("Failed to parse DateTime from value: " + value.Value);
                    return null;
                }
            }
            if (underlyingType == typeof(bool))
            {
                // Any text starting with t or T is true, e.g. "True" or "t"; all other text is
                // false.
                return value.Value.ToLowerInvariant().StartsWith('t');
            }

            // Each Parse lookup needs a public static method with exactly these parameter types;
            // DataCraftFile.Parse matches this (INode, NodeField) form.
            var parseByNodeAndDataMethod = underlyingType.GetMethod("Parse", new[] { typeof(INode), typeof(NodeField) });
            if (parseByNodeAndDataMethod != null && parseByNodeAndDataMethod.IsStatic)
            {
                LogHandler($"Parsing {underlyingType.Name} by it's own static parse method");
                return parseByNodeAndDataMethod.Invoke(null, new object[] { node, value });
            }

            var parseByDataMethod = underlyingType.GetMethod("Parse", new[] { typeof(NodeField) });
            if (parseByDataMethod != null && parseByDataMethod.IsStatic)
            {
                LogHandler($"Parsing {underlyingType.Name} by it's own static parse method");
                return parseByDataMethod.Invoke(null, new object[] { value });
            }

            var parseByStringMethod = underlyingType.GetMethod("Parse", new[] { typeof(string) });

            if ((parseByStringMethod != null) && parseByStringMethod.IsStatic)
            {
                LogHandler($"Parsing {underlyingType.Name} by it's own static parse method");
                try
                {
                    return parseByStringMethod.Invoke(null, new object[] { value.Value });
                }
                catch (System.FormatException)
                {
                    LogHandler($"Parsing as string throwed format exception, likely an int in incorrect format. The value was: {value.Value}. Creating the type {type.Name} with default/parameteless constructor:");
                    return Activator.CreateInstance(type);
                }

            }
        }
        catch (Exception e)
        {
            LogHandler($"Error while parsing {underlyingType.Name}: {e.Message} :: returning default value.");
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
        // Types derived from DataCraftJsonModel are deserialized through its generic Parse<T>,
        // closed over the target type.
        if (typeof(DataCraftJsonModel).IsAssignableFrom(underlyingType))
        {
            LogHandler($"Parsing {underlyingType.Name} using DataCraftJsonModel");
            return typeof(DataCraftJsonModel).GetMethod("Parse")!.MakeGenericMethod(new[] { underlyingType }).Invoke(null, new object[] { value });
        }
        // Handle dictionaries manually by parsing as json.
        if (typeof(IDictionary).IsAssignableFrom(underlyingType))
        {
            LogHandler($"Parsing {underlyingType.Name} as dictionary using JsonSerializer");
            try
            {
                return DCJsonDeserializer(underlyingType, value.Value);
            }
            catch (Exception e)
            {
                LogHandler($"Failed to deserialize dictionary: {e.Message}");
                return Activator.CreateInstance(underlyingType);
            }
        }
        else if (AdditionalParseClass != null)
        {
            // The method name is Parse followed by the type's short name, e.g. ParseColor for a
            // type named Color, taking the raw string.
            var parseByExtMethod = AdditionalParseClass.GetMethod("Parse" + underlyingType.Name, new[] { typeof(string) });
            if (parseByExtMethod != null && parseByExtMethod.IsStatic)
            {
                var parse = new DataCraftExtension();
                LogHandler($"Invoking Parse{underlyingType.Name} on {AdditionalParseClass}");
                return parseByExtMethod.Invoke(parse, new object[] { value.Value });
            }
            LogHandler($"Parse{underlyingType.Name} not found on {AdditionalParseClass}");
        }

        throw new ArgumentException($"Unexpected type {type}");
    }



    /// <summary>
    /// Dictionaries use the first field. Other non-collections use the last one, so a repeated key
    /// resolves to its latest entry. Collections parse every field as the element type.
    /// </summary>
    public object? GetValue(INode node, Type type, IEnumerable<NodeField> values, string propertyName)
    {
        if (typeof(IDictionary).IsAssignableFrom(type))
        {
            var value = values.FirstOrDefault();
            return GetValue(node, type, value, propertyName);
        }
        else
        if (!IsPropertyACollection(type))
        {
            return GetValue(node, type, values.LastOrDefault(), propertyName);
        }
        else
        {
            LogHandler("Property is a collection type");
            var collectionType = type.GenericTypeArguments.FirstOrDefault() ?? type.GetElementType()!;
            // eValues is a deferred query, so each Count and ToArray call below parses the fields
            // again.
            var eValues = values.Select(v => GetValue(node, collectionType, v, propertyName)!);
            LogHandler("Type.fullname: " + type.FullName);
            if (type.IsArray)
            {
                LogHandler("Instantiating as array");
                // Arrays are filled from a typed array sized to the field count, e.g. three fields
                // give a length-3 array.
                Array datalist = Array.CreateInstance(collectionType, eValues.Count());
                Array.Copy(eValues.ToArray()!, datalist, eValues.Count());
                return datalist;
            }
            else if (typeof(IDataCraftList).IsAssignableFrom(type))
            {
                LogHandler("Instantiating as DataCraftList");
                LogHandler("Instantiating with argument type " + values.GetType().FullName);
                // DataCraftList types receive the raw fields in their constructor and parse them
                // themselves.
                return Activator.CreateInstance(type, new object[] { values })!;
            }
            else if (typeof(ICollection).IsAssignableFrom(type))
            {
                LogHandler("Instantiating as Collection of type " + collectionType.FullName);
                // Other ICollection types are built through a constructor that takes a typed array
                // of the parsed values.
                Array datalist = Array.CreateInstance(collectionType, eValues.Count());
                Array.Copy(eValues.ToArray()!, datalist, eValues.Count());
                return Activator.CreateInstance(type, new object[] { datalist })!;
            }
            else
            {
                // Any other enumerable type receives the deferred sequence of parsed values as it
                // is.
                return eValues;
            }
        }
    }

    /// <summary>
    /// Arrays, and IEnumerable types other than string and dictionaries, count as collections.
    /// String and dictionaries implement IEnumerable but are stored as a single value.
    /// </summary>
    private bool IsPropertyACollection(Type type)
    {
        // string is also a collection type.
        if (type.IsArray)
            return true;
        if (type == typeof(string))
            return false;
        if (typeof(IDictionary).IsAssignableFrom(type))
            return false;
        return typeof(IEnumerable).IsAssignableFrom(type);

    }

    /// <summary>
    /// Maps a CLR type to the type name written on event values: int, short, long and float become
    /// Number, and any type not listed becomes String after a log message.
    /// </summary>
    private string GetValueType(PropertyInfo property, Type propertyType)
    {
        if (propertyType == typeof(string))
        {
            return "String";
        }
        if (propertyType == typeof(int))
        {
            return "Number";
        }
        if (propertyType == typeof(short))
        {
            return "Number";
        }
        if (propertyType == typeof(long))
        {
            return "Number";
        }
        if (propertyType == typeof(bool))
        {
            return "Bool";
        }
        if (propertyType == typeof(float))
        {
            return "Number";
        }
        if (propertyType == typeof(DateTime))
        {
            return "DateTime";
        }
        if (typeof(DataCraftFile).IsAssignableFrom(propertyType))
        {
            return "File";
        }
        if (typeof(NodeReference).IsAssignableFrom(propertyType))
        {
            return "NodeRelation";
        }
        if (typeof(DataCraftJsonModel).IsAssignableFrom(propertyType))
        {
            return "JSON";
        }
        if (typeof(IDictionary).IsAssignableFrom(propertyType))
        {
            return "JSON";
        }
        else
        {
            LogHandler($"Not recognizing {propertyType}, continueing as string.");
            return "String";
        }
    }

    /// <summary>
    /// Lists the stored property names of T, leaving out AppIdentifier, Id, ignored properties, and
    /// lazy-load properties unless includeLazy is true.
    /// </summary>
    public IEnumerable<string> GetNodeProperties<T>(bool includeLazy = false)
    {
        return typeof(T)
            .GetProperties()
            .Where(p => p.Name != "AppIdentifier" && p.Name != "Id" && !Attribute.IsDefined(p, typeof(DataCraftIgnoreAttribute)) && (includeLazy || !typeof(DataCraftLazyLoad).IsAssignableFrom(p.PropertyType)))
            .Select(p => p.Name);
    }

    /// <summary>
    /// Removes one trailing "relatable" or "node" suffix in any casing, checking "relatable" first.
    /// For example, ArticleNode gives Article and TagRelatable gives Tag; a name with neither
    /// suffix is returned unchanged.
    /// </summary>
    public string GetNameFromNodeType(Type nodeType)
    {
        var type = nodeType.Name;
        foreach (var suffix in new[] { "relatable", "node" })
        {
            if (type.ToLowerInvariant().EndsWith(suffix))
            {
                type = type[0..^suffix.Length];
                break;
            }
        }

        return type;
    }
}
