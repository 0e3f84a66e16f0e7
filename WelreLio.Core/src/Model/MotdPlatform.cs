/*
 * Bit flags for target platforms; None is 0 and All is 7, all three bits set.
 */
using System;

namespace WelreLio.Core.Model
{
    [Flags]
    public enum MotdPlatform
    {
        None = 0,
        Vulcan = (1 << 0),
        Dekutron = (1 << 1),
        Deku = (1 << 2),

        All = Vulcan | Dekutron | Deku
    }
}
