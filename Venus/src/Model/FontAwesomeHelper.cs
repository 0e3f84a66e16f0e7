using System.Linq;
using Venus.Services;

namespace Venus.Model
{
    public static class FontAwesomeHelper
    {
        /// <summary>
        /// Converts a user-selected FA icon string (e.g. "brain" or "fa-brands fa-x-twitter fa-fw")
        /// into proper CSS class strings. Auto-detects brand icons and applies the correct family class
        /// ("fa-brands" or "fas"). Software can pass its own icon prefix to override (e.g. "fa-solid").
        /// </summary>
        public static string GetFAIconClasses(string? faIcon)
        {
            // A null icon yields null rather than an empty class string, so callers must handle a
            // null result.
            if (faIcon == null)
            {
                return null;
            }

            // Splits on single spaces only, so doubled spaces produce empty parts and change which
            // branch runs.
            string[] parts = faIcon.Split(' ');

            if (parts.Length == 1)
            {
                // Name only, no prefix - auto-detect family (brand vs solid)
                var icon = StripFAPrefix(parts[0]);
                // With one part, the family comes from the catalog: "brain" becomes "fas fa-brain
                // fa-fw".
                string familyClass = FontAwesomeIconCatalog.IsBrandIcon(icon) ? "fa-brands" : "fas";
                return $"{familyClass} fa-{icon} fa-fw";
            }
            else if (parts.Length == 2)
            {
                // Software-supplied prefix (e.g. "fa-solid") + icon name
                return $"{parts[0]} fa-{StripFAPrefix(parts[1])} fa-fw";
            }
            else
            {
                // Prefix + icon + extra classes (e.g. "fa-brands fa-twitter fab")
                var extraClasses = string.Join(" ", parts.Skip(2));
                // The first part is kept as given; "fa-brands fa-x-twitter fa-fw" becomes
                // "fa-brands fa-x-twitter fa-fw fa-fw".
                return $"{parts[0]} fa-{StripFAPrefix(parts[1])} fa-fw {extraClasses}";
            }
        }

        public static string StripFAPrefix(string faIcon)
        {
            if (faIcon == null)
            {
                return null;
            }

            // Removes only one leading "fa-", so "fa-fa-x" becomes "fa-x".
            return faIcon.StartsWith("fa-") ? faIcon.Substring(3) : faIcon;
        }

    }
}
