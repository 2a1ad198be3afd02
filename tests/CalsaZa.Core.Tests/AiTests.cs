/*
 * Pins down how AiTransform and PiiDetector turn OCR lines into AI requests and read replies back,
 * using hand-built lines, boxes and JSON bodies instead of live services. Most tests go one way:
 * they build a request, then parse it with System.Text.Json and compare fields or raw text. Others
 * feed crafted reply bodies and status codes and check the AiStatus or the typed result they
 * yield. Restore and translate tests go the whole round trip: a plan or request from Canonical
 * lines, then the reply aligned or checked against what that request sent.
 */
using System.Text;
using System.Text.Json;
using CalsaZa.Core.Ai;
using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Tests;

public class AiTests
{
    /// <summary>
    /// Word n of a line gets a 50 x 12 box at x = 10 + 60n, so the third word starts at 130; later
    /// tests pick hidden rectangles by these offsets.
    /// </summary>
    private static TextLine Line(int y, params string[] words) =>
        new([.. words.Select((text, index) => new TextWord(text, new PixelRect(10 + index * 60, y, 50, 12)))]);

    private static JsonElement Json(ReadOnlyMemory<byte> body) => JsonDocument.Parse(body).RootElement;

    [Theory]
    [InlineData(ByokProtocol.Anthropic)]
    [InlineData(ByokProtocol.OpenAi)]
    public void ByokRequestCarriesTheOperationsContractAndItsReplyReadsBack(ByokProtocol protocol)
    {
        // The manifest's "code" entry is the contract the provider body must carry: its maxTokens,
        // system text and schema.
        var operation = Json(AiTransform.OperationsFile).GetProperty("code");
        var (path, body) = AiTransform.ByokRequest(new ByokConfig(protocol, "model-1"), AiOp.Code, "{\"op\":\"code\"}"u8);
        var root = Json(body);
        Assert.Equal("model-1", root.GetProperty("model").GetString());
        Assert.Equal(operation.GetProperty("maxTokens").GetInt32(), root.GetProperty("max_tokens").GetInt32());
        var anthropic = protocol == ByokProtocol.Anthropic;
        // The two protocols post to different relative paths, and their bodies put the system
        // prompt and schema in different places.
        Assert.Equal(anthropic ? "messages" : "chat/completions", path);
        var system = anthropic ? root.GetProperty("system") : root.GetProperty("messages")[0].GetProperty("content");
        Assert.Equal(operation.GetProperty("system").GetString(), system.GetString());
        var schema = anthropic
            ? root.GetProperty("output_config").GetProperty("format").GetProperty("schema")
            : root.GetProperty("response_format").GetProperty("json_schema").GetProperty("schema");
        // The manifest schema holds only the properties, while the body wraps them in an object
        // whose "required" lists every property in order.
        Assert.True(JsonElement.DeepEquals(operation.GetProperty("schema"), schema.GetProperty("properties")));
        Assert.Equal(["language", "code"], schema.GetProperty("required").EnumerateArray().Select(name => name.GetString()));

        // The reply's JSON is serialized a second time so it sits as a string inside the
        // provider's text or content field.
        var inner = JsonSerializer.Serialize("{\"language\":\"csharp\",\"code\":\"var x = 1;\"}");
        var reply = anthropic
            ? $"{{\"stop_reason\":\"end_turn\",\"content\":[{{\"type\":\"text\",\"text\":{inner}}}]}}"
            : $"{{\"choices\":[{{\"message\":{{\"content\":{inner}}},\"finish_reason\":\"stop\"}}]}}";
        var read = AiTransform.ReadByokReply(AiOp.Code, protocol, 200, Encoding.UTF8.GetBytes(reply));
        Assert.Equal((AiStatus.Ok, "csharp", "var x = 1;"), (read.Status, read.Language, read.Code));
    }

