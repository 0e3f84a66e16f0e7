using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core
{
    public static class NoteTransformationLogic
    {
        static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.NoteTranformationLogic");

        const string BrainLinkPrefix = " href=\"brain://";
        const string MarkdownBrainLinkPrefix = "(brain://";
        const string BrainLinkSuffix = "\"";
        const string MarkdownBrainLinkSuffix = ")";
        const string ImageGuidRxString = @"!\[.*\]\(.*([0-9a-f]{8}[-]?(?:[0-9a-f]{4}[-]?){3}[0-9a-f]{12})\..*\)";

        static readonly Regex ImageGuidRx = new Regex(ImageGuidRxString, RegexOptions.Compiled);

        public static void UpdateNoteFileIfExists(Guid oldId, Guid newId, GuidTransformer gt, string notesPath, NoteType noteType)
        {
            if (File.Exists(notesPath)) {
                string fileContents = File.ReadAllText(notesPath);

                string transformed = AssignRelativeBrainLinksNewGuid(fileContents, gt, oldId, newId, noteType);

                if (noteType == NoteType.MarkdownText) {
                    transformed = AssignNotesImagesNewGuid(transformed, gt);
                }

                if (!fileContents.Equals(transformed)) {
                    File.WriteAllText(notesPath, transformed);
                }
            }
        }

        public static string AssignNotesImagesNewGuid(string notes, GuidTransformer gt)
        {
            StringBuilder sb = new StringBuilder();
            MatchCollection matches = ImageGuidRx.Matches(notes);

            var prev = 0;
            foreach (Match match in matches) {
                var idxOfGuid = match.Groups[1].Index - prev;

                sb.Append(notes.Substring(prev, idxOfGuid));

                var origGuid = Guid.Parse(match.Groups[1].Value);
                var newGuid = gt.GetGuid(origGuid);

                var newGuidStr = newGuid.ToString();
                sb.Append(newGuidStr);

                prev += idxOfGuid + match.Groups[1].Length;
            }

            sb.Append(notes.Substring(prev));

            return sb.ToString();
        }

        public static string AssignRelativeBrainLinksNewGuid(string notes, GuidTransformer gt, Guid oldBrainId, Guid newBrainId, NoteType noteType)
        {
            StringBuilder sb = new StringBuilder();

            var curPos = 0;
            string linkPrefix, linkSuffix;

            // Markdown notes use the Markdown link format: [Title](href), plain text notes use HTML
            if (noteType != NoteType.MarkdownText) {
                linkPrefix = BrainLinkPrefix;
                linkSuffix = BrainLinkSuffix;
            } else {
                linkPrefix = MarkdownBrainLinkPrefix;
                linkSuffix = MarkdownBrainLinkSuffix;
            }

            while (true)
            {
                var linkPos = notes.IndexOf(linkPrefix, curPos, StringComparison.InvariantCultureIgnoreCase);
                if (linkPos == -1) {
                    sb.Append(notes.Substring(curPos));
                    break;
                }

                linkPos = linkPos + linkPrefix.Length;
                sb.Append(notes.Substring(curPos, linkPos - curPos));

                var suffixPos = notes.IndexOf(linkSuffix, linkPos, StringComparison.InvariantCultureIgnoreCase);
                if (suffixPos == -1) {
                    sb.Append(notes.Substring(linkPos));
                    break;
                }
                var parts = notes.Substring(linkPos, suffixPos - linkPos).Split('/');

                if (parts.Length <= 2) {
                    try {
                        var oldGuid = parts[0].ParseShortGuid();
                        var newGuid = gt.GetGuid(oldGuid).ToShortGuid();

                        parts[0] = newGuid;
                    } catch (Exception) {
                        logger.Warn("Failed to parse GUID inside of notes: {0} - this link will not be modified", new object[] {notes.Substring(linkPos, suffixPos - linkPos)});
                    }

                    sb.Append(parts[0]);
                    
                    if (parts.Length == 2) {
                        sb.Append("/" + parts[1]);
                    }
                }
                else if (parts.Length == 4) {
                    try {
                        var prePostLinkBrainGuid = parts[1].ParseShortGuid();
                        if (prePostLinkBrainGuid == oldBrainId) {
                            // only change if our brain guid is equal
                            parts[1] = newBrainId.ToShortGuid();
                            var oldGuid = parts[2].ParseShortGuid();
                            var newGuid = gt.GetGuid(oldGuid).ToShortGuid();
                            
                            parts[2] = newGuid;
                        }
                    }
                    catch (Exception)
                    {
                        logger.Warn("Failed to parse GUID inside of notes: {0} - this link will not be modified", new object[] {notes.Substring(linkPos, suffixPos - linkPos)});
                    }

                    sb.Append(parts[0]);
                    
                    for (var i = 1; i < 4; i++) {
                        sb.Append("/" + parts[i]);
                    }
                }
                else {
                    sb.Append(notes.Substring(linkPos, suffixPos - linkPos));
                }

                curPos = suffixPos;
            }

            return sb.ToString();
        }
    }
}
