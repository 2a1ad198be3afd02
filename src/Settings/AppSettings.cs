using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Settings;

/// <summary>
/// User-configurable options. Serialised to the app data directory.
/// Immutable record so the UI can snapshot a consistent value per action.
/// </summary>
public sealed record AppSettings(
    string AreaCaptureHotkey,
    bool ShutterSound,
    string HardwareTier)
{
    /// <summary>
    /// The "Auto" marker for HardwareTier. Any other value is a tier the user picked and is kept as
    /// chosen.
    /// </summary>
    public const string AutoHardwareTier = "Auto";
    /// <summary>
    /// Serves as the ScrollingCaptureHotkey initializer. Default sets only the area hotkey, so a
    /// fresh install gets this combo.
    /// </summary>
    public const string DefaultScrollingCaptureHotkey = "Ctrl + Shift + C";
    /// <summary>
    /// The "Auto" marker for OcrLanguage. Any other value is treated as an installed language tag.
    /// </summary>
    public const string AutoOcrLanguage = "Auto";
    /// <summary>
    /// StudioLaunchMode values. Beautified is the initial value and is kept whether or not style
    /// memory is on.
    /// </summary>
    public const string BeautifiedLaunch = "Beautified";
    public const string RawLaunch = "Raw";
    /// <summary>
    /// Serves as the WindowCaptureHotkey initializer, like the scrolling default above.
    /// </summary>
    public const string DefaultWindowCaptureHotkey = "Alt + PrintScreen";
    /// <summary>
    /// OcrEngine values. Universal is the initial value.
    /// </summary>
    public const string UniversalEngine = "Universal";
    public const string WindowsEngine = "Windows";
    /// <summary>
    /// Upper bound on the tags in OcrPrimaryLanguages. The default "vi+en" uses two of the five.
    /// </summary>
    public const int MaxPrimaryLanguages = 5;

    /// <summary>Global combo that starts a toggle rectangle capture.</summary>
    public string AreaCaptureHotkey { get; init; } = AreaCaptureHotkey;

    /// <summary>Play the shutter sound when a capture completes.</summary>
    public bool ShutterSound { get; init; } = ShutterSound;

    /// <summary>
    /// Performance tier: Auto, Light, Full (see <see cref="Diagnostics.HardwareTier"/>).
    /// <c>Auto</c> derives it from the detected machine profile; a specific
    /// tier persists that user choice.
    /// </summary>
    public string HardwareTier { get; init; } = HardwareTier;

    /// <summary>Global combo that starts an automatic scrolling capture.</summary>
    public string ScrollingCaptureHotkey { get; init; } = DefaultScrollingCaptureHotkey;

    /// <summary>Show the floating thumbnail after a capture.</summary>
    public bool PreviewThumbnail { get; init; } = true;

    /// <summary>Briefly flash the screen on capture (complements the sound).</summary>
    public bool CaptureFlash { get; init; } = true;

    /// <summary>Copy immediately after capture (the default action).</summary>
    public bool AutoCopy { get; init; }

    /// <summary>Default redaction tool: Solid, Mosaic or Blur.</summary>
    public string DefaultRedaction { get; init; } = "Solid";

    public bool IdleTrim { get; init; } = true;

    /// <summary>Minimize to tray instead of exiting when the window is closed.</summary>
    public bool CloseToTray { get; init; } = true;

    /// <summary>Allow narrow, redacted snippets to be sent for optional cloud OCR.</summary><remarks>Never affects local OCR or clipboard behavior.</remarks>
    public bool CloudAi { get; init; }

    /// <summary>'|'-separated custom share commands; %path and %dir are substituted.</summary>
    public string ShareTargets { get; init; } = "";

    /// <summary>OCR recognition language: "Auto" or an installed language tag.</summary>
    public string OcrLanguage { get; init; } = AutoOcrLanguage;

    /// <summary>
    /// Folder new captures are saved to. Empty = the default Pictures
    /// folder. Live-resolved, so a location that's gone simply falls
    /// back — the setting stays put for when it returns (useful for
    /// portable drives). Per-session save-to overrides do NOT write
    /// here.
    /// </summary>
    public string SaveDirectory { get; init; } = "";

    /// <summary>Every capture is auto-saved at once, even with the save prompt on.</summary>
    public bool AutoSaveOriginal { get; init; } = false;

    /// <summary>Erase the last capture's stack offer when a new capture lands.</summary><remarks>Off keeps the previous capture's offer while the stack is hovered.</remarks>
    public bool AskToSaveOnNewCapture { get; init; }

    /// <summary>Remember the last-used Studio style across restarts.</summary>
    public bool RememberStudioStyle { get; init; } = true;

    /// <summary>
    /// What Studio opens on: Raw (editing tools) or Beautified (frame and
    /// de-clutter). Always remembered, independent of style memory.
    /// </summary>
    public string StudioLaunchMode { get; init; } = BeautifiedLaunch;

    /// <summary>The last-used style, remembered only while enabled.</summary>
    public StudioStyle LastStudioStyle { get; init; }

    /// <summary>Whether the remembered style had a logo attached.</summary>
    public bool LastStudioLogo { get; init; } = false;

    /// <summary>"Mask entities" fine-tune for cloud OCR scope.</summary>
    public bool AiMaskEntities { get; init; } = true;
    /// <summary>"Include tables/structure" fine-tune for cloud OCR.</summary>
    public bool AiTables { get; init; } = true;
    /// <summary>Prefer code-symbol cloud OCR reading for code-like snippets.</summary>
    public bool AiCode { get; init; } = true;
    /// <summary>Also offer the user's custom endpoint in the cloud OCR picker.</summary>
    public bool AiCustomEndpoint { get; init; } = false;
    /// <summary>Secondary OCR language merged with the primary (empty = single-language).</summary>
    public string OcrSecondLanguage { get; init; } = "";
    /// <summary>Global combo that starts a capture of the active window.</summary>
    public string WindowCaptureHotkey { get; init; } = DefaultWindowCaptureHotkey;

    /// <summary>Consecutive hotkey-registration failures, for backoff.</summary>
    public int ActivationFailures { get; init; }
    /// <summary>Earliest UTC time to retry failed hotkeys (null = not backing off).</summary>
    public DateTime? ActivationRetryAt { get; init; }

    /// <summary>The one-time editable-copy clipboard disclosure was shown.</summary>
    public bool EditableCopyDisclosed { get; init; }
    /// <summary>OCR engine: Universal or Windows.</summary>
    public string OcrEngine { get; init; } = UniversalEngine;
    /// <summary>Primary OCR language set: '+'-separated tags up to <see cref="MaxPrimaryLanguages"/>.</summary>
    public string OcrPrimaryLanguages { get; init; } = "vi+en";
    public bool SearchIndex { get; init; }

    /// <summary>
    /// A copy carrying this style for remembering, or the same settings
    /// instance untouched — so calling it before the save path's "did
    /// anything change" comparison costs nothing on a stable style.
    /// The logo path alone never persists (documents stay off disk).
    /// </summary>
    public AppSettings WithKeptStyle(StudioStyle style)
    {
        // Clamp first, then blank the logo path, so a path never reaches the saved settings and
        // two styles that differ only in logo file compare equal below.
        var sanitized = style.Clamped() with { WatermarkLogo = string.Empty };
        // Only whether a logo was present is kept. Any non-empty path gives true and an empty one
        // gives false, so switching between two logo files changes nothing here.
        var logo = style.WatermarkLogo.Length > 0;
        // Returns this same instance when remembering is off or neither the sanitized style nor
        // the logo flag differs by value. The save path's change check then sees no change and
        // skips the write.
        return RememberStudioStyle
            && (sanitized != LastStudioStyle || logo != LastStudioLogo)
            ? this with { LastStudioStyle = sanitized, LastStudioLogo = logo }
            : this;
    }

    /// <summary>Sensible defaults for a fresh install.</summary>
    public static AppSettings Default { get; } = new(
        AreaCaptureHotkey: "Ctrl + Shift + S",
        ShutterSound: true,
        HardwareTier: AutoHardwareTier);
}
