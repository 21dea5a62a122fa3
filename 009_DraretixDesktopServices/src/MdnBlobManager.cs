/*
 * Builds a name-keyed lookup of HTTP header documentation entries from the Documentation.mdn JSON,
 * computed once per instance.
 */
using System.Text.Json;
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Services;

public class MdnBlobManager
{
    public MdnBlobData Data { get; } = GetAll();

    /// <summary>
    /// Flattens all categories and keeps items whose Filename starts with "http/headers", skipping
    /// null Filename. Only the first item per Name is kept, so duplicate names never make
    /// ToDictionary throw.
    /// </summary>
    private static MdnBlobData GetAll()
    {
        // Deserialize Documentation.mdn bytes into dictionary of (string, MdnObject[]) and select the headers
        return new MdnBlobData(
            JsonSerializer.Deserialize<Dictionary<string, MdnBlobItem[]>>(Documentation.mdn)!
                .SelectMany(s => s.Value)
                .Where(s => s.Filename?.StartsWith("http/headers") == true)
                .GroupBy(t => t.Name)
                .ToDictionary(t => t.Key, t => t.First())
        );
    }
}
