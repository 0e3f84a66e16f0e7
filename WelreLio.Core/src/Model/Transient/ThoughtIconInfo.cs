/*
 * Reads and writes a thought's icon record as one colon-separated string of seven fields: icon
 * type number, extra data, attachment count, notes flag, external-attachment flag, event count and
 * dynamic wallpaper path. The string constructor accepts shorter records and a drive-letter colon
 * inside the extra data, and falls back to defaults for fields that are missing or don't parse.
 * Serialize writes all seven fields back in the same order, so its output feeds the string
 * constructor.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WelreLio.Core.Model.Transient
{
    /// <summary>
    /// Saves a thought's icon info.
    /// </summary>
    public class ThoughtIconInfo
    {

        /// <summary>
        /// Constructor that deserializes a raw string.
        /// </summary>
        public ThoughtIconInfo(string rawThoughtIconInfo)
        {
            // A null or empty string sets nothing, so the type is its zero value, ExtraData and
            // the wallpaper path are null, and the counts and flags are zero or false.
            if (!string.IsNullOrEmpty(rawThoughtIconInfo))
            {
                // split
                var values = rawThoughtIconInfo.Split(':');

                // check if this version drags path with ":". This can happen when iconType was
                // a event/attachment type, and the extraData was an absolute path (aka icon was a directory)
                if (values.Length > 2 && values[1].Length == 1)
                {
                    // [1] == a drive letter. [2] == ':' i.e., absolute attachment proper icon path
                    if ((values[1][0] >= 'a' && values[1][0] <= 'z') || (values[1][0] >= 'A' && values[1][0] <= 'Z'))
                    {
                        // This merges the drive letter back with the field after it. For example,
                        // "3:C:\dir:2:True:False:0:" splits into eight parts and becomes ["3",
                        // "C:\dir", "2", "True", "False", "0", ""], seven parts.
                        var cleanedValues = new string[values.Length - 1];
                        cleanedValues[0] = values[0];
                        cleanedValues[1] = values[1] + ":" + values[2];
                        for (int i = 2, j = 3; j < values.Length; i++, j++)
                        {
                            cleanedValues[i] = values[j];
                        }
                        values = cleanedValues;
                    }
                }

                var rawThoughtIconType = values[0];
                var thoughtIconType = 1;
                // When parsing fails, TryParse writes 0 to the out value, so the initial 1 is
                // overwritten, the type becomes (ThoughtIconType)0 and a warning is logged.
                if (!Int32.TryParse(rawThoughtIconType, out thoughtIconType))
                {
                    logger.Warn("Error parsing ThoughtIconType {0} from rawThoughtIconInfo {1}. Defaulting to no icon.", rawThoughtIconType, rawThoughtIconInfo);
                }
                ThoughtIconType = (ThoughtIconType)thoughtIconType;
                // A record with only a type field gets an empty ExtraData rather than null.
                if (values.Length > 1)
                {
                    ExtraData = values[1];
                }
                else
                {
                    ExtraData = string.Empty;
                }

                // These defaults remain when fields are absent. TryParse also writes 0 or false on
                // failure, which matches the defaults. For example, "4:x" gives AttachmentCount 0
                // and HasNotes false.
                int attachmentCount = 0;
                bool hasNotes = false;
                bool hasExternalAttachment = false;
                int eventCount = 0;
                string dynamicWallpaperPath = null;

                if (values.Length > 2)
                {
                    Int32.TryParse(values[2], out attachmentCount);
                    // backwards compatibility, need to have a way of serializing old icons
                    if (values.Length > 3)
                    {
                        Boolean.TryParse(values[3], out hasNotes);
                    }
                    if (values.Length > 4)
                    {
                        Boolean.TryParse(values[4], out hasExternalAttachment);
                    }
                    if (values.Length > 5)
                    {
                        Int32.TryParse(values[5], out eventCount);
                    }
                    if (values.Length > 6)
                    {
                        // Every part from index 6 on is joined again, so colons inside the
                        // wallpaper path survive. For example, parts "C" and "\wp.png" become
                        // "C:\wp.png".
                        dynamicWallpaperPath = string.Join(":", values, 6, values.Length - 6);
                    }
                }

                AttachmentCount = attachmentCount;
                HasNotes = hasNotes;
                HasExternalAttachment = hasExternalAttachment;
                EventCount = eventCount;
                DynamicWallpaperPath = dynamicWallpaperPath;
            }
        }

        /// <summary>
        /// Constructor that just passes in all the info.
        /// </summary>
        public ThoughtIconInfo(
            ThoughtIconType thoughtIconType,
            string extraData,
            int attachmentCount,
            bool hasNotes = false,
            bool hasExternalAttachment = false,
            int eventCount = 0,
            string dynamicWallpaperPath = null)
        {
            ThoughtIconType = thoughtIconType;
            ExtraData = extraData;
            AttachmentCount = attachmentCount;
            HasNotes = hasNotes;
            HasExternalAttachment = hasExternalAttachment;
            EventCount = eventCount;
            DynamicWallpaperPath = dynamicWallpaperPath;
        }

        /// <summary>
        /// Famous fields
        /// </summary>
        public ThoughtIconType ThoughtIconType { get; private set; }
        public string ExtraData { get; private set; }
        public int AttachmentCount { get; private set; }

        public bool HasNotes { get; set; }
        public bool HasExternalAttachment { get; set; }
        public int EventCount { get; set; }
        /// <summary>
        /// Dynamic wallpaper path.
        /// </summary>
        public string DynamicWallpaperPath { get; set; }

        /// <summary>
        /// Serializes the object
        /// </summary>
        public string Serialize()
        {
            // Null strings format as empty, so a null wallpaper path comes back as "" after a
            // round trip. Booleans format as "True" or "False", which Boolean.TryParse accepts on
            // the way back in.
            return String.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}", (int)ThoughtIconType, ExtraData, AttachmentCount, HasNotes, HasExternalAttachment, EventCount, DynamicWallpaperPath);
        }

        /// <summary>
        /// Only the string constructor uses this logger, when the type field fails to parse.
        /// </summary>
        private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("WelreLio.Core.Model.Transient.ThoughtIconInfo");
    }
}
