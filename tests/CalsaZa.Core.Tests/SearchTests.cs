/*
 * Tests the search index. SearchIndex stores capture text and tags in a database file, queries
 * them and builds match expressions, and Tagger assigns tags from text by thresholds. Each test
 * instance gets its own temporary folder and index, which Dispose closes and deletes. Captures are
 * one-byte files, since a query only returns rows whose file still exists.
 */
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Search;

namespace CalsaZa.Core.Tests;

public sealed class SearchTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _indexPath;
    private readonly SearchIndex _index;

    public SearchTests()
    {
        _indexPath = Path.Combine(_folder, "index", "search.db");
        // Open returns a nullable index; these tests take it as present.
        _index = SearchIndex.Open(_indexPath)!;
    }

    public void Dispose()
    {
        _index.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Capture(string name)
    {
        var path = Path.Combine(_folder, name + ".png");
        // Only the file's existence matters to the index, not its content.
        File.WriteAllBytes(path, [1]);
        return path;
    }

    private static TextLine Line(int y, string text) =>
        new([.. text.Split(' ').Select((word, index) => new TextWord(word, new PixelRect(index * 80, y, 70, 14)))]);

    private string[] Paths(IEnumerable<SearchHit> hits) => [.. hits.Select(hit => Path.GetFileNameWithoutExtension(hit.Path))];

    [Fact]
    public void AddCaptureIndexesMaskedTextAndItsTags()
    {
        var invoice = Capture("invoice");
        TextLine[] lines = [Line(0, "Invoice 1042"), Line(20, "Subtotal $40.00"), Line(40, "Total $44.00"), Line(60, "Contact billing@acme.com")];
        // AddCapture builds the text from OCR lines. The email address is masked, so neither
        // "billing" nor "acme" is found, and tags come from the text, giving #invoice for this
        // capture.
        Assert.True(_index.AddCapture(invoice, DateTime.UtcNow, lines, 400, 100, []));
        Assert.True(_index.Add(Capture("letter"), DateTime.UtcNow, "the invoice is late", Tagger.Tags("the invoice is late")));

        var hit = Assert.Single(_index.Query("subtotal"));
        Assert.Equal((invoice, "#invoice"), (hit.Path, hit.Tags));
        // The last query term matches as a prefix.
        Assert.Equal(["invoice"], Paths(_index.Query("Subt")));
        Assert.Empty(_index.Query("billing"));
        Assert.Empty(_index.Query("acme"));
        Assert.Equal(["invoice", "letter"], Paths(_index.Query("invoice")).Order());
        // With tags: true the query searches the tags column.
        Assert.Equal(["invoice"], Paths(_index.Query("#invoice", tags: true)));
    }

    [Fact]
    public void RowsFollowTheirFilesAndTheIndexDeletesWhole()
    {
        var first = Capture("first");
        var second = Capture("second");
        _index.Add(first, DateTime.UtcNow, "alpha", []);
        _index.Add(second, DateTime.UtcNow, "bravo", []);
        Assert.Equal(["second", "first"], Paths(_index.Recent(10)));

        File.Delete(second);
        // Deleting the file removes its row. Recreating the file afterwards does not bring the row
        // back.
        Assert.Empty(_index.Query("bravo"));
        Capture("second");
        Assert.Equal(["first"], Paths(_index.Recent(10)));

        // Adding the same path again replaces its text.
        _index.Add(first, DateTime.UtcNow, "charlie", []);
        Assert.Empty(_index.Query("alpha"));
        Assert.Equal(["first"], Paths(_index.Query("charlie")));
        _index.Remove(first);
        // A second Remove of the same path does nothing.
        _index.Remove(first);
        Assert.Empty(_index.Recent(10));

        _index.Dispose();
        // A leftover -wal file beside the database is removed by Delete as well, leaving the
        // folder empty.
        File.WriteAllBytes(_indexPath + "-wal", []);
        Assert.True(SearchIndex.Delete(_indexPath));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(_indexPath)!));
    }

    [Fact]
    public void QueriesAreQuotedPhrasesAndTagsOnlyWhenAsked()
    {
        _index.Add(Capture("noise"), DateTime.UtcNow, "punctuation only", []);
        // Input with no word characters yields no match expression, and the query returns nothing.
        Assert.Null(SearchIndex.BuildMatch("!!! -- ?", tags: false));
        Assert.Empty(_index.Query("!!! -- ?"));
        // The text is lowercased, an inner quote is doubled, the phrase is quoted and a * is
        // appended.
        Assert.Equal("body : \"say\"\"hi\"*", SearchIndex.BuildMatch("Say\"hi", tags: false));
        Assert.Equal("body : \"#code\"*", SearchIndex.BuildMatch("#code", tags: false));
        // With tags on, #Code becomes a lowercase tags term joined by AND to the body phrase,
        // while #later alone stays a body phrase.
        Assert.Equal("tags : \"code\" AND body : \"bug\"*", SearchIndex.BuildMatch("#Code bug", tags: true));
        Assert.Equal("body : \"#later\"*", SearchIndex.BuildMatch("#later", tags: true));
    }

    [Fact]
    public void TaggerThresholds()
    {
        // Builds code-like lines followed by plain lines, one per line.
        string Lines(int code, int plain) =>
            string.Join('\n', Enumerable.Repeat("return value;", code).Concat(Enumerable.Repeat("plain words here", plain)));
        // Three code lines out of seven give #code; one out of seven gives nothing.
        Assert.Equal(["#code"], Tagger.Tags(Lines(3, 4)));
        Assert.Empty(Tagger.Tags(Lines(1, 6)));
        // Three timestamped lines out of four give #chat; two lines are not enough.
        Assert.Equal(["#chat"], Tagger.Tags("[10:01] hi there\n10:02 pm are you in\n10:03 yes\nbye"));
        Assert.Empty(Tagger.Tags("[10:01] hi there\n10:02 pm are you in"));
        Assert.Equal(["#bug"], Tagger.Tags("build failed with an error"));
        Assert.Empty(Tagger.Tags("build failed"));
        Assert.Equal(["#invoice"], Tagger.Tags("$1 $2 $3"));
        Assert.Equal(["#doc"], Tagger.Tags(string.Join(' ', Enumerable.Repeat("word", 40))));
        Assert.Empty(Tagger.Tags(string.Join(' ', Enumerable.Repeat("word", 39))));
        // Text that meets both the #bug and the #doc thresholds gets only #bug.
        Assert.Equal(["#bug"], Tagger.Tags("error failed " + string.Join(' ', Enumerable.Repeat("word", 40))));
    }
}
