/*
 * Counts nested on/off toggles for each format flag type. A type counts as on while more turn-ons
 * than turn-offs have been processed since the last Reset.
 */
using System.Collections.Generic;

namespace Keza.Model
{
    public class FormatStatus
    {
        Dictionary<ToggleFormatFlagType, int> formatStatusDictionary = new Dictionary<ToggleFormatFlagType, int>();

        public FormatStatus()
        {
        }

        /// <summary>
        /// Missing keys start at 0. A turn-off processed first gives -1, so one later turn-on only
        /// brings the count back to 0, which is still off.
        /// </summary>
        public void ProcessFlag(ToggleFormatFlag flag)
        {
            if (this.formatStatusDictionary.ContainsKey(flag.flag) == false)
            {
                this.formatStatusDictionary[flag.flag] = 0;
            }

            this.formatStatusDictionary[flag.flag] += flag.isTurningOn ? 1 : -1;
        }

        public bool IsOn(ToggleFormatFlagType flagType)
        {
            return this.formatStatusDictionary.ContainsKey(flagType) && this.formatStatusDictionary[flagType] > 0;
        }

        public void Reset()
        {
            this.formatStatusDictionary.Clear();
        }
    }
}
