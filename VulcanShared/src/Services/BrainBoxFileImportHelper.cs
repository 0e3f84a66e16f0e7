using System.IO;

namespace VulcanShared.Services
{
    /// <summary>
    /// Static helpers for validating file paths before they are attached to a thought via "Send To Brain".
    /// Rejects non-existent paths and duplicates (case-insensitive) before an attachment record is created.
    /// </summary>
    public static class BrainBoxFileImportHelper
    {
        /// <summary>
        /// Returns the subset of <paramref name="paths"/> that point to existing files on disk, with
        /// duplicates removed (case-insensitive, after normalising via <see cref="Path.GetFullPath"/>).
        /// Preserves the original ordering and casing of the accepted entries.
        /// </summary>
        public static IReadOnlyList<string> FilterAttachablePaths(IEnumerable<string> paths)
        {
            var valid = new List<string>();
            if (paths == null)
            {
                return valid;
            }

            // Keys are compared ignoring case, so two spellings that differ only in case count as
            // one file.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawPath in paths)
            {
                if (string.IsNullOrWhiteSpace(rawPath))
                {
                    continue;
                }
                // Blank and missing paths are dropped before normalising, so GetFullPath only ever
                // sees a path that exists.
                if (!File.Exists(rawPath))
                {
                    continue;
                }

                string normalised;
                try
                {
                    normalised = Path.GetFullPath(rawPath);
                }
                catch
                {
                    // Fall back to the raw path if GetFullPath fails;
                    // the existence check above has already confirmed the file exists.
                    normalised = rawPath;
                }

                // The first spelling seen is the one kept; "a.txt" and "./A.TXT" in the same
                // folder give one entry, "a.txt".
                if (seen.Add(normalised))
                {
                    valid.Add(rawPath);
                }
            }

            return valid;
        }

        /// <summary>
        /// Picks the localised success-banner key for a successful paperclip attachment.
        /// </summary>
        public static string SuccessMessageKey(int count)
        {
            // Zero and negative counts also select the multiple-item key.
            return count == 1 ? "BrainBox.SendToSuccessSingle" : "BrainBox.SendToSuccessMultiple";
        }
    }
}
