namespace PiiGateway;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Which list to fill when the first row holds no recognised header.
/// </summary>
public enum AssumeColumn
{
    /// <summary>Unlabelled columns are people. The right default for name lists.</summary>
    People,

    /// <summary>Unlabelled columns are organisations.</summary>
    Organizations,
}

/// <summary>
/// Builds the dictionary from a two-dimensional table of text cells, or from delimited text, rather than
/// from a spreadsheet container.
///
/// The first row is read as headers when any of its cells is recognised — people, organisations, value or
/// label, in many languages, with or without diacritics. Columns under a header that is not recognised are
/// skipped. When no header is recognised, every row is data and <see cref="AssumeColumn"/> decides which list
/// the cells go to.
/// </summary>
public static class DictionaryReader
{
    // Letters that do not decompose under NFD, so they are changed by hand or a letter disappears.
    private static readonly Dictionary<char, string> Stroked = new Dictionary<char, string>
    {
        ['ł'] = "l",
        ['đ'] = "d",
        ['ø'] = "o",
        ['ß'] = "ss",
        ['æ'] = "ae",
        ['œ'] = "oe",
        ['þ'] = "th",
        ['ð'] = "d",
    };

    /// <summary>
    /// Folds a header to lower-case without diacritics and without surrounding space,
    /// collapsing inner whitespace — the shape a header is compared in.
    /// </summary>
    internal static string NormaliseHeader(string? cell)
    {
        // A null cell folds to the empty string, which matches no header.
        if (cell == null)
        {
            return string.Empty;
        }
        // A BOM can ride in on text read from a file and would ride onto the first header.
        var folded = cell.TrimStart('\uFEFF')
            .Trim()
            .ToLowerInvariant()
            .Normalize(NormalizationForm.FormD);
        // After FormD an accented letter is a base letter plus marks; dropping the marks turns "é"
        // into "e".
        var accentless = new StringBuilder(folded.Length);
        foreach (var ch in folded)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark
                || category == UnicodeCategory.SpacingCombiningMark
                || category == UnicodeCategory.EnclosingMark)
            {
                continue;
            }
            // Compares against the already lower-cased char, so an upper-case stroked letter is
            // mapped too.
            if (Stroked.TryGetValue(ch, out var mapped))
            {
                accentless.Append(mapped);
                continue;
            }
            // The final sigma (ς) is folded to the ordinary sigma so both spellings match the field list.
            if (ch == 'ς')
            {
                accentless.Append('σ');
                continue;
            }
            accentless.Append(ch);
        }
        // Inner whitespace, line breaks included, collapses to single spaces.
        var parts = accentless.ToString().Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // Example: "  Full\n  Name " becomes "full name".
        return string.Join(" ", parts);
    }

    // The field table with every header folded once, field → folded headers.
    private static readonly IReadOnlyDictionary<string, HashSet<string>> Folded =
        Headers.Table.ToDictionary(
            pair => pair.Key,
            pair => new HashSet<string>(pair.Value.Select(NormaliseHeader), StringComparer.Ordinal),
            StringComparer.Ordinal);

    // Header → field, or null when the cell says nothing about which list it belongs to.
    private static string? Classify(string header)
    {
        // The first field whose headers contain the cell wins, in the table's order.
        var norm = NormaliseHeader(header);
        foreach (var entry in Folded)
        {
            if (entry.Value.Contains(norm))
            {
                return entry.Key;
            }
        }
        return null;
    }

    // One line of a delimited file, quotes and doubled quotes handled — a name with a comma inside it is
    // not a third column.
    internal static List<string> SplitLine(string line, char separator)
    {
        // Quotes count only at the start of a cell; a quote later in an unquoted cell is kept as
        // text.
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch != '"')
                {
                    cell.Append(ch);
                }
                else if (i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    // Skips the second quote of a doubled pair, so "" inside quotes gives one
                    // quote.
                    i++;
                }
                else
                {
                    // Text after the closing quote goes on into the same cell until the separator.
                    quoted = false;
                }
            }
            else if (ch == '"' && cell.Length == 0)
            {
                quoted = true;
            }
            else if (ch == separator)
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                cell.Append(ch);
            }
        }
        // The last cell is added even when empty, so "a," gives two cells.
        cells.Add(cell.ToString());
        // Cells are trimmed, quoted ones too, so spaces inside quotes at the ends are lost.
        return cells.Select(c => c.Trim()).ToList();
    }

    // The separator is whichever of comma, semicolon and tab occurs most often in the first line; a comma
    // when none occurs.
    internal static char DetectSeparator(string firstLine)
    {
        // Ties go to the earlier candidate, since only a strictly larger count replaces it.
        var separators = new[] { ',', ';', '\t' };
        var best = ',';
        var bestCount = 0;
        foreach (var candidate in separators)
        {
            var count = firstLine.Count(c => c == candidate);
            if (count > bestCount)
            {
                best = candidate;
                bestCount = count;
            }
        }
        return bestCount > 0 ? best : ',';
    }

    /// <summary>
    /// Builds a dictionary from rows of cells, the first row headers when it recognises them. A header row
    /// sorts the cells by column; without one, <paramref name="assume"/> decides what the columns are.
    /// </summary>
    public static PiiDictionary FromRows(
        IEnumerable<IEnumerable<string>> rows,
        AssumeColumn assume = AssumeColumn.People)
    {
        if (rows == null)
        {
            throw new ArgumentNullException(nameof(rows));
        }
        // A null row becomes an empty row and is then dropped by the blank-row filter.
        var table = rows.Select(r => r?.ToList() ?? new List<string>()).ToList();
        // Rows of only blank cells are dropped before the header check, so a blank first line does
        // not hide the header.
        table = table.Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
        if (table.Count == 0)
        {
            return new PiiDictionary();
        }
        // A header row is found when any single cell is recognised; the other cells of that row
        // are still taken as headers and not data.
        var fields = table[0].Select(c => Classify(c ?? string.Empty)).ToList();
        var hasHeader = fields.Any(f => f != null);
        var data = hasHeader ? table.Skip(1) : table;
        var people = new List<string>();
        var organizations = new List<string>();
        var custom = new List<CustomEntry>();
        // With a value column, each row becomes one custom entry, labelled when the label column has text.
        var valueColumn = hasHeader ? fields.IndexOf("value") : -1;
        var labelColumn = hasHeader ? fields.IndexOf("label") : -1;
        foreach (var row in data)
        {
            // A value column makes every row a custom entry; people and organisation columns in
            // the same file are then ignored.
            if (valueColumn != -1)
            {
                var value = (valueColumn < row.Count ? row[valueColumn] ?? string.Empty : string.Empty).Trim();
                // A row with no value is skipped even when it has a label.
                if (value.Length == 0)
                {
                    continue;
                }
                var label = labelColumn >= 0 && labelColumn < row.Count
                    ? (row[labelColumn] ?? string.Empty).Trim()
                    : string.Empty;
                custom.Add(label.Length > 0 ? new CustomEntry { Value = value, Label = label } : new CustomEntry { Value = value });
                continue;
            }
            for (var i = 0; i < row.Count; i++)
            {
                var cell = (row[i] ?? string.Empty).Trim();
                if (cell.Length == 0)
                {
                    continue;
                }
                string? field;
                if (hasHeader)
                {
                    // Cells past the header row's width, or under an unrecognised header, get no
                    // field and are dropped.
                    field = i < fields.Count ? fields[i] : null;
                }
                else
                {
                    // Without a header every non-empty cell of every column goes to one list.
                    field = assume == AssumeColumn.Organizations ? "organizations" : "people";
                }
                if (field == "organizations")
                {
                    organizations.Add(cell);
                }
                else if (field == "people" || !hasHeader)
                {
                    people.Add(cell);
                }
            }
        }
        // People and organisations lose exact duplicates; custom entries keep theirs.
        return new PiiDictionary
        {
            People = Distinct(people),
            Organizations = Distinct(organizations),
            Custom = custom,
        };
    }

    /// <summary>Builds a dictionary from delimited text — one row per line, cells by the detected separator.</summary>
    public static PiiDictionary FromCsv(string text, AssumeColumn assume = AssumeColumn.People)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }
        // Line endings are made uniform first, so CRLF, CR and LF files split alike; a quoted cell
        // that holds a line break is split across rows.
        var lines = text.TrimStart('\uFEFF')
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n')
            .Where(l => l.Trim().Length > 0)
            .ToList();
        if (lines.Count == 0)
        {
            return new PiiDictionary();
        }
        var separator = DetectSeparator(lines[0]);
        // Lines that are only whitespace were dropped, so the separator comes from the first line
        // with content.
        return FromRows(lines.Select(l => SplitLine(l, separator)), assume);
    }

    private static IList<string> Distinct(IEnumerable<string> values)
    {
        // Ordinal comparison: "Anna" and "anna" are both kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var v in values)
        {
            // Keeps the first occurrence and the original order.
            if (seen.Add(v))
            {
                list.Add(v);
            }
        }
        return list;
    }
}
