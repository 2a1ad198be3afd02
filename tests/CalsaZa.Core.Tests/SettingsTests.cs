/*
 * Tests settings persistence and studio style rules. SettingsStore loads JSON into AppSettings,
 * normalising hotkeys and falling back field by field, and Save round-trips every field. The tests
 * also cover path and language tag checks and StudioStyle clamping and presets. Load writes the
 * given JSON to settings.json in a per-test temporary folder and reads it through a new store.
 */
using CalsaZa.Core.Settings;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private AppSettings Load(string json)
    {
        var path = Path.Combine(_folder, "settings.json");
        File.WriteAllText(path, json);
        return new SettingsStore(path).Load();
    }

    [Fact]
    public void LoadNormalisesStoredHotkeysAndKeepsTheDefaultForABadOne()
    {
        // Hotkeys are normalised to capitalised modifiers in the order Ctrl, Alt, Shift, Win,
        // joined by " + ". The repeated Ctrl makes only that field fall back to its default.
        var loaded = Load("""
            {"areaCaptureHotkey": "ctrl+shift+x", "windowCaptureHotkey": "shift + ALT + f12",
             "scrollingCaptureHotkey": "Ctrl + Ctrl + X"}
            """);
        Assert.Equal("Ctrl + Shift + X", loaded.AreaCaptureHotkey);
        Assert.Equal("Alt + Shift + F12", loaded.WindowCaptureHotkey);
        Assert.Equal(AppSettings.DefaultScrollingCaptureHotkey, loaded.ScrollingCaptureHotkey);
        // Each of these fails: no modifier, F25, an unknown modifier, a multi-letter key, F0, a
        // missing key and a modifier-only combination.
        foreach (var bad in new[] { "X", "Ctrl + F25", "Ctrl + Meta + X", "Ctrl + XY", "Ctrl + F0", "Ctrl +", "Ctrl + Shift" })
            Assert.Equal(AppSettings.Default.AreaCaptureHotkey, Load($"{{\"areaCaptureHotkey\": \"{bad}\"}}").AreaCaptureHotkey);
        Assert.Equal("Ctrl + Alt + Shift + Win + PrintScreen", Load("{\"areaCaptureHotkey\": \"win+shift+alt+ctrl+printscreen\"}").AreaCaptureHotkey);
    }

    /// <summary>
    /// A style differing from the default in most fields, shared by several tests.
    /// </summary>
    private static readonly StudioStyle Styled = StudioStyle.Default with
    {
        Backdrop = BackdropKind.Transparent, GradientIndex = 3, Solid = new Rgba(1, 2, 3), PaddingDip = 20, RadiusDip = 8,
        ElevationDip = 0, Border = CardBorder.Cyan, Aspect = AspectMode.Preset, Preset = StudioCatalog.Presets[2],
        CustomStart = new Rgba(9, 8, 7), CustomEnd = new Rgba(6, 5, 4), Watermark = true, WatermarkText = "© Ann", WatermarkOpacity = 45, WatermarkYear = 2026,
    };

    [Fact]
    public void SavedSettingsLoadBackFieldByField()
    {
        // Every field differs from the defaults, so the round trip checks each one.
        var changed = new AppSettings("Alt + F1", false, "Full")
        {
            ScrollingCaptureHotkey = "Ctrl + F2", PreviewThumbnail = false, CaptureFlash = false, AutoCopy = true,
            DefaultRedaction = "Mosaic", IdleTrim = false, CloseToTray = false, CloudAi = true, OcrLanguage = "ja",
            AutoSaveOriginal = true, AskToSaveOnNewCapture = true, RememberStudioStyle = false, StudioLaunchMode = "Raw",
            LastStudioStyle = Styled, LastStudioLogo = true, AiMaskEntities = false, AiTables = false, AiCode = false,
            AiCustomEndpoint = true, OcrSecondLanguage = "ko", WindowCaptureHotkey = "Win + 5", ActivationFailures = 3,
            ActivationRetryAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), EditableCopyDisclosed = true,
            OcrEngine = "Windows", OcrPrimaryLanguages = "ja+en+vi", SearchIndex = true,
        };
        var store = new SettingsStore(Path.Combine(_folder, "nested", "settings.json"));
        store.Save(changed);
        Assert.Equal(changed, store.Load());
        // Save creates the nested folder and leaves exactly one file in it.
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "nested")));
    }

    [Fact]
    public void UnreadableFilesGiveTheDefaults()
    {
        Assert.Same(AppSettings.Default, new SettingsStore(Path.Combine(_folder, "missing.json")).Load());
        // Valid JSON padded past 64 KiB still yields the shared default instance.
        Assert.Same(AppSettings.Default, Load("{\"cloudAi\": true, \"pad\": \"" + new string(' ', 65536) + "\"}"));
        // Truncated JSON, and below it a non-object root, also yield the defaults.
        Assert.Same(AppSettings.Default, Load("{\"cloudAi\": tr"));
        Assert.Same(AppSettings.Default, Load("[true]"));
    }

    [Fact]
    public void EachFieldFallsBackAlone()
    {
        var loaded = Load("""
            {"cloudAi": true, "shutterSound": "no", "hardwareTier": "Turbo", "defaultRedaction": "Pixelate",
             "ocrLanguage": "english", "ocrSecondLanguage": "en_US", "activationFailures": "3", "studioLaunchMode": "raw",
             "activationRetryAt": "2026-01-02T03:04:05+02:00", "ocrEngine": "Tesseract", "studioStyle": {"backdrop": "Plaid", "border": "Cyan", "padding": "x"},
             "ocrPrimaryLanguages": ["en", "EN", "bad_tag", "vi", "ja", "ko", "zh", "fr"]}
            """);
        // Only cloudAi, the Cyan border and the language list survive the invalid values. The list
        // keeps valid tags once each, ignoring case, and stops at five: en, vi, ja, ko, zh.
        Assert.Equal(AppSettings.Default with
        {
            CloudAi = true, OcrPrimaryLanguages = "en+vi+ja+ko+zh", LastStudioStyle = StudioStyle.Default with { Border = CardBorder.Cyan },
        }, loaded);
        // Named values match in any case and load in canonical case; a language array holding a
        // number falls back to the default.
        var cased = Load("{\"hardwareTier\": \"light\", \"defaultRedaction\": \"blur\", \"ocrPrimaryLanguages\": [1]}");
        Assert.Equal(("Light", "Blur", AppSettings.Default.OcrPrimaryLanguages), (cased.HardwareTier, cased.DefaultRedaction, cased.OcrPrimaryLanguages));
        // An unknown preset name makes the aspect fall back to Auto.
        Assert.Equal(AspectMode.Auto, Load("{\"studioStyle\": {\"aspect\": \"Preset\", \"preset\": \"nope\"}}").LastStudioStyle.Aspect);
    }

    [Fact]
    public void PathAndLanguageRules()
    {
        // Rejected share targets include a bare drive, an overlong name, a relative path, an
        // invalid character, a non-.exe file and an empty string.
        foreach (var path in new[] { "C:", "C:" + new string('a', 255) + ".exe", @"tools\app.exe", @"C:\a|b.exe", @"C:\tools\app.bat", "" })
            Assert.False(SettingsStore.IsShareTargetPath(path), path);
        foreach (var path in new[] { "C:", "C:" + new string('a', 247), @"folder\sub", @"C:\a|b", @"1:\x", @"C:\a:b" })
            Assert.False(SettingsStore.IsSaveDirectory(path), path);
        // Valid tags have a primary subtag of two or three letters; a single letter, a whole word,
        // an underscore and the last two forms fail.
        Assert.Equal([true, true, true, false, false, false, false, false],
            new[] { "en", "zh-Hant-TW", "yue-HK", "e", "english", "en_US", "en-US-x1-ab-cd", "en-a" }.Select(SettingsStore.IsLanguageTag));
    }

    [Fact]
    public void StyleMemoryKeepsTheClampedStyleWithoutItsLogo()
    {
        var logo = new string('a', 32);
        // The kept style has its padding clamped to MaxPaddingDip and its logo removed, with
        // LastStudioLogo recording that a logo was present.
        var settings = AppSettings.Default.WithKeptStyle(Styled with { WatermarkLogo = logo, PaddingDip = 500 });
        Assert.Equal((Styled with { PaddingDip = StudioStyle.MaxPaddingDip }, true), (settings.LastStudioStyle, settings.LastStudioLogo));
        // An update that changes nothing returns the same instance; dropping the logo flips
        // LastStudioLogo, so a new instance comes back.
        Assert.Same(settings, settings.WithKeptStyle(Styled with { WatermarkLogo = logo, PaddingDip = 96 }));
        Assert.NotSame(settings, settings.WithKeptStyle(Styled with { PaddingDip = 96 }));
        var off = AppSettings.Default with { RememberStudioStyle = false };
        // With RememberStudioStyle off, settings come back unchanged.
        Assert.Same(off, off.WithKeptStyle(Styled));
    }

    [Fact]
    public void ClampedBringsEveryFieldIntoRange()
    {
        // 39 'w' followed by an emoji, which is a surrogate pair, makes 41 UTF-16 units.
        var text = new string('w', 39) + "😀";
        var clamped = (StudioStyle.Default with
        {
            GradientIndex = 99, PaddingDip = double.NaN, RadiusDip = -4, ElevationDip = 81, WatermarkOpacity = 83,
            WatermarkText = text + "\u0001", WatermarkLogo = "logo.png", WatermarkYear = 10000,
        }).Clamped();
        // Expected results: index 99 becomes 4, NaN padding becomes the default, radius -4 becomes
        // 0, elevation 81 becomes 80, and opacity 83 becomes 85. The 40-unit cut would split the
        // emoji, so the text keeps 39 units and the control character goes.
        Assert.Equal(StudioStyle.Default with { GradientIndex = 4, RadiusDip = 0, ElevationDip = 80, WatermarkOpacity = 85, WatermarkText = text[..39] }, clamped);
        // Opacity rounds to the nearest 5 within 20..100: 82→80, 19→20, 22→20.
        Assert.Equal([80, 80, 20, 100], new[] { 82, 19, 22, 100 }.Select(opacity => (StudioStyle.Default with { WatermarkOpacity = opacity }).Clamped().WatermarkOpacity));
        Assert.Equal(new string('w', 40), (StudioStyle.Default with { WatermarkText = new string('w', 45) }).Clamped().WatermarkText);
        var sticker = new string('0', 32);
        // A logo of 32 '0' characters is kept, while "logo.png" above was reset to the default.
        Assert.Equal(sticker, (StudioStyle.Default with { WatermarkLogo = sticker }).Clamped().WatermarkLogo);
    }

    [Fact]
    public void NewCapturesStartFromTheRememberedOrDefaultStyle()
    {
        // A remembered style is used unchanged, even in raw mode; without remembering and without
        // raw, the default is used.
        Assert.Same(Styled, StudioStyle.ForNewCapture(Styled, remember: true, raw: true));
        Assert.Same(StudioStyle.Default, StudioStyle.ForNewCapture(Styled, remember: false, raw: false));
        // Raw mode with nothing remembered gives a flat, transparent, borderless default.
        var raw = StudioStyle.ForNewCapture(null, remember: true, raw: true);
        Assert.Equal(StudioStyle.Default with
        {
            Backdrop = BackdropKind.Transparent, PaddingDip = 0, RadiusDip = 0, ElevationDip = 0, Border = CardBorder.None,
        }, raw);
        // Beautified resets the layout fields while keeping the colours and the watermark.
        Assert.Equal(Styled with
        {
            Backdrop = BackdropKind.Gradient, GradientIndex = 0, PaddingDip = 44, RadiusDip = 12, ElevationDip = 48,
            Border = CardBorder.Hairline, Aspect = AspectMode.Auto, Preset = null,
        }, Styled.Beautified());
        Assert.Equal(Styled with
        {
            Backdrop = BackdropKind.Transparent, PaddingDip = 0, RadiusDip = 0, ElevationDip = 0, Border = CardBorder.None, Aspect = AspectMode.Auto, Preset = null,
        }, Styled.RawSnipping());
    }
}
