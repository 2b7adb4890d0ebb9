/*
 * Keeps a capped, observable list of output entries. Callers append placeholders for original
 * strings and keep the returned ids. Later they either fill those entries with translations or
 * mark them as errors, using the same ids. Ids whose entries were already trimmed match nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Fenvoria.Models;

namespace Fenvoria.UI.Output;

public sealed class OutputStore
{
    private const int MaxEntries = 200;

    public ObservableCollection<OutputEntry> Entries { get; } = new();

    public void Clear()
    {
        Entries.Clear();
    }

    public List<Guid> AppendPlaceholders(IEnumerable<string> originals)
    {
        var ids = new List<Guid>();
        foreach (var original in originals)
        {
            var entry = new OutputEntry(original);
            Entries.Add(entry);
            ids.Add(entry.Id);
        }
        // Oldest entries go first once the count passes 200; appending 5 to 198 removes the first
        // 3.
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(0);
        return ids;
    }

    public void Resolve(IReadOnlyList<Guid> ids, IReadOnlyList<string> translations)
    {
        // Ids pair with translations by position, so a count mismatch resolves nothing.
        if (ids.Count != translations.Count) return;
        var map = new Dictionary<Guid, string>();
        for (var i = 0; i < ids.Count; i++) map[ids[i]] = translations[i];
        foreach (var entry in Entries)
        {
            if (map.TryGetValue(entry.Id, out var text))
            {
                entry.Translation = text;
                entry.IsPending = false;
                entry.IsErrorPlaceholder = false;
            }
        }
    }

    public void MarkErrorPlaceholder(IReadOnlyList<Guid> ids, string title, string body)
    {
        var set = new HashSet<Guid>(ids);
        foreach (var entry in Entries)
        {
            if (!set.Contains(entry.Id)) continue;
            // A null title or body is stored as empty.
            entry.ErrorTitle = title ?? string.Empty;
            entry.ErrorBody = body ?? string.Empty;
            entry.IsErrorPlaceholder = true;
            entry.IsPending = false;
        }
    }
}
