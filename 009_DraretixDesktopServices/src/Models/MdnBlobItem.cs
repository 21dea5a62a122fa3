/*
 * Models entries read from a JSON blob, each with a name, title, link, summary and file name,
 * which MdnBlobData keys by string in a dictionary.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Reinforced.Typings.Attributes;

namespace Draretix.Desktop.Services.Models;

public class MdnBlobData
{
    public MdnBlobData(Dictionary<string, MdnBlobItem> items)
    {
        // Keeps the dictionary passed in by reference, so later changes the caller makes to it
        // show through Items.
        Items = items;
    }

    public Dictionary<string, MdnBlobItem> Items { get; }
}

/// <summary>
/// Represent blob item provided in src/MdnResources/blob.json
/// </summary>
public class MdnBlobItem
{
    public MdnBlobItem(string name, string title, string url, string summary, string filename)
    {
        Name = name;
        Title = title;
        Url = url;
        Summary = summary;
        Filename = filename;
    }

    [JsonPropertyName("name")]
    public string Name { get; }

    [JsonPropertyName("title")]
    public string Title { get; }

    /// <summary>
    /// The JSON key mdn_url is also used as the TypeScript property name, so both sides see mdn_url
    /// instead of Url.
    /// </summary>
    [JsonPropertyName("mdn_url")]
    [TsProperty(Name="mdn_url")]
    public string Url { get; }

    [JsonPropertyName("summary")]
    public string Summary { get; }

    [JsonPropertyName("filename")]
    public string Filename { get; }
}
