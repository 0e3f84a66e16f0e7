using System;

namespace WelreLio.Core
{
    /// <summary>
    /// Utility for parsing dictionary filenames and converting language codes between
    /// file naming conventions and API requirements.
    /// </summary>
    public static class DictionaryLanguageCodeParser
    {
        /// <summary>
        /// Represents the parsed components of a language code.
        /// </summary>
        public class ParsedLanguageCode
        {
            /// <summary>
            /// Base language code without variant suffix (e.g., "de_CH" from "de_CH_frami")
            /// </summary>
            public string BaseCode { get; set; }

            /// <summary>
            /// Variant/flavor identifier (e.g., "frami" from "de_CH_frami", null for base dictionaries)
            /// </summary>
            public string Variant { get; set; }

            /// <summary>
            /// The original filename code (e.g., "de_CH_frami" or "fa-IR")
            /// </summary>
            public string FileLanguageCode { get; set; }

            /// <summary>
            /// The language code converted for service usage, with hyphens (e.g., "de-CH-frami")
            /// </summary>
            public string ApiLanguageCode { get; set; }

            /// <summary>
            /// True if a variant suffix was detected.
            /// </summary>
            public bool HasVariant => !string.IsNullOrEmpty(Variant);
        }

        /// <summary>
        /// Parses a dictionary filename (without extension) and converts underscore-based 
        /// language codes to hyphen-based codes suitable for services. 
        /// Examples:
        /// - "de_CH_frami" → {base: "de_CH", variant: "frami", apiCode: "de-CH-frami"}
        /// - "en_US" → {base: "en_US", variant: null, apiCode: "en-US"}
        /// - "fa-IR" → {base: "fa-IR", variant: null, apiCode: "fa-IR"}
        /// </summary>
        public static ParsedLanguageCode Parse(string fileNameWithoutExtension)
        {
            if (string.IsNullOrEmpty(fileNameWithoutExtension))
            {
                throw new ArgumentException("Filename cannot be null or empty", nameof(fileNameWithoutExtension));
            }

            var result = new ParsedLanguageCode { FileLanguageCode = fileNameWithoutExtension };

            // Known variant suffixes to look for (the first match wins)
            string[] knownVariants = { "_frami", "-official", "-valencia", "_Latn", "-Latn", "-IR" };
            string baseLanguageCode = fileNameWithoutExtension;
            string detectedVariant = null;

            // Special case: fa-IR with hyphen
            if (fileNameWithoutExtension == "fa-IR")
            {
                result.BaseCode = "fa-IR";
                result.Variant = null;
                result.ApiLanguageCode = "fa-IR";
                return result;
            }

            // Check for known variants first
            foreach (var suffix in knownVariants)
            {
                if (fileNameWithoutExtension.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    // The leading separator is dropped, so "_frami" gives the variant "frami".
                    detectedVariant = suffix.TrimStart('_', '-');
                    baseLanguageCode = fileNameWithoutExtension.Substring(0,
                        fileNameWithoutExtension.Length - suffix.Length);
                    break;
                }
            }

            result.BaseCode = baseLanguageCode;
            result.Variant = detectedVariant;

            // Convert to API format (underscore → hyphen for base, hyphen before variant)
            if (string.IsNullOrEmpty(detectedVariant))
            {
                result.ApiLanguageCode = ConvertToApiFormat(baseLanguageCode);
            }
            else
            {
                // Both branches give "-", so the API code always joins the variant with a hyphen.
                string separator = fileNameWithoutExtension.Contains("-" + detectedVariant) ? "-" : "-";
                result.ApiLanguageCode = ConvertToApiFormat(baseLanguageCode) + separator + detectedVariant;
            }

            return result;
        }

        /// <summary>
        /// Converts file naming format (underscores) to API format (hyphens).
        /// Examples: "de_CH" → "de-CH", "en_US" → "en-US"
        /// </summary>
        public static string ConvertToApiFormat(string fileCode)
        {
            if (string.IsNullOrEmpty(fileCode))
            {
                return fileCode;
            }

            // Convert underscore to hyphen for .NET CultureInfo compatibility
            return fileCode.Replace("_", "-");
        }

        /// <summary>
        /// Converts API format (hyphens) back to file naming format (underscores).
        /// Examples: "de-CH" → "de_CH", "de-CH-frami" → "de_CH_frami"
        /// </summary>
        public static string ConvertToFileFormat(string apiCode)
        {
            if (string.IsNullOrEmpty(apiCode))
            {
                return apiCode;
            }

            // Use the parser to get base code and variant, then reconstruct
            if (apiCode == "fa-IR")
            {
                return apiCode;
            }

            var parsed = Parse(apiCode.Replace("-", "_"));

            if (string.IsNullOrEmpty(parsed.Variant))
            {
                return parsed.BaseCode.Replace("-", "_");
            }
            else
            {
                // File format is "{culture}_{variant}"
                var baseComponent = parsed.BaseCode.Replace("-", "_");

                return baseComponent + "_" + parsed.Variant;
            }
        }

        /// <summary>
        /// Gets a display-friendly version of the variant for UI purposes.
        /// Examples: "frami" → " - Frami", "official" → " - Official", "Latn" → " - Latin"
        /// </summary>
        public static string GetDisplayNameSuffix(string variant)
        {
            if (string.IsNullOrEmpty(variant))
            {
                return string.Empty;
            }

            // Special cases for known variants
            switch (variant.ToLowerInvariant())
            {
                case "frami":
                    return " - Frami";
                case "official":
                    return " - Official";
                case "valencia":
                    return " - Valencia";
                case "latn":
                    return " - Latin";
                default:
                    // Capitalize first letter for unknown variants
                    return $" - {char.ToUpperInvariant(variant[0])}{variant.Substring(1)}";
            }
        }
    }
}
