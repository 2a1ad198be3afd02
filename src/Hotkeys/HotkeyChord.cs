using System.Globalization;

namespace CalsaZa.Core.Hotkeys;

/// <summary>
/// A global hotkey as the settings file stores it: one or more modifiers, each once, then one key
/// (A-Z, 0-9, F1-F24 or PrintScreen), written "Ctrl + Shift + S".
/// </summary>
public readonly struct HotkeyChord
{
    /// <summary>The modifiers in their canonical order.</summary>
    private static readonly string[] Modifiers = ["Ctrl", "Alt", "Shift", "Win"];

    private readonly int _modifiers;
    private readonly string _key;

    private HotkeyChord(int modifiers, string key)
    {
        _modifiers = modifiers;
        _key = key;
    }

    /// <summary>Reads names separated by '+', case-insensitive, spaces optional; false for anything else.</summary>
    public static bool TryParse(string? text, out HotkeyChord chord)
    {
        chord = default;
        var names = (text ?? string.Empty).Split('+', StringSplitOptions.TrimEntries);
        if (names.Length < 2)
        {
            return false;
        }

        var modifiers = 0;
        foreach (var name in names[..^1])
        {
            var index = Array.FindIndex(Modifiers, modifier => modifier.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || (modifiers & (1 << index)) != 0)
            {
                return false;
            }

            modifiers |= 1 << index;
        }

        if (Key(names[^1]) is not { } key)
        {
            return false;
        }

        chord = new HotkeyChord(modifiers, key);
        return true;
    }

    /// <summary>The canonical form: modifiers as Ctrl, Alt, Shift, Win, then the key, joined by " + ".</summary>
    public override string ToString()
    {
        var modifiers = _modifiers;
        return string.Join(" + ", Modifiers.Where((_, index) => (modifiers & (1 << index)) != 0).Append(_key));
    }

    private static string? Key(string name)
    {
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0]))
        {
            return name.ToUpperInvariant();
        }

        if (name.Equals("PrintScreen", StringComparison.OrdinalIgnoreCase))
        {
            return "PrintScreen";
        }

        return name.Length is 2 or 3 && name[0] is 'F' or 'f' && name[1] != '0'
            && int.TryParse(name.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number is >= 1 and <= 24
                ? "F" + number.ToString(CultureInfo.InvariantCulture)
                : null;
    }
}
