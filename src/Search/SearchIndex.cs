// The search index. ONE SQLite file, FTS5.
// Plain P/Invoke against winsqlite3, which Windows ships as a system DLL —
// so the app stays a single file and a bundled SQLite is never in the supply chain. Every
// transition is BEGIN … COMMIT: a crash mid-write leaves the previous rows, or the new ones,
// never a torn index. Deleting the file deletes the index and nothing else.
using System.Runtime.InteropServices;
using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Search;

// The index in full. `body` and `tags` are searched; `path` and `time` are UNINDEXED: stored,
// never searched. With tag search on, Query compiles `#code bug` into
// `tags : "code" AND body : "bug"*` — code captures that mention bugs.
public sealed class SearchIndex : IDisposable
{
    public const int MaxResults = 20;   // the spec's palette row cap

    private const string Library = "winsqlite3.dll";

    private const int Ok = 0;
    private const int Row = 100;
    private const int Done = 101;
    private const int OpenReadWrite = 0x00000002;
    private const int OpenCreate = 0x00000004;

    /// <summary>
    /// SQLite copies the bound bytes before the bind returns, which Bind needs because its pinned
    /// buffer is released right after the call.
    /// </summary>
    private static readonly IntPtr Transient = new(-1);   // SQLITE_TRANSIENT
    private static readonly Lazy<bool> Fts5 = new(ReadFts5);

    private readonly object _gate = new();
    private IntPtr _db;