    [Fact]
    public void EveryOperationsSchemaDescribesTheReplyItsReaderAccepts()
    {
        var manifest = Json(AiTransform.OperationsFile);
        // The manifest's entries are expected in the same order as the AiOp members.
        Assert.Equal(["table", "code", "rule", "summary", "restore", "translate"], manifest.EnumerateObject().Select(op => op.Name));
        var samples = new Dictionary<AiOp, string>
        {
            [AiOp.Table] = "{\"rows\":[[\"a\"]]}",
            [AiOp.Code] = "{\"language\":\"c\",\"code\":\"x\"}",
            [AiOp.Rule] = "{\"label\":\"l\",\"pattern\":\"p\"}",
            [AiOp.Summary] = "{\"summary\":\"s\",\"points\":[\"p\"]}",
            [AiOp.Restore] = "{\"text\":\"t\"}",
            [AiOp.Translate] = "{\"lines\":[\"l\"]}",
        };
        foreach (var (op, sample) in samples)
        {
            // Each op's manifest key is its enum name in lower case, and its schema names the same
            // properties, in the same order, as the sample reply.
            var names = manifest.GetProperty(op.ToString().ToLowerInvariant()).GetProperty("schema").EnumerateObject().Select(p => p.Name);
            Assert.Equal(Json(Encoding.UTF8.GetBytes(sample)).EnumerateObject().Select(p => p.Name), names);
            Assert.Equal(AiStatus.Ok, AiTransform.ReadReply(op, 200, Encoding.UTF8.GetBytes(sample)).Status);
        }
    }

    [Fact]
    public void DetectedPersonalDataIsSentHidden()
    {
        TextLine[] lines =
        [
            Line(0, "Mail", "jo@example.com", "now"),
            Line(20, "Card", "4111", "1111", "1111", "1111"),
            Line(40, "Ticket", "ZX-42"),
            Line(60, "Ref", "4111111111111112"),
        ];
        var matches = PiiDetector.Find(lines, 400, 100, [new CustomRule("Ticket", @"ZX-\d+")]);
        // Matches come line by line in this order; "4111111111111112" has 16 digits but fails
        // Luhn, since changing the unchecked last digit from 1 to 2 moves the sum from 30 to 31,
        // so it falls to Account as a run of at least 8 digits.
        Assert.Equal([PiiKind.Email, PiiKind.Card, PiiKind.Custom, PiiKind.Account], matches.Select(match => match.Kind));
        Assert.Equal((1, 1, 4), (matches[1].Line, matches[1].FirstWord, matches[1].LastWord));
        // Union of the four digit boxes: x from 70 to 250 + 50 = 300, so width 230.
        Assert.Equal(new PixelRect(70, 20, 230, 12), matches[1].Box);
        // The label keeps four characters of the matched value and then an ellipsis.
        Assert.Equal("Ticket (ZX-4…)", matches[2].Label);

        var body = AiTransform.BuildRequest(AiOp.Table, lines, [], matches)!.Value;
        var sent = Json(body).GetProperty("lines").EnumerateArray()
            .Select(line => string.Join(' ', line.EnumerateArray().Select(word => word[4].GetString()))).ToArray();
        // Each sent word is an array whose fifth element is its text; every word a match covers
        // becomes "[hidden]", while its neighbours go as read.
        Assert.Equal(["Mail [hidden] now", "Card [hidden] [hidden] [hidden] [hidden]", "Ticket [hidden]", "Ref [hidden]"], sent);
    }

    private static string[][] Sent(ReadOnlyMemory<byte> body) =>
        [.. Json(body).GetProperty("lines").EnumerateArray().Select(line => line.EnumerateArray().Select(word => word.GetRawText()).ToArray())];

