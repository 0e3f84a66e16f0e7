/*
 * Represents a text position compared by value across its five fields, where line, column and
 * subline may be absent. Equality requires matching runtime types, and the hash comes from the
 * fields joined into one string.
 */
using System;
using System.Reflection;

namespace Ixlerio.Model;

[Obfuscation(Exclude = true)]
public class JSTextPosition
{
    public Guid? lineId { get; set; }

    public int? col { get; set; }

    public int? subline { get; set; }

    public int offset { get; set; }

    public bool isOffsetPlainText { get; set; } = false;

    public override bool Equals(object? obj)
    {
        // Exact type match means a subclass instance never equals a base instance.
        if (obj == null || !this.GetType().Equals(obj.GetType()))
        {
            return false;
        }

        var other = (JSTextPosition)obj;
        return lineId == other.lineId
        && col == other.col
        && subline == other.subline
        && offset == other.offset
        && isOffsetPlainText == other.isOffsetPlainText
        ;
    }

    public override int GetHashCode()
    {
        var str = $"{lineId}{col}{subline}{offset}{isOffsetPlainText}";
        return str.GetHashCode();
    }

    public static bool operator ==(JSTextPosition lhs, JSTextPosition rhs)
    {
        // A null left side is handled here because Equals cannot be called on it; a null right
        // side reaches Equals, which returns false.
        if (lhs is null)
        {
            return rhs is null;
        }

        return lhs.Equals(rhs);
    }

    public static bool operator !=(JSTextPosition lhs, JSTextPosition rhs) => !(lhs == rhs);
}
