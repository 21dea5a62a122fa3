/*
 * Loads tip items from embedded UTF-8 text, shuffles them, and moves the first priority-100 item
 * to the front, then exposes a cursor that wraps in both directions. ReadItems splits the text
 * into blocks separated by blank lines; a block whose first line starts with Noice yields its
 * remaining text at priority 100, otherwise its first line yields priority 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace Draretix.Desktop.Services;

public class DykProvider
{
    public DykProvider()
    {
        var dykItems = ReadItems().ToArray();

        Random.Shared.Shuffle(dykItems);

        // Only the first priority match after shuffling is moved; any others keep their shuffled
        // places.
        var priorityItemIndex = Array.FindIndex(dykItems, r => r.Priority == 100);

        if (priorityItemIndex != -1) {
            (dykItems[0], dykItems[priorityItemIndex]) = (dykItems[priorityItemIndex], dykItems[0]);
        }

        Items = dykItems;
    }

    public IReadOnlyList<DykItem> Items { get; }

    public int Offset { get; private set; }

    public DykItem Current => Items[Offset];

    public DykItem Next {
        get {
            Offset = (Offset + 1) % Items.Count;
            return Items[Offset];
        }
    }

    public DykItem Previous {
        get {
            // Adding Count before the modulo keeps the index non-negative: at 0 with 5 items, (0 -
            // 1 + 5) % 5 = 4.
            Offset = (Offset - 1 + Items.Count) % Items.Count;
            return Items[Offset];
        }
    }

    internal static IEnumerable<DykItem> ReadItems()
    {
        var strs = System.Text.Encoding.UTF8.GetString(Files.DoYouKnow)
            .Replace("\r", string.Empty)
            .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var rt in strs.Select(a => a.Trim(' ', '\n'))) {
            // Limiting the split to two parts keeps everything after the first line together as
            // the second part.
            var items = rt.Split(new[] { "\n" }, 2, StringSplitOptions.RemoveEmptyEntries);

            if (items.Length == 0) {
                continue;
            }

            if (items[0].StartsWith("Noice", StringComparison.OrdinalIgnoreCase)) {
                if (items.Length == 1) {
                    continue;
                }

                yield return new DykItem(100, items[1]);
            }
            else {
                yield return new DykItem(0, items[0]);
            }
        }
    }
}

public class DykItem
{
    public DykItem(int priority, string content)
    {
        Priority = priority;
        Content = content;
    }

    public int Priority { get; }

    public string Content { get; }
}