    [Fact]
    public void WordRequestSendsBoxedWordsWithHiddenOnesReplaced()
    {
        // A run of 100 characters with no spaces, used to show how long words are cut.
        var cjk = new string('漢', 100);
        TextLine[] lines =
        [
            new([new("Name", new(0, 0, 50, 12)), new("secret", new(60, 0, 50, 12)), new("", new(120, 0, 5, 5))]),
            new([new("", new(0, 20, 5, 5))]),
            new([new("a" + new string('x', 69), new(0, 40, 300, 10)), new(cjk, new(300, 40, 100, 10))]),
            new([new("1234", new(0, 60, 40, 10)), new("ok", new(50, 60, 20, 10))]),
        ];
        var matches = new[] { new PiiMatch(PiiKind.Account, 3, 0, 0, "Account number (1234…)", new(0, 60, 40, 10)) };
        // The rectangle (70, 0, 10, 10) overlaps the box of "secret" and so hides it.
        var body = AiTransform.BuildRequest(AiOp.Table, lines, [new PixelRect(70, 0, 10, 10)], matches)!.Value;
        Assert.Equal("table", Json(body).GetProperty("op").GetString());
        // Expected rows: empty words and the all-empty line are dropped, the 70-character Latin
        // word is cut to 64 characters, and the CJK run is split 64 + 36 with its 100 px box
        // shared in proportion, the second piece starting at 300 + 64 = 364.
        Assert.Equal(
        [
            ["[0,0,50,12,\"Name\"]", "[60,0,50,12,\"[hidden]\"]"],
            [$"[0,40,300,10,\"a{new string('x', 63)}\"]", $"[300,40,64,10,\"{cjk[..64]}\"]", $"[364,40,36,10,\"{cjk[..36]}\"]"],
            ["[0,60,40,10,\"[hidden]\"]", "[50,60,20,10,\"ok\"]"],
        ], Sent(body));

        TextLine Words(int count) => new([.. Enumerable.Range(0, count).Select(i => new TextWord("w", new(i, 0, 1, 1)))]);
        // Exactly MaxWords words is accepted and one more yields null; an empty selection also
        // yields null.
        Assert.NotNull(AiTransform.BuildRequest(AiOp.Code, [Words(AiTransform.MaxWords)], [], []));
        Assert.Null(AiTransform.BuildRequest(AiOp.Code, [Words(AiTransform.MaxWords + 1)], [], []));
        Assert.Null(AiTransform.BuildRequest(AiOp.Summary, [Words(0)], [], []));
        // Rule is not a word-request operation, so BuildRequest throws instead of returning null.
        Assert.Throws<ArgumentOutOfRangeException>(() => AiTransform.BuildRequest(AiOp.Rule, lines, [], matches));

        var counted = AiTransform.Canonical([new([new(cjk, new(0, 0, 100, 10)), new("two words", new(110, 0, 50, 10)), new("x y z", new(170, 0, 50, 10))])]);
        PixelRect[] hidden = [new(170, 0, 5, 5)];
        // A hidden word counts once however many words its text holds; Table and Summary count the
        // same line differently, and the test pins both totals.
        Assert.Equal(4, AiTransform.RequestWords(AiOp.Table, counted, hidden, []));
        Assert.Equal(4, AiTransform.RequestWords(AiOp.Summary, counted, [], []) - 2);
        // Any run of spaces, tabs or line breaks separates words, and leading or trailing white
        // space adds none.
        Assert.Equal(3, AiTransform.WordCount(" a\tb\r\nc  "));
    }

    [Fact]
    public void TextRequestsCarryReadingLines()
    {
        // The empty middle line disappears from the sent text, while its index still counts in the
        // lines a translation reports.
        var lines = AiTransform.Canonical([new([new("abcd", new(0, 0, 20, 12)), new("efgh", new(25, 0, 20, 12))]), new([]), new([new("ijkl", new(20, 20, 20, 12))])]);
        var text = AiTransform.BuildTextRequest(AiOp.Summary, lines, [], [], 0)!.Value;
        // "ijkl" starts 20 px in, and with these lines at 5 px per character the expected text
        // indents it by four spaces.
        Assert.Equal("{\"op\":\"summary\",\"text\":\"abcd efgh\\n    ijkl\"}", Encoding.UTF8.GetString(text.Span));
        // Table takes the word request, not the text one, so it throws here.
        Assert.Throws<ArgumentOutOfRangeException>(() => AiTransform.BuildTextRequest(AiOp.Table, lines, [], [], 0));
        var wide = new CanonicalLine(0, [new CanonicalWord(string.Join(' ', Enumerable.Repeat(new string('w', 40), 4000)), new(0, 0, 9, 9), 0, 0)]);
        // 4000 words of 40 characters in a single box push the text past what a request may carry,
        // so no body is built.
        Assert.Null(AiTransform.BuildTextRequest(AiOp.Code, [wide], [], [], 0));

        // The target must be a short language code; a full language name yields null.
        Assert.Null(AiTransform.BuildTranslateRequest(lines, [], [], "english"));
        var translate = AiTransform.BuildTranslateRequest(lines, [new PixelRect(30, 0, 5, 5)], [], "vi")!;
        // Lines names the canonical line numbers sent, so the skipped empty line leaves 0 and 2.
        Assert.Equal([0, 2], translate.Lines);
        Assert.Equal(3, translate.Words);
        // The rectangle at x 30 hits "efgh" (25 to 45), and unlike the summary text the translate
        // text carries no indent.
        Assert.Equal("{\"op\":\"translate\",\"text\":\"abcd [hidden]\\nijkl\",\"target\":\"vi\"}", Encoding.UTF8.GetString(translate.Body.Span));

        // The prompt is trimmed and its control character dropped before it is sent.
        Assert.Equal("{\"op\":\"rule\",\"prompt\":\"find IBANs\"}", Encoding.UTF8.GetString(AiTransform.BuildRuleRequest("  find IBANs \u0007 ")!.Value.Span));
        Assert.Null(AiTransform.BuildRuleRequest("   "));
        // 500 characters is the prompt limit; 501 yields null.
        Assert.NotNull(AiTransform.BuildRuleRequest(new string('p', 500)));
        Assert.Null(AiTransform.BuildRuleRequest(new string('p', 501)));
    }

