/*
 * Records one change to a brain item as an Entity Framework entity, mapped to the ModificationLogs
 * table, that is also a serializable data contract. CreateNew builds a row with truncated old and
 * new values, a fresh ID and matching timestamps. BuildModel registers the entity and, for SQLite,
 * stores its Guid columns as strings. GetModificationTypeText and GetChangesText turn a stored row
 * into display text. Both first check special cases from ModType and SourceType, then fall back to
 * a generic rendering of the old and new values.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using System.Runtime.Serialization;
using WelreLio.Core.Data;
using WelreLio.Sys;

namespace WelreLio.Core.Model;

[DataContract]
[Table ("ModificationLogs")]
public class ModificationLog : SyncEntityBase
{
	/// <summary>
	/// Cap on stored OldValue/NewValue length. CreateNew keeps only the first 140 characters, so a
	/// 200-character name is saved as its first 140.
	/// </summary>
	private const int MaxValueLength = 140;

	/// <summary>
	/// Who made the change. It is stored through the nullable Actor property, and CreateNew
	/// defaults it to User.
	/// </summary>
	public enum ActorType
	{
		[Obfuscation (Exclude = true)]
		User = 0,
		[Obfuscation (Exclude = true)]
		AiAgent = 1,
		[Obfuscation (Exclude = true)]
		System = 2,
	}

	public enum ModificationType
	{
		[Obfuscation (Exclude = true)]
		Created = 101,
		[Obfuscation (Exclude = true)]
		Deleted = 102,
		[Obfuscation (Exclude = true)]
		ChangedName = 103,
		[Obfuscation (Exclude = true)]
		CreatedByPaste = 104,
		[Obfuscation (Exclude = true)]
		ModifiedByPaste = 105,
		[Obfuscation (Exclude = true)]
		GhostCreated = 106,
		[Obfuscation (Exclude = true)]
		ChangedColor = 201,
		[Obfuscation (Exclude = true)]
		ChangedLabel = 202,
		[Obfuscation (Exclude = true)]
		SetType = 203,
		[Obfuscation (Exclude = true)]
		ChangedColor2 = 204,
		[Obfuscation (Exclude = true)]
		CreatedIcon = 205,
		[Obfuscation (Exclude = true)]
		DeletedIcon = 206,
		[Obfuscation (Exclude = true)]
		ChangedIcon = 207,
		[Obfuscation (Exclude = true)]
		ChangedFieldInstance = 208,
		[Obfuscation (Exclude = true)]
		CreatedFieldInstance = 209,
		[Obfuscation (Exclude = true)]
		DeletedFieldInstance = 210,
		[Obfuscation (Exclude = true)]
		PadlockClaimed = 211,
		[Obfuscation (Exclude = true)]
		ShapeChanged = 212,
		[Obfuscation (Exclude = true)]
		Forgot = 301,
		[Obfuscation (Exclude = true)]
		Remembered = 302,
		[Obfuscation (Exclude = true)]
		ChangedThoughtAccessType = 303,
		[Obfuscation (Exclude = true)]
		ChangedKind = 304,
		[Obfuscation (Exclude = true)]
		ChangedThickness = 401,
		[Obfuscation (Exclude = true)]
		MovedLink = 402,
		[Obfuscation (Exclude = true)]
		ChangedDirection = 403,
		[Obfuscation (Exclude = true)]
		ChangedMeaning = 404,
		[Obfuscation (Exclude = true)]
		ChangedRelation = 405,
		[Obfuscation (Exclude = true)]
		ChangedContent = 501,
		[Obfuscation (Exclude = true)]
		ChangedLocation = 502,
		[Obfuscation (Exclude = true)]
		ChangedPosition = 503,
		[Obfuscation (Exclude = true)]
		ChangedSetting = 601,
		[Obfuscation (Exclude = true)]
		ReorderedPins = 602,
		[Obfuscation (Exclude = true)]
		ChangedBrainAccessEntry = 701,
		[Obfuscation (Exclude = true)]
		CreatedNote = 801,
		[Obfuscation (Exclude = true)]
		DeletedNote = 802,
		[Obfuscation (Exclude = true)]
		ChangedNote = 803,
		[Obfuscation (Exclude = true)]
		DeletedNoteAsset = 804,
		[Obfuscation (Exclude = true)]
		CreatedNoteAsset = 805,
		[Obfuscation (Exclude = true)]
		ChangedNoteAsset = 806,
		[Obfuscation (Exclude = true)]
		DeletedMarkdownImage = 807,
		[Obfuscation (Exclude = true)]
		CreatedMarkdownImage = 808,
		[Obfuscation (Exclude = true)]
		ChangedMarkdownImage = 809,
		[Obfuscation (Exclude = true)]
		DeletedDynamicWallpaperImage = 810,
		[Obfuscation (Exclude = true)]
		CreatedDynamicWallpaperImage = 811,
		[Obfuscation (Exclude = true)]
		ChangedDynamicWallpaperImage = 812,
		[Obfuscation (Exclude = true)]
		CreatedCalendarEvent = 900,
		[Obfuscation (Exclude = true)]
		ModifiedCalendarEvent = 901,
		[Obfuscation (Exclude = true)]
		DeletedCalendarEvent = 902,
		[Obfuscation (Exclude = true)]
		DeletedCalendarEventRecurringInstance = 903,
		[Obfuscation (Exclude = true)]
		ChangedFieldDefinition = 1001,
		[Obfuscation (Exclude = true)]
		CreatedFieldDefinition = 1002,
		[Obfuscation (Exclude = true)]
		DeletedFieldDefinition = 1003,
	}

	/// <summary>
	/// Registers ModificationLog with the EF model. It first passes the entity builder to the
	/// BuildModel overload that takes it, then, only for SQLite, adds string conversions for the
	/// four Guid columns declared in this class.
	/// </summary>
	public static void BuildModel (bool isSqlite, ModelBuilder modelBuilder)
	{
		var entity = modelBuilder.Entity<ModificationLog> ();

		BuildModel (isSqlite, entity);

		if (isSqlite)
		{
			// SQLite does not support UUID so we convert Guids to strings
			entity.Property (m => m.SourceId).HasConversion<string> ();
			entity.Property (m => m.ExtraAId).HasConversion<string> ();
			entity.Property (m => m.ExtraBId).HasConversion<string> ();
			entity.Property (m => m.UserId).HasConversion<string> ();
		}
	}

	/// <summary>
	/// Builds a new log row without saving it. A value longer than MaxValueLength is cut to its
	/// first 140 characters, and null stays null. Id is a fresh Guid, and CreationDateTime and
	/// ModificationDateTime share one UtcNow reading, so they are exactly equal.
	/// </summary>
	public static ModificationLog CreateNew (Guid brainId, Guid sourceId, Guid userId, EntityType sourceType,
	                                         ModificationType modificationType, string oldValue, string newValue,
	                                         Guid extraAId, EntityType extraAType, Guid extraBId, EntityType extraBType,
	                                         ActorType actorType = ActorType.User)
	{
		if ((oldValue != null) && (oldValue.Length > MaxValueLength))
		{
			oldValue = oldValue.Remove (MaxValueLength);
		}

		if ((newValue != null) && (newValue.Length > MaxValueLength))
		{
			newValue = newValue.Remove (MaxValueLength);
		}
		var now = DateTime.UtcNow;
		return new ModificationLog
		       {
			       Id = Guid.NewGuid (), CreationDateTime = now, ModificationDateTime = now,
			       BrainId = brainId, SourceId = sourceId, UserId = userId, SourceType = sourceType,
			       ModType = modificationType, OldValue = oldValue, NewValue = newValue, ExtraAId = extraAId,
			       ExtraAType = extraAType, ExtraBId = extraBId, ExtraBType = extraBType,
				   Actor = actorType
			   };


	}

	// ID of thought/link/etc - who is this log about? They can appear multiple times. Indexed
	[Data.Index]
	[Column ("SourceId")]
	[DataMember(Name = "SourceId")]
	public Guid SourceId { get; set; }

	// Type of thought/link/etc
	[Column ("SourceType")]
	[DataMember(Name = "SourceType")]
	public EntityType SourceType { get; set; }

	// For history purposes with deleted entities, use ExtraAId as the parent thought/link/brain ID (can appear multiple times)
	[Data.Index]
	[Column ("ExtraAId")]
	[DataMember(Name = "ExtraAId")]
	public Guid ExtraAId { get; set; }

	// Type of the parent above
	[Column ("ExtraAType")]
	[DataMember(Name = "ExtraAType")]
	public EntityType ExtraAType { get; set; }

	// For the additional reference, this is for moves (destination selection) and pastes (source selection). It can appear multiple times.
	[Data.Index]
	[Column ("ExtraBId")]
	[DataMember(Name = "ExtraBId")]
	public Guid ExtraBId { get; set; }

	// Type of the second brain item above
	[Column ("ExtraBType")]
	[DataMember(Name = "ExtraBType")]
	public EntityType ExtraBType { get; set; }

	// Modification type
	[Column ("ModType")]
	[DataMember (Name = "ModType")]
	public ModificationType ModType { get; set; }

	// Old value, can be null. Used by setting, name, color, label
	[Column ("OldValue")]
	[DataMember (Name = "OldValue")]
	public string? OldValue { get; set; }

	// New value, can be null. Used by setting, name, color, label
	[Column ("NewValue")]
	[DataMember (Name = "NewValue")]
	public string? NewValue { get; set; }

	/// <summary>
	/// Display form of OldValue after Utils.MaybeStripOrderingPrefix. It is not mapped to a column,
	/// so it is recomputed on every read.
	/// </summary>
	[NotMapped]
	public string FormattedOldValue => Utils.MaybeStripOrderingPrefix (OldValue);

	[NotMapped]
	public string FormattedNewValue => Utils.MaybeStripOrderingPrefix (NewValue);

	// User data relative to brain UserId for sync (can appear multiple times)
	[Data.Index]
	[Column ("UserId")]
	[DataMember(Name = "UserId")]
	public Guid UserId { get; set; }

	/// <summary>
	/// Nullable, so a row can carry no actor. CreateNew always fills it and defaults to User.
	/// </summary>
	[Column ("ActorType")]
	[DataMember (Name = "ActorType")]
	public ActorType? Actor { get; set; }

	/// <summary>
	/// Returns localized text for the kind of change. A ChangedName on a Link is treated as
	/// ChangedLabel. For a label change, an empty NewValue gives RemovedLabel; otherwise an empty
	/// OldValue gives AddedLabel, so a change with both values empty still reads as removed.
	/// </summary>
	public string GetModificationTypeText ()
	{
		var type = ModType;
		// Make a special case for label replacements because we want to be able to detect if it was really a rename not a label
		if ((type == ModificationType.ChangedName) && (SourceType == EntityType.Link))
		{
			type = ModificationType.ChangedLabel;
		}

		if (type == ModificationType.ChangedLabel)
		{
			// Set Removed label or Set Added label
			if (string.IsNullOrEmpty (NewValue))
			{
				return Localization.GetText ("Modification.RemovedLabel");
			}
			if (string.IsNullOrEmpty (OldValue))
			{
				return Localization.GetText ("Modification.AddedLabel");
			}
		}
		// Looks up "Modification." plus the enum name, e.g. ChangedColor gives
		// "Modification.ChangedColor". A label change with both values present also ends here, as
		// "Modification.ChangedLabel".
		return Localization.GetText (string.Format ("Modification.{0}", type));
	}

	/// <summary>
	/// Returns the old/new value text shown with a log entry, or an empty string where no value
	/// text is shown. Checks run in order: brain-level source types, then modification types whose
	/// values are hidden, then the access type and SetType cases, and last the generic comparison.
	/// </summary>
	public string GetChangesText ()
	{
		if ((SourceType == EntityType.BrainSetting) || (SourceType == EntityType.Brain) ||
		    (SourceType == EntityType.BrainAccessEntry))
		{
			return "";
		}

		// Position, direction, icon, note asset and markdown image changes produce no value text.
		if ((ModType == ModificationType.ChangedPosition) || (ModType == ModificationType.ChangedDirection) ||
		    (ModType == ModificationType.CreatedIcon) || (ModType == ModificationType.DeletedIcon) ||
		    (ModType == ModificationType.CreatedNoteAsset) || (ModType == ModificationType.DeletedNoteAsset) ||
		    (ModType == ModificationType.ChangedNoteAsset) || (ModType == ModificationType.CreatedMarkdownImage) ||
		    (ModType == ModificationType.DeletedMarkdownImage) || (ModType == ModificationType.ChangedMarkdownImage))
		{
			return "";
		}
		// Both values must hold integer text. Each is parsed and formatted through ACType, so a
		// defined value shows as its name and an undefined one as its number.
		if (ModType == ModificationType.ChangedThoughtAccessType)
		{
			return string.Format ("{0} ➡ {1}",
			                      (ACType)int.Parse (OldValue),
			                      (ACType)int.Parse (NewValue));
		}
		// A null side means no type and is shown as the localized Untyped text. Otherwise the
		// formatted value is used.
		if (ModType == ModificationType.SetType)
		{
			string oldValueText = (OldValue == null) ? Localization.GetText ("Dialog.ThoughtProperties.Untyped") : FormattedOldValue;
			string newValueText = (NewValue == null) ? Localization.GetText ("Dialog.ThoughtProperties.Untyped") : FormattedNewValue;
			return string.Format ("{0} ➡ {1}",
			                      oldValueText, newValueText).Trim ();
		}

		string valuesText;
		// Equality is tested on the raw values, before the prefix is stripped. For example,
		// OldValue "Red" and NewValue "Red" give just "Red".
		if ((OldValue != null) && (NewValue != null))
		{
			// If there are no changes just show the new value else show the change ("Thought ➡ Links")
			valuesText = (OldValue == NewValue) ? (FormattedNewValue ?? "").Trim () :
			                                      string.Format ("{0} ➡ {1}",
			                                                     FormattedOldValue, FormattedNewValue).Trim ();
		}
		else
		{
			// When only one side is present, that side is shown alone. When both are null, the
			// result is an empty string.
			valuesText = (OldValue != null) ? (FormattedOldValue ?? "").Trim () :
			             (NewValue != null) ? (FormattedNewValue ?? "").Trim () : "";
		}

		return valuesText;
	}
}
