/*
 * Reads one node from the JSON file named by the first argument and maps it onto the ArticleNode
 * model below. It prints the article, changes two of its values, and prints the event values DCLib
 * extracts, with enums written as names. The model classes declare the typed properties the
 * mapping fills, including a tracked list and a relation to an author.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telrevia.DataCraft.Api.Models;
using Telrevia.DataCraft.Lib;
using Telrevia.DataCraft.Lib.Interfaces;
using Telrevia.DataCraft.Lib.Models;

// The node as the API client receives it from the DataCraft server.
var node = JsonSerializer.Deserialize<Node>(File.ReadAllText(args[0]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

var article = DCLib.Instance.ToNode<ArticleNode>(node);
Console.WriteLine($"{article.Id} {article.AppIdentifier}: \"{article.Title}\", {article.Views} views, tags [{string.Join(", ", article.Tags)}], by {article.Author?.Type} {article.Author?.AppIdentifier}");

article.Views++;
// Tags is a DataCraftList, so the extracted values are weighed against the tags loaded from the
// file.
article.Tags.Add("example");

var eventValues = DCLib.Instance.ExtractNodeValues(article);
Console.WriteLine(JsonSerializer.Serialize(eventValues, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } }));

public class ArticleNode : INode
{
    public string AppIdentifier { get; set; } = "";
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Views { get; set; }
    public DataCraftList<string> Tags { get; set; } = new();
    public NodeReference<AuthorNode>? Author { get; set; }
}

public class AuthorNode : INode
{
    public string AppIdentifier { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