    [Fact]
    public void RestorePlansSplitWholeLinesAndCostByWords()
    {
        CanonicalLine Words(int line, int count) =>
            new(line, [new CanonicalWord(string.Join(' ', Enumerable.Repeat("w", count)), new(0, line * 20, 10, 10), 0, 0)]);
        var plan = AiTransform.PlanRestore([Words(0, 1500), Words(1, 1500), Words(2, 1500), Words(3, 400)], [], [], 0)!;
        // Whole lines fill a chunk in order: two 1500-word lines make 3000, a third would make
        // 4500 and starts a new chunk with the 400-word line.
        Assert.Equal([[0, 1], [2, 3]], plan.Select(chunk => chunk.Sent.Select(line => line.Line)));
        Assert.Equal([3000, 1900], plan.Select(chunk => chunk.Words));
        Assert.Equal(3 + 2, AiTransform.CostOf(plan));
        // Cost steps up past 500 and past 2000 words, so the chunks of 3000 and 1900 words cost 3
        // and 2.
        Assert.Equal([1, 2, 2, 3], new[] { 500, 501, 2000, 2001 }.Select(AiTransform.CostOf));
        Assert.Null(AiTransform.PlanRestore([], [], [], 0));
        // A single line above MaxWords cannot be split, so no plan is returned.
        Assert.Null(AiTransform.PlanRestore([Words(0, AiTransform.MaxWords + 1)], [], [], 0));
    }

    [Fact]
    public void RepliesMapStatusesAndRefuseOffShapeBodies()
    {
        AiStatus Status(AiOp op, string body, int status = 200) => AiTransform.ReadReply(op, status, Encoding.UTF8.GetBytes(body)).Status;
        // Status codes map to outcomes before the body is read, even when the body is a valid
        // table.
        Assert.Equal(
            [AiStatus.BadRequest, AiStatus.ProRequired, AiStatus.NoCredits, AiStatus.TooLarge, AiStatus.Refused, AiStatus.RateLimited, AiStatus.Unavailable],
            new[] { 400, 401, 402, 413, 422, 429, 503 }.Select(status => Status(AiOp.Table, "{\"rows\":[]}", status)));
        var table = AiTransform.ReadReply(AiOp.Table, 200, "{\"rows\":[[\"a\",\"b\"],[]]}"u8);
        Assert.Equal([["a", "b"], []], table.Rows!);
        var cell = new string('c', 257);
        var rows = string.Join(',', Enumerable.Repeat("[]", 201));
        // Each body falls outside its shape: an extra property, a 257-character cell, 201 rows, a
        // numeric cell, text that is not JSON, a 41-character label, nine summary points, a
        // numeric text or an extra translate field; each one reads as Unavailable.
        foreach (var (op, body) in new[]
        {
            (AiOp.Table, "{\"rows\":[],\"extra\":1}"), (AiOp.Table, $"{{\"rows\":[[\"{cell}\"]]}}"), (AiOp.Table, $"{{\"rows\":[{rows}]}}"),
            (AiOp.Table, "{\"rows\":[[1]]}"), (AiOp.Table, "not json"), (AiOp.Code, "{\"language\":\"c\",\"code\":\"x\",\"extra\":\"y\"}"),
            (AiOp.Rule, $"{{\"label\":\"{new string('l', 41)}\",\"pattern\":\"p\"}}"), (AiOp.Summary, "{\"summary\":\"s\",\"points\":[\"1\",\"2\",\"3\",\"4\",\"5\",\"6\",\"7\",\"8\",\"9\"]}"),
            (AiOp.Restore, "{\"text\":1}"), (AiOp.Translate, "{\"lines\":[\"a\"],\"text\":\"b\"}"),
        })
            Assert.Equal(AiStatus.Unavailable, Status(op, body));

        // The service envelope wraps the op's reply and reports the credits charged and left.
        var envelope = AiTransform.ReadEnvelope(AiOp.Restore, 200, "{\"status\":\"ok\",\"body\":{\"text\":\"fixed\"},\"credits_deducted\":2,\"credits_remaining\":7}"u8);
        Assert.Equal((AiStatus.Ok, "fixed", 2, 7), (envelope.Status, envelope.Text, envelope.CreditsCharged, envelope.CreditsLeft));
        // A charge of 0 or of 4 for this restore is rejected as Unavailable.
        foreach (var cost in new[] { 0, 4 })
            Assert.Equal(AiStatus.Unavailable, AiTransform.ReadEnvelope(AiOp.Restore, 200,
                Encoding.UTF8.GetBytes($"{{\"status\":\"ok\",\"body\":{{\"text\":\"t\"}},\"credits_deducted\":{cost},\"credits_remaining\":7}}")).Status);
    }

