namespace Venus;

/// <summary>
/// A key that shortcuts can bind. ConfigurationString is the name used in binding strings
/// ("Ctrl+Shift+K", "Alt+Left", "F5"); MacMenuCharacter is the glyph macOS menus show for it, or
/// '\0' when the key has no printable glyph there.
/// </summary>
public sealed class KeyboardKey : IEquatable<KeyboardKey>
{
    public ConsoleKey ConsoleKey { get; }
    public string ConfigurationString { get; }
    public char MacMenuCharacter { get; }

    private KeyboardKey(ConsoleKey consoleKey, string configurationString, char macMenuCharacter)
    {
        ConsoleKey = consoleKey;
        ConfigurationString = configurationString;
        MacMenuCharacter = macMenuCharacter;
    }

    public static IReadOnlyList<KeyboardKey> AllKeys { get; } = CreateAllKeys();

    private static List<KeyboardKey> CreateAllKeys()
    {
        var keys = new List<KeyboardKey>();
        for (var c = 'A'; c <= 'Z'; c++)
            keys.Add(new KeyboardKey(ConsoleKey.A + (c - 'A'), c.ToString(), c));
        for (var c = '0'; c <= '9'; c++)
            keys.Add(new KeyboardKey(ConsoleKey.D0 + (c - '0'), c.ToString(), c));
        for (var i = 1; i <= 24; i++)
            keys.Add(new KeyboardKey(ConsoleKey.F1 + (i - 1), "F" + i, '\0'));
        keys.AddRange(
        [
            new(ConsoleKey.LeftArrow, "Left", '←'),
            new(ConsoleKey.RightArrow, "Right", '→'),
            new(ConsoleKey.UpArrow, "Up", '↑'),
            new(ConsoleKey.DownArrow, "Down", '↓'),
            new(ConsoleKey.Enter, "Enter", '↩'),
            new(ConsoleKey.Tab, "Tab", '⇥'),
            new(ConsoleKey.Escape, "Escape", '⎋'),
            new(ConsoleKey.Spacebar, "Space", '\0'),
            new(ConsoleKey.Backspace, "Backspace", '⌫'),
            new(ConsoleKey.Delete, "Delete", '⌦'),
            new(ConsoleKey.Home, "Home", '↖'),
            new(ConsoleKey.End, "End", '↘'),
            new(ConsoleKey.PageUp, "PageUp", '⇞'),
            new(ConsoleKey.PageDown, "PageDown", '⇟'),
            new(ConsoleKey.Insert, "Insert", '\0'),
            new(ConsoleKey.OemPlus, "=", '='),
            new(ConsoleKey.OemMinus, "-", '-'),
            new(ConsoleKey.OemComma, ",", ','),
            new(ConsoleKey.OemPeriod, ".", '.'),
            new(ConsoleKey.Oem1, ";", ';'),
            new(ConsoleKey.Oem2, "/", '/'),
            new(ConsoleKey.Oem3, "`", '`'),
            new(ConsoleKey.Oem4, "[", '['),
            new(ConsoleKey.Oem5, "\\", '\\'),
            new(ConsoleKey.Oem6, "]", ']'),
            new(ConsoleKey.Oem7, "'", '\''),
        ]);
        return keys;
    }

    /// <summary>
    /// True for "F1" to "F24".
    /// </summary>
    public static bool IsFKey(string key) =>
        key != null && key.Length >= 2 && key[0] == 'F' && int.TryParse(key.AsSpan(1), out var n) && n >= 1 && n <= 24;

    public static bool HasPrintableCharacter(KeyboardKey key) => key != null && key.MacMenuCharacter != '\0';

    public bool Equals(KeyboardKey other) => other is not null && ConfigurationString == other.ConfigurationString;
    public override bool Equals(object obj) => Equals(obj as KeyboardKey);
    public override int GetHashCode() => ConfigurationString.GetHashCode();
    public override string ToString() => ConfigurationString;
}
