namespace PiiGateway;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One custom entry: a literal and an optional label.</summary>
public sealed class CustomEntry
{
    /// <summary>The text to find, copied from the source document — not a description of it.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>A category of your own choosing, or <c>null</c> to let the detectors decide.</summary>
    public string? Label { get; set; }
}

/// <summary>
/// The replacement set sent to the gateway: people, organisations, custom literals and words that are never masked.
/// </summary>
public sealed class PiiDictionary
{
    /// <summary>Names that are always replaced as a person.</summary>
    public IList<string> People { get; set; } = new List<string>();

    /// <summary>Names that are always replaced as an organisation.</summary>
    public IList<string> Organizations { get; set; } = new List<string>();

    /// <summary>Literals in any language, with an optional label.</summary>
    public IList<CustomEntry> Custom { get; set; } = new List<CustomEntry>();

    /// <summary>Words and phrases that are never masked, even when the model proposes them.</summary>
    public IList<string> Never { get; set; } = new List<string>();

    /// <summary>
    /// Builds the request shape: only non-empty lists get a key, so an empty dictionary becomes an
    /// empty object rather than four empty arrays.
    /// </summary>
    internal Dictionary<string, object?> ToWire()
    {
        var wire = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (People.Count > 0)
        {
            // ToList copies the list, so later edits to People do not change a wire map already
            // built.
            wire["people"] = People.ToList();
        }
        if (Organizations.Count > 0)
        {
            wire["organizations"] = Organizations.ToList();
        }
        if (Never.Count > 0)
        {
            wire["never"] = Never.ToList();
        }
        if (Custom.Count > 0)
        {
            wire["custom"] = Custom
                .Select(c =>
                {
                    var entry = new Dictionary<string, object?>(StringComparer.Ordinal) { ["value"] = c.Value };
                    // An empty label is left off, the same as a null one, so the detectors decide
                    // the category.
                    if (!string.IsNullOrEmpty(c.Label))
                    {
                        entry["label"] = c.Label;
                    }
                    return entry;
                })
                .ToList();
        }
        return wire;
    }

    /// <summary>The number of things the gateway will be asked to match: people, organisations and custom entries.</summary>
    public int CountEntries()
    {
        // Never is left out of the count: words that are never masked do not count toward the
        // entry ceiling.
        return People.Count + Organizations.Count + Custom.Count;
    }
}
