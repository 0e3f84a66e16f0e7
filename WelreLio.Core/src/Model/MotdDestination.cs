/*
 * Bit flags for where a message of the day goes; All is 3, and 0 has no name.
 */
using System;

namespace WelreLio.Core.Model
{
    [Flags]
    public enum MotdDestination
    {
        Global = (1 << 0),
        AiChat = (1 << 1),
        All = Global | AiChat
    }
}
