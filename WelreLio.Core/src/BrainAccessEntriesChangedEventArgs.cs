using System;

namespace WelreLio.Core
{
    /// <summary>
    /// Names only welrelio whose access entries changed. Listeners have to reload the entries
    /// themselves.
    /// </summary>
    public class BrainAccessEntriesChangedEventArgs {
        public Guid BrainId { get; private set; }

        public BrainAccessEntriesChangedEventArgs(Guid brainId) {
            BrainId = brainId;
        }
    }
}
