/*
 * Shared constants: marker strings for command entries, ascending width breakpoints from 360 to
 * 1536, and a per-drop file limit.
 */
namespace Venus.Model
{
    public class VenusConstants
    {
        /// <summary>
        /// Sentinel identifiers; an entry whose id equals one of these stands for a separator or
        /// spacer rather than a real command.
        /// </summary>
        public const string COMMANDS_SEPARATOR_ID = "-----";
        public const string COMMANDS_SPACER_ID = "*****";
        public const string COMMANDS_LABEL_PREFIX = "Label:";

        public const int Width_3xsm = 360;
        public const int Width_2xsm = 416;
        public const int Width_sm = 640;
        public const int Width_md = 768;
        public const int Width_mdlg = 896;
        public const int Width_lg = 1024;
        public const int Width_xl = 1280;
        public const int Width_2xl = 1536;

        /// <summary>Maximum number of non-markdown files accepted per drop operation before skipping the overflow.</summary>
        public const int MaxDropFileCount = 10_000;
    }
}
