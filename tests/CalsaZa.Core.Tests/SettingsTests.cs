using CalsaZa.Core.Settings;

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
        var loaded = Load("""
            {"areaCaptureHotkey": "ctrl+shift+x", "windowCaptureHotkey": "shift + ALT + f12",
             "scrollingCaptureHotkey": "Ctrl + Ctrl + X"}
            """);
        Assert.Equal("Ctrl + Shift + X", loaded.AreaCaptureHotkey);
        Assert.Equal("Alt + Shift + F12", loaded.WindowCaptureHotkey);
        Assert.Equal(AppSettings.DefaultScrollingCaptureHotkey, loaded.ScrollingCaptureHotkey);
        foreach (var bad in new[] { "X", "Ctrl + F25", "Ctrl + Meta + X", "Ctrl + XY", "Ctrl + F0", "Ctrl +", "Ctrl + Shift" })
            Assert.Equal(AppSettings.Default.AreaCaptureHotkey, Load($"{{\"areaCaptureHotkey\": \"{bad}\"}}").AreaCaptureHotkey);
        Assert.Equal("Ctrl + Alt + Shift + Win + PrintScreen", Load("{\"areaCaptureHotkey\": \"win+shift+alt+ctrl+printscreen\"}").AreaCaptureHotkey);
    }
}
