/*
 * Exercises DCLib in both directions against one person node that holds every kind of field.
 * ToNode must fill typed properties from the node's key/value fields, and ExtractNodeValues must
 * turn a model back into event values. Helpers for property lists, type names and single-value
 * parsing are checked on their own. The classes at the top define the shapes being mapped. All
 * tests share the DCLib singleton, so a test that changes its settings restores them before
 * finishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Telrevia.DataCraft.Api.Models;
using Telrevia.DataCraft.Events.Shared.Models;
using Telrevia.DataCraft.Lib;
using Telrevia.DataCraft.Lib.Attributes;
using Telrevia.DataCraft.Lib.Interfaces;
using Telrevia.DataCraft.Lib.Models;
using Xunit;

namespace Telrevia.DataCraft.Lib.Tests;

/// <summary>
/// Read from and written as a JSON-valued field, as the "address" field and the extraction test
/// show.
/// </summary>
public class Address : DataCraftJsonModel
{
    public string City { get; set; } = "";
}

public class PetNode : INode
{
    public string AppIdentifier { get; set; } = "";
    public string Id { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>
/// Holds one property for each kind of value the mapping handles, so one node can cover them all.
/// </summary>
public class PersonNode : INode
{
    public string AppIdentifier { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>
    /// Filled from the "_scope" field and written back under that key rather than "Scope".
    /// </summary>
    public DataCraftScopes Scope { get; set; }
    public string? ScopeId { get; set; }
    public string? Name { get; set; }
    public int Age { get; set; }
    public bool Active { get; set; }
    public DateTime Born { get; set; }
    public string[] Nicknames { get; set; } = Array.Empty<string>();
    public List<int> Scores { get; set; } = new();
    /// <summary>
    /// Unlike Scores, this list reports only items added or removed since loading.
    /// </summary>
    public DataCraftList<string> Tags { get; set; } = new();
    public Dictionary<string, int> Counts { get; set; } = new();
    public DataCraftFile? Photo { get; set; }
    /// <summary>
    /// No "cv" field exists, yet the tests expect a non-null file whose HasFile is false.
    /// </summary>
    public DataCraftFile? Cv { get; set; }
    public NodeReference<PetNode>? Pet { get; set; }
    public DataCraftLazyLoad<string>? Bio { get; set; }
    /// <summary>
    /// Like Cv, absent from the JSON and expected as a lazy value without a value.
    /// </summary>
    public DataCraftLazyLoad<string>? Notes { get; set; }
    public Address? Address { get; set; }
    /// <summary>
    /// The JSON sends "secret" as "leaked", but the initializer value must survive and nothing may
    /// be extracted.
    /// </summary>
    [DataCraftIgnore]
    public string Secret { get; set; } = "kept";
}

public class Color
{
    public string Name { get; set; } = "";
}

/// <summary>
/// Unknown to DCLib until set as AdditionalParseClass; then GetValue&lt;Color&gt; goes through this
/// class.
/// </summary>
public class ColorParser : DataCraftExtension
{
    public static Color ParseColor(string value) => new() { Name = value };
}

public class DCLibTests
{
    /// <summary>
    /// Process-wide instance, so settings changed here are seen by every test.
    /// </summary>
    private static readonly DCLib Lib = DCLib.Instance;

    /// <summary>
    /// Case-insensitive so the lower-case JSON keys bind to Node's PascalCase properties.
    /// </summary>
    private static Node ReadNode(string json) =>
        JsonSerializer.Deserialize<Node>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>
    /// The uppercase "AGE" key still fills Age. Repeated keys such as "scores" become one
    /// collection. There is no "cv" or "notes" field.
    /// </summary>
    private const string PersonJson = """
        {
          "id": "42", "appIdentifier": "person-1", "type": "Person",
          "fields": [
            { "key": "_scope", "value": "leaf", "valueType": "String" },
            { "key": "_scope_id", "value": "leaf-7", "valueType": "String" },
            { "key": "name", "value": "Ada", "valueType": "String" },
            { "key": "AGE", "value": "36", "valueType": "Number" },
            { "key": "active", "value": "true", "valueType": "Bool" },
            { "key": "born", "value": "1990-05-01T10:30:00", "valueType": "DateTime" },
            { "key": "nicknames", "value": "A", "valueType": "String" },
            { "key": "nicknames", "value": "Countess", "valueType": "String" },
            { "key": "scores", "value": "1", "valueType": "Number" },
            { "key": "scores", "value": "2", "valueType": "Number" },
            { "key": "tags", "value": "math", "valueType": "String" },
            { "key": "tags", "value": "poetry", "valueType": "String" },
            { "key": "counts", "value": "{\"a\":1,\"b\":2}", "valueType": "JSON" },
            { "key": "photo", "value": "file-9", "valueType": "File", "extraProperties": { "fileName": "ada.png", "contentType": "image/png" } },
            { "key": "pet", "value": "pet-3", "valueType": "NodeRelation", "extraProperties": { "since": 2020 } },
            { "key": "bio", "value": "Mathematician", "valueType": "String" },
            { "key": "address", "value": "{\"City\":\"London\"}", "valueType": "JSON" },
            { "key": "secret", "value": "leaked", "valueType": "String" }
          ]
        }
        """;

    [Fact]
    public void ToNode_FillsEveryKindOfProperty()
    {
        // The parsed node's Id and AppIdentifier go to the model's own identity properties, not to
        // fields.
        var person = Lib.ToNode<PersonNode>(ReadNode(PersonJson));

        Assert.Equal(("42", "person-1"), (person.Id, person.AppIdentifier));
        Assert.Equal(DataCraftScopes.Leaf, person.Scope);
        Assert.Equal("leaf-7", person.ScopeId);
        Assert.Equal("Ada", person.Name);
        Assert.Equal(36, person.Age);
        Assert.True(person.Active);
        Assert.Equal(new DateTime(1990, 5, 1, 10, 30, 0), person.Born);
        Assert.Equal(new[] { "A", "Countess" }, person.Nicknames);
        Assert.Equal(new List<int> { 1, 2 }, person.Scores);
        Assert.Equal(new[] { "math", "poetry" }, person.Tags);
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 }, person.Counts);
        Assert.True(person.Photo!.HasFile);
        Assert.Equal(("file-9", "ada.png", "image/png"), (person.Photo.Value, person.Photo.ExtraProperties!.FileName, person.Photo.ExtraProperties.ContentType));
        Assert.False(person.Cv!.HasFile);
        Assert.Equal(("pet-3", "Pet"), (person.Pet!.AppIdentifier, person.Pet.Type));
        // ExtraProperties is typed object, so System.Text.Json leaves it as a JsonElement.
        Assert.Equal(2020, ((JsonElement)person.Pet.ExtraProperties!).GetProperty("since").GetInt32());
        Assert.Equal("Mathematician", person.Bio!.Value);
        Assert.False(person.Notes!.HasValue);
        Assert.Equal("London", person.Address!.City);
        Assert.Equal("kept", person.Secret);
    }

    [Fact]
    public void ToNode_WithoutScopeField_IsGlobal()
    {
        // With no "_scope" fields, the scope falls back to Global and the scope id to an empty
        // string rather than null.
        var person = Lib.ToNode<PersonNode>(ReadNode("""{ "id": "1", "appIdentifier": "p", "type": "Person", "fields": [] }"""));

        Assert.Equal((DataCraftScopes.Global, ""), (person.Scope, person.ScopeId));
    }

    [Fact]
    public void ExtractNodeValues_GivesTheEventValuesOfANodeReadFromJson()
    {
        var person = Lib.ToNode<PersonNode>(ReadNode(PersonJson));
        // A null string is expected to be sent as an empty Update, not left out.
        person.Name = null;
        // Created without a value, so extraction must skip it.
        person.Notes = new DataCraftLazyLoad<string>(person, nameof(PersonNode.Notes));

        var values = Lib.ExtractNodeValues(person).ToList();

        DataCraftEventValue Single(string key) => Assert.Single(values, v => v.Key == key);
        Assert.Equal(("Leaf", "String"), (Single("_scope").Value, Single("_scope").Type));
        Assert.Equal("leaf-7", Single("_scope_id").Value);
        Assert.Equal(("", ValueMode.Update), (Single("Name").Value, Single("Name").Mode));
        Assert.Equal(("36", "Number", ValueMode.Update), (Single("Age").Value, Single("Age").Type, Single("Age").Mode));
        Assert.Equal(("True", "Bool"), (Single("Active").Value, Single("Active").Type));
        Assert.Equal("1990-05-01T10:30:00.0000000", Single("Born").Value);
        // A plain list is sent whole: one empty Update first, then an Add per item. Here [1, 2]
        // gives ("", Update), ("1", Add), ("2", Add).
        Assert.Equal(new[] { ("", ValueMode.Update), ("1", ValueMode.Add), ("2", ValueMode.Add) },
            values.Where(v => v.Key == "Scores").Select(v => (v.Value, v.Mode)));
        Assert.Equal(new[] { "", "A", "Countess" }, values.Where(v => v.Key == "Nicknames").Select(v => v.Value));
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 }, JsonSerializer.Deserialize<Dictionary<string, int>>(Single("Counts").Value));
        Assert.Equal("JSON", Single("Counts").Type);
        Assert.Equal(("pet-3", "NodeRelation", "Pet"), (Single("Pet").Value, Single("Pet").Type, Single("Pet").Relation));
        Assert.Equal("Mathematician", Single("Bio").Value);
        Assert.Equal("London", JsonSerializer.Deserialize<Address>(Single("Address").Value)!.City);
        // Tags is absent because nothing changed since loading. Photo, Cv, Notes, Secret and the
        // identity properties are never extracted.
        Assert.DoesNotContain(values, v => v.Key is "Tags" or "Photo" or "Cv" or "Notes" or "Secret" or "Id" or "AppIdentifier");
    }

    [Fact]
    public void ExtractNodeValues_GivesRelationValuesOnlyAboveMaxDepth()
    {
        var pet = new PetNode { AppIdentifier = "pet-3", Name = "Rex" };
        // ScopeId stays null here, which is why no "_scope_id" value appears below.
        var person = new PersonNode { Pet = new NodeReference<PetNode> { AppIdentifier = pet.AppIdentifier, Node = pet } };

        // A depth of 1 nests the pet's own values under the relation; 0 gives the relation alone.
        var relation = Lib.ExtractNodeValues(person, 1).Single(v => v.Key == "Pet");
        var shallowValues = Lib.ExtractNodeValues(person, 0).ToList();

        // Only the pet's Name is expected inside; its identity properties are left out as for any
        // node.
        Assert.Equal("Rex", Assert.Single(relation.RelationValues!).Value);
        Assert.Null(shallowValues.Single(v => v.Key == "Pet").RelationValues);
        // a scope without a value is never sent as a delete
        Assert.DoesNotContain(shallowValues, v => v.Key == "_scope_id");
    }

    [Fact]
    public void DataCraftList_GivesOnlyWhatWasAddedAndRemoved()
    {
        var person = Lib.ToNode<PersonNode>(ReadNode(PersonJson));
        // One item removed and one added, so exactly one change of each kind must come out.
        person.Tags.Remove("math");
        person.Tags.Add("chess");

        // ValueMode declares Update, Add, Remove in that order, so sorting puts Add (1) before
        // Remove (2).
        var tags = Lib.ExtractNodeValues(person).Where(v => v.Key == "Tags").OrderBy(v => v.Mode).ToList();

        Assert.Equal(new[] { ("chess", ValueMode.Add, "String"), ("math", ValueMode.Remove, "String") },
            tags.Select(v => (v.Value, v.Mode, v.Type)));
    }

    [Fact]
    public void GetNodeProperties_LeavesOutIdsIgnoredAndLazyUnlessAsked()
    {
        var plain = Lib.GetNodeProperties<PersonNode>().ToList();
        // Lazy properties are left out unless includeLazy is set; both Bio and Notes join then.
        var withLazy = Lib.GetNodeProperties<PersonNode>(includeLazy: true).ToList();

        Assert.DoesNotContain(plain, p => p is "Id" or "AppIdentifier" or "Secret" or "Bio");
        Assert.Contains("Name", plain);
        Assert.Equal(plain.Append("Bio").Append("Notes").OrderBy(p => p), withLazy.OrderBy(p => p));
    }

    [Fact]
    public void GetNameFromNodeType_StripsNodeAndRelatable()
    {
        // The "Node" and "Relatable" suffixes are stripped; a name without either comes back
        // unchanged.
        Assert.Equal("Pet", Lib.GetNameFromNodeType(typeof(PetNode)));
        Assert.Equal("Color", Lib.GetNameFromNodeType(typeof(ColorRelatable)));
        Assert.Equal("Color", Lib.GetNameFromNodeType(typeof(Color)));
    }

    private class ColorRelatable
    {
    }

    /// <summary>
    /// The key is irrelevant to parsing; only the value is read.
    /// </summary>
    private static NodeField Field(string value) => new() { Key = "x", Value = value };

    [Fact]
    public void GetValue_FallsBackOnValuesThatDoNotParse()
    {
        var node = new PersonNode();

        // Bad input falls back per type: an int parses to 0, and the Type overload gives null for
        // a DateTime. Broken JSON gives an empty dictionary.
        Assert.Equal(0, Lib.GetValue<int>(node, Field("twelve"), "x"));
        Assert.Null(Lib.GetValue(node, typeof(DateTime), Field("not a date"), "x"));
        Assert.Empty((Dictionary<string, int>)Lib.GetValue<Dictionary<string, int>>(node, Field("{oops"), "x"));
    }

    [Fact]
    public void GetValue_ParsesUnknownTypesOnlyThroughAdditionalParseClass()
    {
        var node = new PersonNode();
        // With no parse class set, a type DCLib cannot parse throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Lib.GetValue<Color>(node, Field("red"), "x"));

        Lib.AdditionalParseClass = typeof(ColorParser);
        try
        {
            Assert.Equal("red", ((Color)Lib.GetValue<Color>(node, Field("red"), "x")).Name);
        }
        finally
        {
            // Reset in finally so later tests on the shared singleton see no parse class even if
            // the assertion fails.
            Lib.AdditionalParseClass = null;
        }
    }
}
