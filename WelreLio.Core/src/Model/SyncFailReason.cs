/*
 * Reasons a sync can fail. Values run from 1 to 14, with BrainInUnknownState set apart at -1. No
 * member has 0, so default(SyncFailReason) is not a real reason, and a test against it matches
 * none of these cases.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum SyncFailReason
    {
        /// <summary>
        /// The one negative value; reasons known by name count up from 1 below.
        /// </summary>
        [Obfuscation(Exclude=true)]
        BrainInUnknownState = -1,

        [Obfuscation(Exclude=true)]
        TimeDifference = 1,

        [Obfuscation(Exclude=true)]
        Unauthorized = 2,

        [Obfuscation(Exclude=true)]
        MinimumClientVersion = 3,

        [Obfuscation(Exclude=true)]
        BrainIsDeleting = 4,

        [Obfuscation(Exclude=true)]
        BrainIsBackingUp = 5,

        [Obfuscation(Exclude=true)]
        BrainIsAssigningNewGUID = 6,

        [Obfuscation(Exclude=true)]
        BrainIsDeletingPreviousRestore = 7,

        [Obfuscation(Exclude=true)]
        TeamBrainServicesRequired = 8,

        [Obfuscation(Exclude=true)]
        ProServicesRequired = 9,

        [Obfuscation(Exclude=true)]
        SyncRestriction = 10,

        [Obfuscation(Exclude=true)]
        SyncServicesUnavailable = 11,

        [Obfuscation(Exclude=true)]
        TestClientNoLongerSupported = 12,
		/// <summary>Another sync of the brain is running.</summary>
		SyncIsAlreadyRunning = 13,
		/// <summary>The brain could not be locked for the sync.</summary>
		LockingError = 14
    }
}
