// One capture through CalsaZa.Core: personal data found in its OCR lines, masked in the
// Studio document, withheld from an AI request, and framed by the beautify layout.
using System.Text;
using CalsaZa.Core.Ai;
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Studio;

// A small BGRA capture: a light grey page.
const int width = 320, height = 60;
var pixels = new byte[width * height * 4];
Array.Fill(pixels, (byte)230);

// Two OCR lines, as the recogniser hands them over.
TextLine[] lines =
[
    new([new("Mail:", new(10, 8, 40, 14)), new("ann@example.com", new(56, 8, 120, 14))]),
    new([new("Card:", new(10, 32, 40, 14)), new("4111", new(56, 32, 34, 14)), new("1111", new(94, 32, 34, 14)),
        new("1111", new(132, 32, 34, 14)), new("1111", new(170, 32, 34, 14))]),
];

var matches = PiiDetector.Find(lines, width, height, []);
foreach (var match in matches)
{
    Console.WriteLine($"Found: {match.Label}");
}

// One mosaic mark over each match, committed as one undoable step.
using var document = new StudioDocument(pixels, width, height, width * 4, 96);
document.Commit([.. matches.Select(match => document.CreateMark(match.Box, RedactMode.Mosaic))], "Redact personal data");
Console.WriteLine($"Document version: {document.Version}");

var request = AiTransform.BuildRequest(AiOp.Table, lines, [], matches)!.Value;
Console.WriteLine($"AI request: {Encoding.UTF8.GetString(request.Span)}");

var layout = BeautifyLayout.Compute(width, height, 96, StudioStyle.Default);
Console.WriteLine($"Canvas: {layout.CanvasWidthPx} x {layout.CanvasHeightPx}");
