/*
 * Keeps a newest-first, capped filter history; Push builds a new instance and leaves the current
 * one unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Models;

public class SaveFilterHistory
{
    public SaveFilterHistory(List<Filter> filters)
    {
        Filters = filters;
    }
    
    /// <summary>
    /// Read from DRARETIX_MAX_SAVE_FILTER_HISTORY with a default of 10; a non-numeric value makes
    /// int.Parse throw.
    /// </summary>
    private static readonly int MaxHistoryLength = int.Parse(Environment.GetEnvironmentVariable("DRARETIX_MAX_SAVE_FILTER_HISTORY") ?? "10");

    public List<Filter> Filters { get; }

    public SaveFilterHistory Push(Filter filter)
    {
        // Removing entries with the same Identifier first moves a pushed-again filter to the front
        // without making a duplicate.
        var tmpList = Filters
            .Where(f => f.Identifier != filter.Identifier)
            .ToList();

        tmpList.Insert(0, filter);

        // For example, with a cap of 10, ten stored filters plus a new one give 11, so the oldest
        // at the end is removed.
        while (tmpList.Count > MaxHistoryLength)
        {
            tmpList.RemoveAt(tmpList.Count - 1);
        }

        return new SaveFilterHistory(tmpList);
    }
};
