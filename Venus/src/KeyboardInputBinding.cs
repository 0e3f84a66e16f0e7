/*
 * Pairs a key with a set of modifiers as a binding that compares by value, and picks the modifier
 * labels and separator once from the platform. Equals, GetHashCode and the == and != operators all
 * use Modifiers and Key, so separate instances holding the same pair count as equal.
 */
using System;
using System.Threading.Tasks;using System.Text.Json.Serialization;
using WelreLio.Core;

namespace Venus;

public class KeyboardInputBinding : IEquatable<KeyboardInputBinding>
{
    /// <summary>
    /// On macOS and iOS the label is a symbol, on Linux "Super", and elsewhere "Cmd".
    /// </summary>
    public static readonly string COMMAND_KEY_SYMBOL = BackendPlatformInfo.IsMacOrIos ? '⌘'.ToString() : (BackendPlatformInfo.IsLinux) ? "Super" : "Cmd";
    public static readonly string OPTION_KEY_SYMBOL = BackendPlatformInfo.IsMacOrIos ? '⌥'.ToString() : "Alt";
    public static readonly string SHIFT_KEY_SYMBOL = BackendPlatformInfo.IsMacOrIos ? '⇧'.ToString() : "Shift";
    public static readonly string CONTROL_KEY_SYMBOL = BackendPlatformInfo.IsMacOrIos ? '⌃'.ToString() : "Ctrl";
    /// <summary>
    /// Empty on macOS and iOS, "+" on other platforms.
    /// </summary>
    public static readonly string SEPARATOR = BackendPlatformInfo.IsMacOrIos ? "" : "+";

    public KeyboardKey Key { get; set; }

    public KeyboardKeyModifiers Modifiers { get; set; }


    public KeyboardInputBinding()
    {
    }

    public KeyboardInputBinding(KeyboardKeyModifiers modifiers, KeyboardKey key)
    {
        this.Key = key;
        this.Modifiers = modifiers;
    }

    public bool Equals(KeyboardInputBinding other)
    {
        if (other is null)
        {
            return false;
        }

        if (object.ReferenceEquals(this, other))
        {
            return true;
        }

        // Two null Keys match; otherwise Key's own Equals decides, so a null Key against a
        // non-null one gives false.
        return Modifiers == other.Modifiers && ((Key == null && other.Key == null) || (Key?.Equals(other.Key) ?? false));
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as KeyboardInputBinding);
    }

    public override int GetHashCode()
    {
        // Hashes the same two values Equals compares, so equal bindings share a hash.
        return (Modifiers, Key).GetHashCode();
    }

    public static bool operator ==(KeyboardInputBinding left, KeyboardInputBinding right)
    {
        // Two nulls are equal; a null left with a non-null right is not.
        if (left is null)
        {
            return right is null;
        }

        // Value equality
        return left.Equals(right);
    }

    public static bool operator !=(KeyboardInputBinding left, KeyboardInputBinding right)
    {
        return !(left == right);
    }
}
