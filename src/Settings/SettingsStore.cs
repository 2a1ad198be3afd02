/*
 * Persists application settings as one JSON object, reading and writing each field under a named
 * property constant. Load parses the file into AppSettings and checks each value on its own, so a
 * bad or missing field falls back to its default while the others still load. Save serializes
 * every setting into a new, randomly named file beside the destination, closes it, and only then
 * moves it over the destination. Load and Save share their property names and their encodings of
 * list settings, so each can read what the other writes.
 */
namespace CalsaZa.Core.Settings;

using System.Text.Json;
using CalsaZa.Core.Studio;

/// <summary>
/// Writes settings by replacing the whole file from a private temporary file.
/// A crash can roll back or finish a replacement, but it cannot leave a correct
/// build reading a partially written destination file.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Files larger than 64 KiB are not parsed, and Load returns defaults for them.
    /// </summary>
    private const long MaxFileBytes = 65536;
    /// <summary>
    /// Load opens this path and Save replaces it; Save resolves a relative path against the current
    /// directory through GetFullPath.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Load and Save must use the same constants, so renaming one leaves older files' values under
    /// the old name, and those settings then load as defaults.
    /// </summary>
    private const string HotkeyField = "areaCaptureHotkey";
    private const string ScrollingHotkeyField = "scrollingCaptureHotkey";
    private const string ShutterField = "shutterSound";
    private const string TierField = "hardwareTier";
    private const string PreviewField = "previewThumbnail";
    private const string FlashField = "captureFlash";
    private const string AutoCopyField = "autoCopy";
    private const string RedactionField = "defaultRedaction";
    private const string TrimField = "idleTrim";
    private const string CloseToTrayField = "closeToTray";
    private const string CloudAiField = "cloudAi";
    /// <summary>
    /// Stored as a JSON array, but held in AppSettings as a single '|'-joined string, which is why
    /// share target paths may not contain '|'.
    /// </summary>
    private const string ShareTargetsField = "shareTargets";
    private const string OcrLanguageField = "ocrLanguage";
    private const string SaveDirectoryField = "saveDirectory";
    private const string AutoSaveField = "autoSaveOriginal";
    private const string AskToSaveField = "askToSaveOnNewCapture";
    private const string RememberField = "rememberStudioStyle";
    private const string LaunchField = "studioLaunchMode";
    private const string StyleField = "studioStyle";
    private const string LogoField = "studioLogo";
    private const string MaskField = "aiMaskEntities";
    private const string TablesField = "aiTables";
    private const string CodeField = "aiCode";
    private const string CustomEndpointField = "aiCustomEndpoint";
    private const string SecondLanguageField = "ocrSecondLanguage";
    private const string WindowHotkeyField = "windowCaptureHotkey";
    private const string ActivationFailuresField = "activationFailures";
    private const string ActivationRetryField = "activationRetryAt";
    private const string EditableCopyField = "editableCopyDisclosed";
    private const string OcrEngineField = "ocrEngine";
    /// <summary>
    /// Stored as a JSON array and held in AppSettings as a '+'-joined string.
    /// </summary>
    private const string PrimaryLanguagesField = "ocrPrimaryLanguages";
    private const string SearchIndexField = "searchIndex";
    /// <summary>
    /// Upper bound of the clamp Load applies to the stored failure count.
    /// </summary>
    private const int MaxActivationFailures = 1000;

    /// <summary>
    /// ReadShareTargets keeps at most this many entries and ignores any after them.
    /// </summary>
    public const int MaxShareTargets = 8;

    public SettingsStore(string filePath) => _filePath = filePath;

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "CalsaZa", "settings.json");

    /// <summary>
    /// Returns whether a learned path can be configured, stored, and launched again.
    /// </summary>
    public static bool IsShareTargetPath(string path) =>
        path is { Length: > 2 and <= 260 }
        && path[1] == ':'
        && Path.IsPathFullyQualified(path)
        && !path.Contains('|')
        && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts a primary subtag of 2 or 3 ASCII letters and up to three more subtags of 2 to 8
    /// ASCII letters or digits. For example "en" and "zh-Hant-TW" pass, while "e-US", "en--US"
    /// (empty middle part) and any tag over 35 characters fail.
    /// </summary>
    public static bool IsLanguageTag(string tag)
    {
        // Split always yields at least one part, so parts[0] exists even for an empty tag, which
        // then fails the length check.
        string[] parts = tag.Split('-');
        if (tag.Length > 35 || parts.Length > 4 || parts[0].Length is not (2 or 3)
            || !parts[0].All(char.IsAsciiLetter))
        {
            return false;
        }
        // Skipping parts[0] keeps the letter-only rule for the primary subtag while later subtags
        // may also hold digits, as in "es-419".
        foreach (string part in parts.Skip(1))
        {
            if (part.Length is < 2 or > 8 || !part.All(char.IsAsciiLetterOrDigit))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns whether a setting can form a valid local Windows path.
    /// </summary>
    public static bool IsSaveDirectory(string path) =>
        path is { Length: > 2 and <= 248 } && char.IsAsciiLetter(path[0]) && path[1] == ':'
        && Path.IsPathFullyQualified(path) && path.IndexOf(':', 2) < 0 && !path.Contains('|');

    /// <summary>Returns defaults when the file is absent or structurally unreadable.</summary>
    public AppSettings Load()
    {
        // Only the exception types in the filter below become defaults; any other exception
        // propagates to the caller.
        try
        {
            // FileShare.Read lets other readers open the file at the same time, but a writer
            // holding it opens with an IOException, which also yields defaults.
            using var source = new FileStream(_filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            // The size is checked before any buffer is allocated, so an oversized file never gets
            // read into memory.
            if (source.Length > MaxFileBytes)
            {
                return AppSettings.Default;
            }
            // The buffer matches the length seen at open, and ReadExactly throws an IOException if
            // the file yields fewer bytes.
            byte[] bytes = new byte[source.Length];
            source.ReadExactly(bytes);
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            // Valid JSON that is an array, string or number is treated like an unreadable file.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return AppSettings.Default;
            }
            // Each property is read through its own helper with its own fallback, so one malformed
            // value never discards the rest. ActivationFailures is clamped, so -5 becomes 0 and
            // 5000 becomes 1000. ActivationRetryAt is kept only when it parses with Utc kind,
            // which needs a trailing Z; text with an offset or with no zone gives another kind and
            // becomes null.
            return new AppSettings(ReadHotkey(root, HotkeyField, AppSettings.Default.AreaCaptureHotkey),
                ReadShutterSound(root), ReadHardwareTier(root))
            {
                ScrollingCaptureHotkey = ReadHotkey(root, ScrollingHotkeyField, AppSettings.DefaultScrollingCaptureHotkey),
                PreviewThumbnail = ReadBool(root, PreviewField, AppSettings.Default.PreviewThumbnail),
                CaptureFlash = ReadBool(root, FlashField, AppSettings.Default.CaptureFlash),
                AutoCopy = ReadBool(root, AutoCopyField, AppSettings.Default.AutoCopy),
                DefaultRedaction = ReadRedaction(root),
                IdleTrim = ReadBool(root, TrimField, AppSettings.Default.IdleTrim),
                CloseToTray = ReadBool(root, CloseToTrayField, AppSettings.Default.CloseToTray),
                CloudAi = ReadBool(root, CloudAiField, AppSettings.Default.CloudAi),
                ShareTargets = ReadShareTargets(root),
                OcrLanguage = ReadString(root, OcrLanguageField,
                IsLanguageTag) ?? AppSettings.AutoOcrLanguage,
                SaveDirectory = ReadString(root, SaveDirectoryField,
                IsSaveDirectory) ?? string.Empty,
                AutoSaveOriginal = ReadBool(root, AutoSaveField,
                AppSettings.Default.AutoSaveOriginal),
                AskToSaveOnNewCapture = ReadBool(root, AskToSaveField,
                AppSettings.Default.AskToSaveOnNewCapture),
                RememberStudioStyle = ReadBool(root, RememberField,
                AppSettings.Default.RememberStudioStyle),
                StudioLaunchMode = ReadString(root, LaunchField,
                static mode => mode == AppSettings.RawLaunch) ?? AppSettings.BeautifiedLaunch,
                LastStudioStyle = ReadStyle(root),
                LastStudioLogo = ReadBool(root, LogoField, false),
                AiMaskEntities = ReadBool(root, MaskField, AppSettings.Default.AiMaskEntities),
                AiTables = ReadBool(root, TablesField, AppSettings.Default.AiTables),
                AiCode = ReadBool(root, CodeField, AppSettings.Default.AiCode),
                AiCustomEndpoint = ReadBool(root, CustomEndpointField,
                AppSettings.Default.AiCustomEndpoint),
                OcrSecondLanguage = ReadString(root, SecondLanguageField,
                IsLanguageTag) ?? string.Empty,
                WindowCaptureHotkey = ReadHotkey(root, WindowHotkeyField, AppSettings.DefaultWindowCaptureHotkey),
                ActivationFailures = Math.Clamp(
                Whole(root, ActivationFailuresField, 0), 0, MaxActivationFailures),
                ActivationRetryAt = root.TryGetProperty(ActivationRetryField, out JsonElement retry)
                && retry.ValueKind == JsonValueKind.String && retry.TryGetDateTime(
                    out DateTime retryTime)
                    && retryTime.Kind == DateTimeKind.Utc
                    ? retryTime
                    : null,
                EditableCopyDisclosed = ReadBool(root, EditableCopyField,
                AppSettings.Default.EditableCopyDisclosed),
                OcrEngine = ReadString(root, OcrEngineField, static engine =>
                engine is AppSettings.UniversalEngine or AppSettings.WindowsEngine) ?? AppSettings.Default.OcrEngine,
                OcrPrimaryLanguages = ReadPrimaryLanguages(root),
                SearchIndex = ReadBool(root, SearchIndexField, AppSettings.Default.SearchIndex)
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or FormatException or InvalidOperationException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so an
            // absent file or folder also ends here with defaults.
            return AppSettings.Default;
        }
    }

    /// <summary>
    /// Commits the complete document before changing the destination.
    /// </summary>
    public void Save(AppSettings settings)
    {
        // GetDirectoryName returns null only for a root path, which the null-forgiving operator
        // assumes never happens here.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(_filePath));
        Directory.CreateDirectory(folder!);
        // The temporary file sits in the destination's folder, so the final File.Move is a rename
        // within one volume.
        string temporary = Path.Combine(folder!, Path.GetRandomFileName());
        try
        {
            // CreateNew throws rather than overwrite if the random name already exists, and
            // FileShare.None keeps other processes out while the document is written.
            using (var destination = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (var writer = new Utf8JsonWriter(destination, new JsonWriterOptions { Indented = true }))
            {
                // Every field is written on each save, so the file always holds a complete set of
                // values Load can read back.
                writer.WriteStartObject();
            writer.WriteString(HotkeyField, settings.AreaCaptureHotkey);
            writer.WriteString(ScrollingHotkeyField, settings.ScrollingCaptureHotkey);
            writer.WriteBoolean(ShutterField, settings.ShutterSound);
            writer.WriteString(TierField, settings.HardwareTier);
            writer.WriteBoolean(PreviewField, settings.PreviewThumbnail);
            writer.WriteBoolean(FlashField, settings.CaptureFlash);
            writer.WriteBoolean(AutoCopyField, settings.AutoCopy);
            writer.WriteString(RedactionField, settings.DefaultRedaction);
            writer.WriteBoolean(TrimField, settings.IdleTrim);
            writer.WriteBoolean(CloseToTrayField, settings.CloseToTray);
            writer.WriteBoolean(CloudAiField, settings.CloudAi);
            // The in-memory '|'-joined list is split back into array entries, and empty segments
            // are dropped, so an empty string writes an empty array.
            writer.WriteStartArray(ShareTargetsField);
                foreach (string target in settings.ShareTargets.Split(
                    '|', StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteStringValue(target);
                }
                writer.WriteEndArray();
                writer.WriteString(OcrLanguageField, settings.OcrLanguage);
                writer.WriteString(SaveDirectoryField, settings.SaveDirectory);
                writer.WriteBoolean(AutoSaveField, settings.AutoSaveOriginal);
                writer.WriteBoolean(AskToSaveField, settings.AskToSaveOnNewCapture);
                writer.WriteBoolean(RememberField, settings.RememberStudioStyle);
                writer.WriteString(LaunchField, settings.StudioLaunchMode);
                // The style and its logo flag are omitted together when no style is remembered,
                // and ReadStyle then returns null while the logo loads as false.
                if (settings.LastStudioStyle is { } style)
                {
                    WriteStyle(writer, style.Clamped());
                    writer.WriteBoolean(LogoField, settings.LastStudioLogo);
                }
                writer.WriteBoolean(MaskField, settings.AiMaskEntities);
                writer.WriteBoolean(TablesField, settings.AiTables);
                writer.WriteBoolean(CodeField, settings.AiCode);
                writer.WriteBoolean(CustomEndpointField, settings.AiCustomEndpoint);
                writer.WriteString(SecondLanguageField, settings.OcrSecondLanguage);
                writer.WriteString(WindowHotkeyField, settings.WindowCaptureHotkey);
                writer.WriteNumber(ActivationFailuresField, settings.ActivationFailures);
                if (settings.ActivationRetryAt is { } retryAt)
                {
                    // A value of Utc kind serializes with a trailing Z, which Load requires.
                    // ToUniversalTime treats an Unspecified value as local time.
                    writer.WriteString(ActivationRetryField, retryAt.ToUniversalTime());
                }
                writer.WriteBoolean(EditableCopyField, settings.EditableCopyDisclosed);
                writer.WriteString(OcrEngineField, settings.OcrEngine);
                // Mirrors ReadPrimaryLanguages: "en+fr" becomes ["en","fr"].
                writer.WriteStartArray(PrimaryLanguagesField);
                foreach (string language in settings.OcrPrimaryLanguages.Split(
                    '+', StringSplitOptions.RemoveEmptyEntries))
                {
                    writer.WriteStringValue(language);
                }
                writer.WriteEndArray();
                writer.WriteBoolean(SearchIndexField, settings.SearchIndex);
                writer.WriteEndObject();
            }
            // The move runs only after both using blocks dispose, which flushes the writer and
            // closes the stream, so the full document is on disk and no open handle blocks the
            // rename.
            File.Move(temporary, _filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, and File.Delete of a
            // missing file does not throw; after a failure this removes the partial file before
            // the exception leaves Save.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Enums are written by member name and colours as hex, which is the form ReadStyle's Named and
    /// Colour helpers accept.
    /// </summary>
    internal static void WriteStyle(Utf8JsonWriter writer, StudioStyle style)
    {
        writer.WriteStartObject(StyleField);
        writer.WriteString("backdrop", style.Backdrop.ToString());
        writer.WriteNumber("gradient", style.GradientIndex);
        // Only the red, green and blue channels are written, so an Rgba of 255, 128, 0 becomes
        // "#FF8000".
        writer.WriteString("solid", Hex(style.Solid));
        writer.WriteNumber("padding", style.PaddingDip);
        writer.WriteNumber("radius", style.RadiusDip);
        writer.WriteNumber("elevation", style.ElevationDip);
        writer.WriteString("border", style.Border.ToString());
        writer.WriteString("aspect", style.Aspect.ToString());
        // A missing preset is stored as an empty string, which matches no catalog preset on load.
        writer.WriteString("preset", style.Preset?.Id ?? string.Empty);
        writer.WriteString("customStart", Hex(style.CustomStart));
        writer.WriteString("customEnd", Hex(style.CustomEnd));
        writer.WriteBoolean("watermark", style.Watermark);
        writer.WriteString("watermarkPosition", style.WatermarkPosition.ToString());
        writer.WriteString("watermarkText", style.WatermarkText);
        writer.WriteNumber("watermarkOpacity", style.WatermarkOpacity);
        writer.WriteNumber("watermarkYear", style.WatermarkYear);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Starts from the default style and replaces each field that reads back valid, so a partly
    /// damaged style object still restores its good fields.
    /// </summary>
    internal static StudioStyle? ReadStyle(JsonElement root)
    {
        if (!root.TryGetProperty(StyleField, out JsonElement value)
            || value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        StudioStyle defaults = StudioStyle.Default;
        // Any string is admitted here, and the catalog lookup below decides whether it names a
        // real preset.
        string? presetId = ReadString(value, "preset", static _ => true);
        var style = defaults with
        {
            Backdrop = Named(value, "backdrop", defaults.Backdrop),
            GradientIndex = Whole(value, "gradient", defaults.GradientIndex),
            Solid = Colour(value, "solid", defaults.Solid),
            PaddingDip = Real(value, "padding", defaults.PaddingDip),
            RadiusDip = Real(value, "radius", defaults.RadiusDip),
            ElevationDip = Real(value, "elevation", defaults.ElevationDip),
            Border = Named(value, "border", defaults.Border),
            Aspect = Named(value, "aspect", defaults.Aspect),
            Preset = StudioCatalog.Presets.FirstOrDefault(preset => preset.Id == presetId),
            CustomStart = Colour(value, "customStart", defaults.CustomStart),
            CustomEnd = Colour(value, "customEnd", defaults.CustomEnd),
            Watermark = ReadBool(value, "watermark", defaults.Watermark),
            WatermarkPosition = Named(value, "watermarkPosition", defaults.WatermarkPosition),
            WatermarkText = ReadString(value, "watermarkText", static _ => true)
                ?? defaults.WatermarkText,
            WatermarkOpacity = Whole(value, "watermarkOpacity", defaults.WatermarkOpacity),
            WatermarkYear = Whole(value, "watermarkYear", defaults.WatermarkYear)
        };
        // Parse by name, not ordinal position alone; valid shared members survive
        // across releases. Unknown enum names select that member's default.
        return (style.Aspect == AspectMode.Preset && style.Preset is null
            ? style with { Aspect = AspectMode.Auto } : style).Clamped();
    }

    /// <summary>
    /// Requires a leading letter and only letters or digits, so numeric text such as "2" is
    /// rejected even though Enum.TryParse would accept it. IsDefined then rejects values outside
    /// the named members, and the admitted text is parsed a second time to produce the result.
    /// </summary>
    private static T Named<T>(JsonElement value, string field, T fallback) where T : struct, Enum =>
        ReadString(value, field, text => text.Length > 0
            && char.IsAsciiLetter(text[0]) && text.All(char.IsAsciiLetterOrDigit) && Enum.TryParse(text, out T parsed)
            && Enum.IsDefined(parsed)) is { } text ? Enum.Parse<T>(text) : fallback;

    /// <summary>
    /// Falls back when the property is missing, is not a number, or is not an integer in Int32
    /// range, such as 1.5 or 3000000000.
    /// </summary>
    private static int Whole(JsonElement value, string field, int fallback) =>
        value.TryGetProperty(field, out JsonElement child)
            && child.ValueKind == JsonValueKind.Number && child.TryGetInt32(out int result)
            ? result : fallback;

    /// <summary>
    /// The IsFinite check keeps infinite or NaN values out of the dimension fields.
    /// </summary>
    private static double Real(JsonElement value, string field, double fallback) =>
        value.TryGetProperty(field, out JsonElement child)
            && child.ValueKind == JsonValueKind.Number && child.TryGetDouble(out double result)
            && double.IsFinite(result) ? result : fallback;

    /// <summary>
    /// TryParseHex runs once as the admit test and again to obtain the parsed colour.
    /// </summary>
    private static Rgba Colour(JsonElement value, string field, Rgba fallback) =>
        ReadString(value, field, text => StudioCatalog.TryParseHex(text, out _)) is { } colour
            && StudioCatalog.TryParseHex(colour, out Rgba parsed) ? parsed : fallback;

    private static string Hex(Rgba colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";

    /// <summary>
    /// Stores the chord's own string form, not the raw text, so any text HotkeyChord.TryParse
    /// accepts is rewritten in that form.
    /// </summary>
    private static string ReadHotkey(JsonElement root, string field, string fallback)
    {
        if (!root.TryGetProperty(field, out JsonElement value)
            || value.ValueKind != JsonValueKind.String
            || !Hotkeys.HotkeyChord.TryParse(value.GetString(), out Hotkeys.HotkeyChord chord))
        {
            return fallback;
        }
        return chord.ToString();
    }

    /// <summary>
    /// Only a JSON true or false is accepted; a string like "true" or a number falls back to the
    /// default.
    /// </summary>
    private static bool ReadShutterSound(JsonElement root)
    {
        if (!root.TryGetProperty(ShutterField, out JsonElement value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return AppSettings.Default.ShutterSound;
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// Matches enum names case-insensitively and returns the enum's own spelling, so stored casing
    /// is normalized; unknown text yields AutoHardwareTier.
    /// </summary>
    private static string ReadHardwareTier(JsonElement root)
    {
        if (root.TryGetProperty(TierField, out JsonElement value)
            && value.ValueKind == JsonValueKind.String)
        {
            string text = value.GetString()!;
            foreach (string known in Enum.GetNames<Diagnostics.HardwareTier>())
            {
                if (string.Equals(known, text, StringComparison.OrdinalIgnoreCase))
                {
                    return known;
                }
            }
        }
        return AppSettings.AutoHardwareTier;
    }

    /// <summary>
    /// Same rule as ReadShutterSound, with a fallback chosen by the caller.
    /// </summary>
    private static bool ReadBool(JsonElement root, string field, bool fallback)
    {
        if (!root.TryGetProperty(field, out JsonElement value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return fallback;
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// Returns null for a missing property, a non-string value, or text the admit test rejects, so
    /// callers supply their fallback with ??.
    /// </summary>
    private static string? ReadString(JsonElement root, string field,
        Func<string, bool> admit) =>
        root.TryGetProperty(field, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { } text && admit(text)
                ? text : null;

    /// <summary>
    /// Same case-insensitive enum-name match as ReadHardwareTier, falling back to the default
    /// redaction.
    /// </summary>
    private static string ReadRedaction(JsonElement root)
    {
        if (root.TryGetProperty(RedactionField, out JsonElement value)
            && value.ValueKind == JsonValueKind.String)
        {
            string text = value.GetString()!;
            foreach (string known in Enum.GetNames<Redaction.RedactMode>())
            {
                if (string.Equals(known, text, StringComparison.OrdinalIgnoreCase))
                {
                    return known;
                }
            }
        }
        return AppSettings.Default.DefaultRedaction;
    }

    /// <summary>
    /// Keeps valid, distinct tags in file order up to MaxPrimaryLanguages; duplicates are compared
    /// case-insensitively and the first spelling wins. For example ["en","EN","x","fr"] becomes
    /// "en+fr".
    /// </summary>
    private static string ReadPrimaryLanguages(JsonElement root)
    {
        if (!root.TryGetProperty(PrimaryLanguagesField, out JsonElement value)
            || value.ValueKind != JsonValueKind.Array)
        {
            return AppSettings.Default.OcrPrimaryLanguages;
        }
        var tags = new List<string>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            // The limit is checked before each item, so entries past it are not examined at all.
            if (tags.Count == AppSettings.MaxPrimaryLanguages)
            {
                break;
            }
            if (item.ValueKind == JsonValueKind.String
                && item.GetString() is { } tag && IsLanguageTag(tag)
                && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            {
                tags.Add(tag);
            }
        }
        // An array with no usable tag falls back to the default list rather than an empty one.
        return tags.Count == 0
            ? AppSettings.Default.OcrPrimaryLanguages : string.Join('+', tags);
    }

    /// <summary>
    /// Keeps at most MaxShareTargets valid, distinct paths, compared case-insensitively; invalid
    /// and duplicate entries are skipped without using up a slot.
    /// </summary>
    private static string ReadShareTargets(JsonElement root)
    {
        if (!root.TryGetProperty(ShareTargetsField, out JsonElement value)
            || value.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var targets = new List<string>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (targets.Count == MaxShareTargets)
            {
                break;
            }
            if (item.ValueKind != JsonValueKind.String
                || item.GetString() is not { } path
                || !IsShareTargetPath(path)
                || targets.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            targets.Add(path);
        }
        // An empty list joins to an empty string, the same value a missing property gives.
        return string.Join('|', targets);
    }
}