    [Fact]
    public void TranslationsKeepTheirLinesAndPlaceholders()
    {
        var lines = AiTransform.Canonical([Line(0, "hello", "Bob"), Line(20, "bye")]);
        var request = AiTransform.BuildTranslateRequest(lines, [new PixelRect(70, 0, 5, 5)], [], "fr")!;
        AiReply Reply(params string[] translated) => new(AiStatus.Ok, Lines: translated);
        // A translation is kept only when it has as many lines as were sent and each line carries
        // the same number of placeholders.
        Assert.Equal(["bonjour [hidden]", "au revoir"], AiTransform.ReadTranslation(Reply("bonjour [hidden]", "au revoir"), request)!);
        Assert.Null(AiTransform.ReadTranslation(Reply("bonjour [hidden]"), request));
        Assert.Null(AiTransform.ReadTranslation(Reply("bonjour", "au revoir [hidden]"), request));
        Assert.Null(AiTransform.ReadTranslation(new AiReply(AiStatus.Refused), request));
    }

    [Fact]
    public void RestoredTextAlignsOntoTheSentBoxes()
    {
        var lines = AiTransform.Canonical([Line(0, "Helo", "wrld", "Bob", "bye"), Line(20, "second")]);
        // The rectangle at x 130 hides "Bob", and both short lines fit in one chunk.
        var chunk = Assert.Single(AiTransform.PlanRestore(lines, [new PixelRect(130, 0, 5, 5)], [], 10)!);
        Assert.Equal("{\"op\":\"restore\",\"text\":\"Helo wrld [hidden] bye\\nsecond\"}", Encoding.UTF8.GetString(chunk.Body.Span));

        // The reply's CRLF and trailing newline do not add lines.
        var (aligned, preserved) = AiTransform.AlignRestored(chunk, "Hello world [hidden] bye\r\nsecond line\n");
        Assert.False(preserved);
        // The placeholder takes back the word it stood for, marked Hidden, and every word keeps
        // the box it was sent with.
        Assert.Equal(["Hello", "world", "Bob", "bye"], aligned[0].Words.Select(word => word.Text));
        Assert.Equal(lines[0].Words.Select(word => word.Box), aligned[0].Words.Select(word => word.Box));
        Assert.True(aligned[0].Words[2].Hidden);
        // A sent word the model split into two yields two words, both starting at the original
        // box's x of 10 with First 0.
        Assert.Equal([("second", 10, 0), ("line", 10, 0)], aligned[1].Words.Select(word => (word.Text, word.Box.X, word.First)));

        // A reply with the wrong number of lines gives back the sent lines unchanged, flagged
        // true.
        Assert.Equal((chunk.Sent, true), AiTransform.AlignRestored(chunk, "one row only"));
        var (kept, mismatch) = AiTransform.AlignRestored(chunk, "Hello world bye\nsecond");
        Assert.True(mismatch);
        // A line whose placeholder went missing is kept as the very instance sent.
        Assert.Same(chunk.Sent[0], kept[0]);
    }

