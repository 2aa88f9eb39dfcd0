/*
 * Tests for turning tabular rows and CSV text into a PiiDictionary and for caching that
 * dictionary. The reader tests cover header recognition, custom value and label pairs, rows
 * without a header, separator detection and the blank lines and markers it skips; the provider
 * tests count calls to the load function to prove when a load is reused and when it is repeated.
 */
namespace PiiGateway.Tests;

using System;
using Xunit;

public class DictionaryReaderTests
{
    /// <summary>
    /// Returns a jagged array, so rows may have different lengths.
    /// </summary>
    private static string[][] Rows(params string[][] rows) => rows;

    [Fact]
    public void FromRows_ReadsHeadersInOtherLanguagesAndDropsUnknownColumns()
    {
        // The repeated "Jan Kowalski" is expected once, the empty cells add nothing, and the
        // "Notatki" column goes to no list.
        var dictionary = DictionaryReader.FromRows(Rows(
            new[] { "Imię i nazwisko", "Firma", "Notatki", "ΌΝΟΜΑ" },
            new[] { "Jan Kowalski", "Acme", "call back", "Νίκος" },
            new[] { "Jan Kowalski", "Acme", "", "" }));

        Assert.Equal(new[] { "Jan Kowalski", "Νίκος" }, dictionary.People);
        Assert.Equal(new[] { "Acme" }, dictionary.Organizations);
        Assert.Empty(dictionary.Custom);
    }

    [Fact]
    public void FromRows_ValueAndLabelColumnsGiveCustomEntries()
    {
        var dictionary = DictionaryReader.FromRows(Rows(
            new[] { "Wartość", "Etykieta" },
            new[] { "85010112345", "pesel" },
            new[] { "", "pesel" },
            new[] { "ACC-7" }));

        Assert.Collection(dictionary.Custom,
            c => { Assert.Equal("85010112345", c.Value); Assert.Equal("pesel", c.Label); },
            c => { Assert.Equal("ACC-7", c.Value); Assert.Null(c.Label); });
        Assert.Empty(dictionary.People);
    }

    [Fact]
    public void FromRows_WithoutHeaderAssumeColumnDecidesTheList()
    {
        // No cell is a known header, so every row is data; the repeated "Acme" is kept once.
        var rows = Rows(new[] { "Acme", "Globex" }, new[] { "Acme" });

        var organizations = DictionaryReader.FromRows(rows, AssumeColumn.Organizations);
        var people = DictionaryReader.FromRows(rows);

        Assert.Equal(new[] { "Acme", "Globex" }, organizations.Organizations);
        Assert.Empty(organizations.People);
        Assert.Equal(new[] { "Acme", "Globex" }, people.People);
    }

    [Fact]
    public void FromCsv_DetectsTheSeparatorAndReadsQuotedCells()
    {
        var semicolon = DictionaryReader.FromCsv("name;company\n\"Kowalski, Jan\";\"Acme \"\"East\"\"\"\n");
        var tab = DictionaryReader.FromCsv("name\tcompany\nJan, Kowalski\tAcme; Ltd\n");

        Assert.Equal(new[] { "Kowalski, Jan" }, semicolon.People);
        Assert.Equal(new[] { "Acme \"East\"" }, semicolon.Organizations);
        Assert.Equal(new[] { "Jan, Kowalski" }, tab.People);
        Assert.Equal(new[] { "Acme; Ltd" }, tab.Organizations);
    }

    [Fact]
    public void FromCsv_IgnoresBomCrlfAndBlankLines()
    {
        // The empty company cell on the last row adds no organization.
        var dictionary = DictionaryReader.FromCsv("\uFEFF\r\nName,Company\r\n\r\nJan Kowalski,Acme\r\n  \r\nAnna Nowak,\r\n");

        Assert.Equal(new[] { "Jan Kowalski", "Anna Nowak" }, dictionary.People);
        Assert.Equal(new[] { "Acme" }, dictionary.Organizations);
    }
}

public class DictionaryProviderTests
{
    [Fact]
    public void Get_ReusesTheLoadWithinTheTtlAndReloadsAfterInvalidate()
    {
        var loads = 0;
        var provider = new DictionaryProvider(() =>
        {
            loads++;
            return new PiiDictionary { People = { "Jan Kowalski" } };
        }, TimeSpan.FromHours(1));

        var first = provider.Get();
        // Same instance within the hour, and the load function ran once.
        Assert.Same(first, provider.Get());
        Assert.Equal(1, loads);

        provider.Invalidate();
        Assert.NotSame(first, provider.Get());
        Assert.Equal(2, loads);
    }

    [Fact]
    public void Get_ThrowsOnAnOverCeilingLoadAndDoesNotCacheIt()
    {
        var loads = 0;
        var provider = new DictionaryProvider(() =>
        {
            loads++;
            // Two people against a ceiling of one; the message counts 2 entries, so the Never
            // value is not counted.
            return new PiiDictionary { People = { "Jan Kowalski", "Anna Nowak" }, Never = { "Acme" } };
        }, TimeSpan.FromHours(1), maxEntries: 1);

        var error = Assert.Throws<InvalidOperationException>(() => provider.Get());
        Assert.Contains("2 entries", error.Message);
        // The failed load was not kept, so the second Get loads again and fails again.
        Assert.Throws<InvalidOperationException>(() => provider.Get());
        Assert.Equal(2, loads);
    }
}
