/*
 * Reasons for offering the Pro upgrade. Each member has an explicit value from 0 to 12, so
 * reordering the lines keeps every number, and a new reason would take 13.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
	public enum ProUpgradeReason
	{
		[Obfuscation(Exclude=true)]
		TypesAndTags = 0,

		[Obfuscation(Exclude=true)]
		MultipleAttachments = 1,

		[Obfuscation(Exclude=true)]
		FileAttachments = 2,

		[Obfuscation(Exclude=true)]
		FileAttachmentsMovedToDesktop = 3,

		[Obfuscation(Exclude=true)]
		ImportBrainIntoExistingBrain = 4,

		[Obfuscation(Exclude=true)]
		AdvancedLayouts = 5,

		[Obfuscation(Exclude=true)]
		UserRequested = 6,

		[Obfuscation(Exclude=true)]
		AiServices = 7,
		ResourceLimitExceeded = 8,
		MSIXFeature = 9,
		AddLinkBrainLimitReached = 10,
		SendInvitations = 11,
		BrainTourExport = 12
	}
}
