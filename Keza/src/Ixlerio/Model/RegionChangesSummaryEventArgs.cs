/*
 * Event payload carrying the single RegionType that changed, fixed at construction in a readonly
 * field.
 */
using System;
using Keza.Model;

namespace Ixlerio.Model
{
    public class RegionChangesSummaryEventArgs : EventArgs
    {
        public readonly RegionType regionTypeChanged;

        public RegionChangesSummaryEventArgs(RegionType regionTypeChanged)
        {
            this.regionTypeChanged = regionTypeChanged;
        }
    }
}