    [DllImport(Library)] private static extern unsafe int sqlite3_compileoption_used(byte* name);
    [DllImport(Library)] private static extern unsafe int sqlite3_open_v2(byte* file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(Library)] private static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(Library)] private static extern unsafe int sqlite3_exec(IntPtr db, byte* sql, IntPtr callback, IntPtr argument, IntPtr error);
    [DllImport(Library)] private static extern unsafe int sqlite3_prepare_v2(IntPtr db, byte* sql, int bytes, out IntPtr statement, IntPtr tail);
    [DllImport(Library)] private static extern unsafe int sqlite3_bind_text(IntPtr statement, int index, byte* text, int bytes, IntPtr destructor);
    [DllImport(Library)] private static extern int sqlite3_bind_int(IntPtr statement, int index, int value);
    [DllImport(Library)] private static extern int sqlite3_step(IntPtr statement);
    [DllImport(Library)] private static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
    [DllImport(Library)] private static extern int sqlite3_finalize(IntPtr statement);

    private SearchIndex(IntPtr db) => _db = db;

    // True when winsqlite3 carries FTS5. Probed once, from a compile option rather than the
    // linked version number — vendors rebuild this DLL with whichever options they like, and a
    // version can be new while FTS5 was compiled out.
    public static bool Available => Fts5.Value;

    public static unsafe SearchIndex? Open(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (!Available)
        {
            return null;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // sqlite3_open_v2 reads a NUL-terminated C string.
            var bytes = System.Text.Encoding.UTF8.GetBytes(path + "\0");
            IntPtr db;
            fixed (byte* file = bytes)
            {
                if (sqlite3_open_v2(file, out db, OpenReadWrite | OpenCreate, IntPtr.Zero) != Ok)
                {
                    // SQLite can hand back a connection even when the open fails; closing it
                    // releases that handle.
                    sqlite3_close_v2(db);
                    return null;
                }
            }
            var index = new SearchIndex(db);
            // With diacritics kept, an accented word and its unaccented spelling are separate
            // tokens.
            if (!index.Exec("CREATE VIRTUAL TABLE IF NOT EXISTS captures USING fts5(" +
                "body, tags, path UNINDEXED, time UNINDEXED, tokenize = 'unicode61 remove_diacritics 0');"))
            {
                index.Dispose();
                return null;
            }
            return index;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or
            UnauthorizedAccessException)
        {
            // No usable winsqlite3, or the file or directory cannot be opened. The index is
            // best-effort, not a feature capture depends on: report Search unavailable (a disabled
            // control with a reason) instead of crashing the app.
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    // Deleting the index deletes nothing else. False when the file could not be removed.
    public static bool Delete(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var removed = true;
        foreach (var part in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
        {
            try { File.Delete(part); }
            // A locked index file is a file the app cannot remove, not a crash. Report it to the
            // caller rather than taking the app down on the way out.
            catch (IOException) { removed = false; }
            catch (UnauthorizedAccessException) { removed = false; }
        }
        // File.Delete does not throw for a missing file, so an index that never existed counts as
        // removed.
        return removed && !File.Exists(path);
    }

    // Index one capture. `lines` are the raw OCR lines, exactly as Redaction.OcrText.Compose
    // wants them: each PII match is masked first — the index holds the same masked text the
    // file does — and the whole thing is folded and glued. The original text never reaches a
    // searchable place; only the masked text and the tags do.
    public bool AddCapture(string path, DateTime utcTime, IReadOnlyList<TextLine> lines, int width, int height,
        IReadOnlyList<CustomRule> rules)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(rules);
        var matches = PiiDetector.Find(lines, width, height, rules);
        var body = OcrText.Compose(lines,
            (word, line, index) => matches.Any(match =>
                match.Line == line && index >= match.FirstWord && index <= match.LastWord),
            word => new string(OcrText.Mask, Math.Max(1, word.Text.Length)), 0, "\n");
        // Tags are computed from the masked body, never from the raw lines.
        return Add(path, utcTime, body, Tagger.Tags(body));
    }

    // The one parameterized write. The whole delete-insert-commit runs inside the index lock so
    // a concurrent write is not interleaved into the parameter buffers.
    public bool Add(string path, DateTime utcTime, string maskedText, IReadOnlyList<string> tags)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(maskedText);
        ArgumentNullException.ThrowIfNull(tags);
        lock (_gate)
        {
            if (_db == IntPtr.Zero)
            {
                return false;
            }
            var committed =
                Exec("BEGIN;") &&
                Run("DELETE FROM captures WHERE path = ?1;", path) == Done &&
                Run("INSERT INTO captures(body, tags, path, time) VALUES(?1, ?2, ?3, ?4);",
                    OcrText.Fold(maskedText), string.Join(' ', tags), path,
                    utcTime.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)) == Done &&
                Exec("COMMIT;");
            // Any failed step rolls back and returns false, including a BEGIN that never started.
            return committed || Rollback();
        }
    }

    // Idempotent: removing a path that is not there is not an error.
    public void Remove(string path)
    {
        lock (_gate)
        {
            if (_db != IntPtr.Zero)
            {
                Run("DELETE FROM captures WHERE path = ?1;", path);
            }
        }
    }

    // max 20. Empty for a query of nothing but noise. A row whose PNG is gone — the ring
    // reaped it — is deleted on the way past and never returned; the index heals against the
    // engine's retention without the engine knowing it exists.
    public IReadOnlyList<SearchHit> Query(string query, bool tags = false)
    {
        // BM25: FTS5's rank is bm25(), negative, lower is better — so ascending ORDER BY rank
        // puts the best hit first.
        var match = BuildMatch(query, tags);
        // The limit is bound as a parameter, like the match text.
        return match is null
            ? Array.Empty<SearchHit>()
            : Read("SELECT path, time, tags FROM captures WHERE captures MATCH ?1 ORDER BY rank LIMIT ?2;",
                statement => { Bind(statement, 1, match); sqlite3_bind_int(statement, 2, MaxResults); });
    }

    // The empty-state list: the last captures, newest first, at most `count`.
    public IReadOnlyList<SearchHit> Recent(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // Add deletes and reinserts, so a re-added capture gets a fresh rowid and counts as the
        // newest.
        return Read("SELECT path, time, tags FROM captures ORDER BY rowid DESC LIMIT ?1;",
            statement => sqlite3_bind_int(statement, 1, count));
    }

    private IReadOnlyList<SearchHit> Read(string sql, Action<IntPtr> bind)
    {
        var hits = new List<SearchHit>();
        var stale = new List<string>();
        lock (_gate)
        {
            // A failed prepare returns an empty list rather than throwing.
            if (_db == IntPtr.Zero || Prepare(sql) is not { } statement)
            {
                return Array.Empty<SearchHit>();
            }
            try
            {
                bind(statement);
                while (sqlite3_step(statement) == Row)
                {
                    var path = Text(statement, 0);
                    var time = DateTime.TryParse(Text(statement, 1), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var parsed) ? parsed : default;
                    // A NULL path reads as empty, which File.Exists reports as missing, so such a
                    // row is deleted too.
                    if (File.Exists(path))
                    {
                        hits.Add(new SearchHit(path, time, Text(statement, 2)));
                    }
                    else
                    {
                        // Self-heal against retention. Reading and then writing on the same
                        // statement would restart the query, so collect and delete after finalize.
                        stale.Add(path);
                    }
                }
            }
            finally
            {
                sqlite3_finalize(statement);
            }
            // Each stale row is deleted on its own statement, outside a transaction, but still
            // under the lock.
            foreach (var dead in stale)
            {
                Run("DELETE FROM captures WHERE path = ?1;", dead);
            }
        }
        return hits;
    }

    // The user's text becomes a phrase query, never a program: each word is folded and quoted,
    // with quotes doubled. `body : "..."` confines a phrase to the body column; with tag search
    // on, a known tag becomes `tags : "..."`, so `#invoice` finds the tag rather than the word.
    // Null when no word carries a letter or digit — and Query then matches nothing.
    public static string? BuildMatch(string query, bool tags)
    {
        ArgumentNullException.ThrowIfNull(query);
        var phrases = new List<string>();
        // Splitting is on whitespace only; punctuation stays inside the word until Fold.
        foreach (var word in query.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Known holds the '#' forms, so the whole lowercased word is compared. A lone '#' or
            // an unknown tag falls through to body search.
            if (tags && word.Length > 1 && word[0] == '#'
                && Tagger.Known.Contains(word.ToLowerInvariant()))
            {
                // The tokenizer separates on '#', so the stored tag "#invoice" is the one token
                // invoice and the phrase drops the '#'.
                phrases.Add("tags : \"" + word[1..].ToLowerInvariant() + "\"");
                continue;
            }
            var folded = OcrText.Fold(word);
            if (folded.Any(char.IsLetterOrDigit))
            {
                // The trailing * makes the phrase a prefix match. Doubling quotes keeps them
                // inside the string, so say"x becomes "say""x"*.
                phrases.Add("body : \"" + folded.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"*");
            }
        }
        // The phrases are ANDed, so a hit must match every word.
        return phrases.Count == 0 ? null : string.Join(" AND ", phrases);
    }

    public void Dispose()
    {
        // Under the gate: a write in flight finishes before the connection closes, and none
        // starts against a handle that is already gone.
        lock (_gate)
        {
            if (_db != IntPtr.Zero)
            {
                sqlite3_close_v2(_db);
                _db = IntPtr.Zero;
            }
        }
    }

    private static unsafe bool ReadFts5()
    {
        try
        {
            var name = System.Text.Encoding.UTF8.GetBytes("ENABLE_FTS5\0");
            fixed (byte* bytes = name)
            {
                // The probe reports 1 when the option was compiled in.
                return sqlite3_compileoption_used(bytes) == 1;
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or
            BadImageFormatException)
        {
            // No winsqlite3.dll, or one this process cannot load: the index is unavailable, which
            // the caller already reports as Search unavailable, not as a crash.
            return false;
        }
    }

    private static unsafe void Bind(IntPtr statement, int index, string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        fixed (byte* chars = bytes)
        {
            // The explicit byte count means the text needs no terminator.
            sqlite3_bind_text(statement, index, chars, bytes.Length, Transient);
        }
    }

    private static string Text(IntPtr statement, int column) =>
        Marshal.PtrToStringUTF8(sqlite3_column_text(statement, column)) ?? string.Empty;

    private unsafe bool Exec(string sql)
    {
        fixed (byte* statement = System.Text.Encoding.UTF8.GetBytes(sql + "\0"))
        {
            return sqlite3_exec(_db, statement, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == Ok;
        }
    }

    private bool Rollback()
    {
        Exec("ROLLBACK;");
        return false;
    }

    private unsafe IntPtr? Prepare(string sql)
    {
        fixed (byte* bytes = System.Text.Encoding.UTF8.GetBytes(sql + "\0"))
        {
            // A length of -1 makes SQLite read up to the NUL terminator.
            return sqlite3_prepare_v2(_db, bytes, -1, out var statement, IntPtr.Zero) == Ok ? statement : null;
        }
    }

    // One statement, stepped once, then finalized.
    private int Run(string sql, params string[] values)
    {
        if (Prepare(sql) is not { } statement)
        {
            // -1 never equals Done, so a failed prepare also fails Add's chain.
            return -1;
        }
        try
        {
            for (var i = 0; i < values.Length; i++)
            {
                Bind(statement, i + 1, values[i]);
            }
            // Stepped once: for a DELETE or INSERT, Done means the statement ran to completion.
            return sqlite3_step(statement);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }
}
