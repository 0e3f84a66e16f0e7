/*
 * Immutable event data naming a client and the user identifiers it switched from and to when its
 * account changed.
 */
using System;

namespace WelreLio.Core
{
    public class AccountChangedEventArgs {
        public Guid ClientId { get; private set; }
        public Guid NewUserId { get; private set; }
        public Guid OldUserId { get; private set; }

        public AccountChangedEventArgs(Guid clientId, Guid newUserId, Guid oldUserId) {
            ClientId = clientId;
            NewUserId = newUserId;
            OldUserId = oldUserId;
        }
    }
}
