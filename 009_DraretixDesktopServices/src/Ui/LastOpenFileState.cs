/*
 * Holds a list of recently opened files. Each item keeps the file name and full path, taken from a
 * FileInfo or, when deserialized, from stored values through the JSON constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using Draretix.Desktop.Services.Attributes;

namespace Draretix.Desktop.Services.Ui;

[Exportable]
public class LastOpenFileState
{
    public LastOpenFileState(List<LastOpenFileItem> items)
    {
        Items = items;
    }

    public List<LastOpenFileItem> Items { get; }
}

[Exportable]
public class LastOpenFileItem
{
    public LastOpenFileItem(FileInfo fileInfo)
    {
        FileName = fileInfo.Name;
        FullPath = fileInfo.FullName;
    }

    [JsonConstructor]
    public LastOpenFileItem(string fileName, string fullPath)
    {
        FileName = fileName;
        FullPath = fullPath;
    }

    public string FullPath { get; }

    public string FileName { get; }

    /// <summary>
    /// Defaults to local time when the item is constructed; the setter lets deserialization
    /// overwrite it with the stored value.
    /// </summary>
    public DateTime CreationDate { get; set; } = DateTime.Now;
}
