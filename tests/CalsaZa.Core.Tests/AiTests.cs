using System.Text;
using System.Text.Json;
using CalsaZa.Core.Ai;
using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Tests;

public class AiTests
{
    private static TextLine Line(int y, params string[] words) =>
        new([.. words.Select((text, index) => new TextWord(text, new PixelRect(10 + index * 60, y, 50, 12)))]);

    private static JsonElement Json(ReadOnlyMemory<byte> body) => JsonDocument.Parse(body).RootElement;

    [Theory]
    [InlineData(ByokProtocol.Anthropic)]
    [InlineData(ByokProtocol.OpenAi)]
    public void ByokRequestCarriesTheOperationsContractAndItsReplyReadsBack(ByokProtocol protocol)
    {
        var operation = Json(AiTransform.OperationsFile).GetProperty("code");
        var (path, body) = AiTransform.ByokRequest(new ByokConfig(protocol, "model-1"), AiOp.Code, "{\"op\":\"code\"}"u8);
        var root = Json(body);
        Assert.Equal("model-1", root.GetProperty("model").GetString());
        Assert.Equal(operation.GetProperty("maxTokens").GetInt32(), root.GetProperty("max_tokens").GetInt32());
        var anthropic = protocol == ByokProtocol.Anthropic;
        Assert.Equal(anthropic ? "messages" : "chat/completions", path);
        var system = anthropic ? root.GetProperty("system") : root.GetProperty("messages")[0].GetProperty("content");
        Assert.Equal(operation.GetProperty("system").GetString(), system.GetString());
        var schema = anthropic
            ? root.GetProperty("output_config").GetProperty("format").GetProperty("schema")
            : root.GetProperty("response_format").GetProperty("json_schema").GetProperty("schema");
        Assert.True(JsonElement.DeepEquals(operation.GetProperty("schema"), schema.GetProperty("properties")));
        Assert.Equal(["language", "code"], schema.GetProperty("required").EnumerateArray().Select(name => name.GetString()));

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
        Assert.Equal([PiiKind.Email, PiiKind.Card, PiiKind.Custom, PiiKind.Account], matches.Select(match => match.Kind));
        Assert.Equal((1, 1, 4), (matches[1].Line, matches[1].FirstWord, matches[1].LastWord));
        Assert.Equal(new PixelRect(70, 20, 230, 12), matches[1].Box);
        Assert.Equal("Ticket (ZX-4…)", matches[2].Label);

        var body = AiTransform.BuildRequest(AiOp.Table, lines, [], matches)!.Value;
        var sent = Json(body).GetProperty("lines").EnumerateArray()
            .Select(line => string.Join(' ', line.EnumerateArray().Select(word => word[4].GetString()))).ToArray();
        Assert.Equal(["Mail [hidden] now", "Card [hidden] [hidden] [hidden] [hidden]", "Ticket [hidden]", "Ref [hidden]"], sent);
    }
}