    [Fact]
    public void TablesExportAsLiteralTsvAndPaddedMarkdown()
    {
        // Cells starting with =, -, @ or + get an apostrophe, tabs and line breaks inside a cell
        // become single spaces, and rows keep their own lengths.
        Assert.Equal("'=SUM(A1)\ta b c\r\n'-1\t'@x\t'+y\tplain\r\n",
            AiTransform.ToTsv([["=SUM(A1)", "a\tb\r\nc"], ["-1", "@x", "+y", "plain"]]));
        // The first row is the header, each column is padded to its widest cell with a separator
        // of at least three dashes, pipes are escaped, and short rows get empty cells.
        Assert.Equal("| h1   | h2  |\r\n| ---- | --- |\r\n| a\\|b |     |\r\n",
            AiTransform.ToMarkdown([["h1", "h2"], ["a|b"]]));
    }

    [Fact]
    public void ByokRepliesMapProviderOutcomes()
    {
        AiStatus Anthropic(string body, int status = 200) => AiTransform.ReadByokReply(AiOp.Restore, ByokProtocol.Anthropic, status, Encoding.UTF8.GetBytes(body)).Status;
        AiStatus OpenAi(string body) => AiTransform.ReadByokReply(AiOp.Restore, ByokProtocol.OpenAi, 200, Encoding.UTF8.GetBytes(body)).Status;
        // 401 and 403 both mean the user's key was rejected.
        Assert.Equal([AiStatus.KeyRejected, AiStatus.KeyRejected, AiStatus.RateLimited, AiStatus.Unavailable],
            new[] { 401, 403, 429, 500 }.Select(status => Anthropic("{}", status)));
        Assert.Equal(AiStatus.Refused, Anthropic("{\"stop_reason\":\"refusal\"}"));
        Assert.Equal(AiStatus.TooLarge, Anthropic("{\"stop_reason\":\"max_tokens\"}"));
        // Only a normal stop is read: a paused turn is Unavailable even though it holds valid
        // text.
        Assert.Equal(AiStatus.Unavailable, Anthropic("{\"stop_reason\":\"pause_turn\",\"content\":[{\"type\":\"text\",\"text\":\"{\\\"text\\\":\\\"t\\\"}\"}]}"));
        Assert.Equal(AiStatus.Refused, OpenAi("{\"choices\":[{\"message\":{\"refusal\":\"no\"},\"finish_reason\":\"stop\"}]}"));
        Assert.Equal(AiStatus.Refused, OpenAi("{\"choices\":[{\"message\":{},\"finish_reason\":\"content_filter\"}]}"));
        Assert.Equal(AiStatus.TooLarge, OpenAi("{\"choices\":[{\"message\":{\"refusal\":null},\"finish_reason\":\"length\"}]}"));
        // A tool_calls finish is Unavailable despite valid content, and content off the restore
        // shape is Unavailable too.
        Assert.Equal(AiStatus.Unavailable, OpenAi("{\"choices\":[{\"message\":{\"content\":\"{\\\"text\\\":\\\"t\\\"}\"},\"finish_reason\":\"tool_calls\"}]}"));
        Assert.Equal(AiStatus.Unavailable, OpenAi("{\"choices\":[{\"message\":{\"content\":\"{\\\"text\\\":1}\"},\"finish_reason\":\"stop\"}]}"));

        var longId = new string('m', AiTransform.MaxModelIdCharacters + 1);
        // Ids failing ByokConfig.IsModel are skipped, and the valid ones keep their order.
        Assert.Equal(["gpt-x", "claude-y"], AiTransform.ReadModelIds(Encoding.UTF8.GetBytes(
            $"{{\"data\":[{{\"id\":\"gpt-x\"}},{{\"id\":\"has space\"}},{{\"id\":\"\"}},{{\"id\":5}},{{\"id\":\"{longId}\"}},{{\"id\":\"bad\\u0001\"}},{{\"id\":\"claude-y\"}}]}}"))!);
        // When no id survives, or there is no data array, the result is null.
        Assert.Null(AiTransform.ReadModelIds("{\"data\":[{\"id\":\"a b\"}]}"u8));
        Assert.Null(AiTransform.ReadModelIds("{\"models\":[]}"u8));
    }
}
