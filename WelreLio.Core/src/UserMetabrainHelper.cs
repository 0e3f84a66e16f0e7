/*
 * Builds the fixed entities that make up a user's personal meta brain: the brain ID, an initial
 * sync point, inbox and home thoughts, an admin access context, and four preference fields. The
 * preference fields are user settings per setting type, hidden brains, custom pins and custom
 * brain settings, and each is built as a definition plus an instance. Every ID is derived from the
 * user ID through GuidUtility.Create rather than generated at random, and timestamps come from
 * constants. The code relies on Create giving the same Guid for the same inputs, so repeated calls
 * for one user describe the same records. Instance getters recompute the matching definition ID
 * from the same name string, which links each instance to its definition.
 */
using System;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace WelreLio.Core
{
  public static class UserMetaBrainHelper
  {
    /// <summary>
    /// This name is mixed with the user ID to form the brain ID, and every other ID here is derived
    /// from that brain ID. Changing it would therefore move all of them.
    /// </summary>
    private static readonly string USER_METABRAIN_ID_VALUE = "UserMetaBrain";
    /// <summary>
    /// Public, unlike the other epochs. It is used as both the creation and the modification time
    /// of every user-settings field record.
    /// </summary>
    public static readonly DateTime USER_SETTINGS_EPOCH = new DateTime(2022, 12, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly string USER_SETTINGS_FIELD_DEFINITION_ID_VALUE = "field-definitions.preferences.user-settings";
    private static readonly string USER_SETTINGS_FIELD_INSTANCE_ID_VALUE = "field-values.preferences.user-settings";
    private static readonly DateTime HIDDEN_BRAINS_EPOCH = new DateTime(2020, 4, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly string HIDDEN_BRAINS_FIELD_DEFINITION_ID_VALUE = "field-definitions.preferences.hidden-brains";
    private static readonly string HIDDEN_BRAINS_FIELD_INSTANCE_ID_VALUE = "field-values.preferences.hidden-brains";
    private static readonly DateTime CUSTOM_PINS_EPOCH = new DateTime(2021, 3, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly string CUSTOM_PINS_FIELD_DEFINITION_ID_VALUE = "field-definitions.preferences.custom-pins";
    private static readonly string CUSTOM_PINS_FIELD_INSTANCE_ID_VALUE = "field-values.preferences.custom-pins";
    private static readonly DateTime CUSTOM_BRAIN_SETTINGS_EPOCH = new DateTime(2023, 9, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly string CUSTOM_BRAIN_SETTINGS_FIELD_DEFINITION_ID_VALUE = "field-definitions.preferences.custom-brain-settings";
    private static readonly string CUSTOM_BRAIN_SETTINGS_FIELD_INSTANCE_ID_VALUE = "field-values.preferences.custom-brain-settings";
    private static readonly string INBOX_THOUGHT_ID_VALUE = "InboxThought";
    private static readonly string HOME_THOUGHT_ID_VALUE = "HomeThought";

    /// <summary>
    /// Repeats the expression in GetBrainId and compares the result, so the two must change
    /// together.
    /// </summary>
    public static bool IsUserMetaBrainId(Guid brainId, Guid userId)
    {
      Guid createBrainId = GuidUtility.Create(userId, USER_METABRAIN_ID_VALUE);
      return brainId == createBrainId;
    }
    /// <summary>
    /// The sync point ID is derived from the brain ID rather than the user ID, so each user gets
    /// one stable initial sync point set at the Unix epoch.
    /// </summary>
    public static SyncPoint GetInitialSyncPoint(Guid userId)
    {
      Guid brainId = GetBrainId(userId);
      Guid id = GuidUtility.Create(brainId, "InitialSyncPoint");
      return SyncPoint.CreateNew(id, brainId, Utils.UNIX_EPOCH);
    }
    /// <summary>
    /// Each UserSettingType value gets its own definition, because the enum name is appended after
    /// a hyphen in both the ID name and the Name. Renaming an enum member therefore changes that
    /// setting's ID.
    /// </summary>
    public static FieldDefinition GetUserSettingFieldDefinition(Guid userId, UserSettingType userSettingType)
    {
      Guid brainId = GetBrainId(userId);
      Guid id = GuidUtility.Create(brainId, USER_SETTINGS_FIELD_DEFINITION_ID_VALUE + "-" + userSettingType.ToString());
      return new FieldDefinition
      {
        Id = id,
        BrainId = brainId,
        CreationDateTime = USER_SETTINGS_EPOCH,
        ModificationDateTime = USER_SETTINGS_EPOCH,
        DataType = FieldDataType.Text,
        Name = "preferences.user-settings-" + userSettingType.ToString()
      };
    }
    /// <summary>
    /// FieldDefinitionId repeats the definition's name string instead of calling
    /// GetUserSettingFieldDefinition, so the two expressions must stay identical or the instance
    /// stops pointing at its definition. The value starts empty and is attached to the brain itself
    /// as its source.
    /// </summary>
    public static FieldInstance GetUserSettingFieldInstance(Guid userId, UserSettingType userSettingType)
    {
      Guid brainId = GetBrainId(userId);
      return new FieldInstance
      {
        Id = GetUserSettingFieldInstanceId(userId, userSettingType),
        BrainId = brainId,
        CreationDateTime = USER_SETTINGS_EPOCH,
        ModificationDateTime = USER_SETTINGS_EPOCH,
        FieldDefinitionId = GuidUtility.Create(brainId, USER_SETTINGS_FIELD_DEFINITION_ID_VALUE + "-" + userSettingType.ToString()),
        SourceId = brainId,
        SourceType = FieldInstance.EntityType.Brain,
        TextValue = ""
      };
    }

    /// <summary>
    /// Uses the field-values prefix instead of the field-definitions prefix, so an instance and its
    /// definition for the same setting type are derived from different names.
    /// </summary>
    public static Guid GetUserSettingFieldInstanceId(Guid userId, UserSettingType userSettingType)
    {
      return GuidUtility.Create(GetBrainId(userId), USER_SETTINGS_FIELD_INSTANCE_ID_VALUE + "-" + userSettingType.ToString());
    }
    /// <summary>
    /// The same literal is passed to Thought.CreateNew and used to derive the ID. The Id set by
    /// CreateNew is then replaced, and both timestamps, the brain, the System kind and the no-icon
    /// info are set explicitly.
    /// </summary>
    public static Thought GetInboxThought(Guid userId)
    {
      Thought inboxThought = Thought.CreateNew(INBOX_THOUGHT_ID_VALUE);
      inboxThought.Id = GetInboxThoughtId(userId);
      inboxThought.CreationDateTime = Utils.UNIX_EPOCH;
      inboxThought.ModificationDateTime = Utils.UNIX_EPOCH;
      inboxThought.BrainId = GetBrainId(userId);
      inboxThought.Kind = ThoughtKind.System;
      inboxThought.ThoughtIconInfo = new Model.Transient.ThoughtIconInfo(ThoughtIconType.NoIcon, null, 0);
      return inboxThought;
    }
    /// <summary>
    /// Built the same way as the inbox thought, except that the kind is ThoughtKind.Normal instead
    /// of System.
    /// </summary>
    public static Thought GetMetaHomeThought(Guid userId)
    {
      Thought homeThought = Thought.CreateNew(HOME_THOUGHT_ID_VALUE);
      homeThought.Id = GetMetaHomeThoughtId(userId);
      homeThought.CreationDateTime = Utils.UNIX_EPOCH;
      homeThought.ModificationDateTime = Utils.UNIX_EPOCH;
      homeThought.BrainId = GetBrainId(userId);
      homeThought.Kind = ThoughtKind.Normal;
      homeThought.ThoughtIconInfo = new Model.Transient.ThoughtIconInfo(ThoughtIconType.NoIcon, null, 0);
      return homeThought;
    }
    public static Guid GetBrainId(Guid userId)
    {
      return GuidUtility.Create(userId, USER_METABRAIN_ID_VALUE);
    }
    /// <summary>
    /// Grants AccessType.Admin scoped to the user's meta brain ID.
    /// </summary>
    public static AccessContext GetAccessContext(Guid userId, string accountKey)
    {
      return new AccessContext(userId, accountKey, UserMetaBrainHelper.GetBrainId(userId), "", AccessType.Admin, true);
    }
    public static Guid GetInboxThoughtId(Guid userId)
    {
      return GuidUtility.Create(GetBrainId(userId), INBOX_THOUGHT_ID_VALUE);
    }
    public static Guid GetMetaHomeThoughtId(Guid userId)
    {
      return GuidUtility.Create(GetBrainId(userId), HOME_THOUGHT_ID_VALUE);
    }
    /// <summary>
    /// Unlike the user-settings field, this is a single definition per user with no per-type
    /// suffix, and it uses its own epoch for both timestamps.
    /// </summary>
    public static FieldDefinition GetHiddenBrainsFieldDefinition(Guid userId)
    {
      Guid brainId = GetBrainId(userId);
      Guid id = GuidUtility.Create(brainId, HIDDEN_BRAINS_FIELD_DEFINITION_ID_VALUE);
      return new FieldDefinition
      {
        Id = id,
        BrainId = brainId,
        CreationDateTime = HIDDEN_BRAINS_EPOCH,
        ModificationDateTime = HIDDEN_BRAINS_EPOCH,
        DataType = FieldDataType.Text,
        Name = "preferences.hidden-brains"
      };
    }
    /// <summary>
    /// Follows the user-settings instance pattern: an empty text value on the brain, linked to its
    /// definition by recomputing the definition ID.
    /// </summary>
    public static FieldInstance GetHiddenBrainsFieldInstance(Guid userId)
    {
      Guid brainId = GetBrainId(userId);
      return new FieldInstance
      {
        Id = GetHiddenBrainsFieldInstanceId(userId),
        BrainId = brainId,
        CreationDateTime = HIDDEN_BRAINS_EPOCH,
        ModificationDateTime = HIDDEN_BRAINS_EPOCH,
        FieldDefinitionId = GuidUtility.Create(brainId, HIDDEN_BRAINS_FIELD_DEFINITION_ID_VALUE),
        SourceId = brainId,
        SourceType = FieldInstance.EntityType.Brain,
        TextValue = ""
      };
    }

    public static Guid GetHiddenBrainsFieldInstanceId(Guid userId)
    {
      return GuidUtility.Create(GetBrainId(userId), HIDDEN_BRAINS_FIELD_INSTANCE_ID_VALUE);
    }
    /// <summary>
    /// The custom pins and custom brain settings getters below follow the hidden-brains pattern,
    /// each with its own name strings and epoch.
    /// </summary>
    public static FieldDefinition GetCustomPinsFieldDefinition(Guid userId)
    {
      Guid brainId = GetBrainId(userId);
      return new FieldDefinition
      {
        Id = GuidUtility.Create(brainId, CUSTOM_PINS_FIELD_DEFINITION_ID_VALUE),
        BrainId = brainId,
        CreationDateTime = CUSTOM_PINS_EPOCH,
        ModificationDateTime = CUSTOM_PINS_EPOCH,
        DataType = FieldDataType.Text,
        Name = "preferences.custom-pins"
      };
    }
    public static FieldInstance GetCustomPinsFieldInstance(Guid userId)
    {
      Guid brainId = GetBrainId(userId);
      return new FieldInstance
      {
        Id = GetCustomPinsFieldInstanceId(userId),
        BrainId = brainId,
        CreationDateTime = CUSTOM_PINS_EPOCH,
        ModificationDateTime = CUSTOM_PINS_EPOCH,
        FieldDefinitionId = GuidUtility.Create(brainId, CUSTOM_PINS_FIELD_DEFINITION_ID_VALUE),
        SourceId = brainId,
        SourceType = FieldInstance.EntityType.Brain,
        TextValue = ""
      };
    }

    public static Guid GetCustomPinsFieldInstanceId(Guid userId)
    {
      return GuidUtility.Create(GetBrainId(userId), CUSTOM_PINS_FIELD_INSTANCE_ID_VALUE);
    }
    public static FieldDefinition GetCustomBrainSettingsFieldDefinition(Guid userId)
    {
      Guid brainId = GetBrainId(userId);
      return new FieldDefinition
      {
        Id = GuidUtility.Create(brainId, CUSTOM_BRAIN_SETTINGS_FIELD_DEFINITION_ID_VALUE),
        BrainId = brainId,
        CreationDateTime = CUSTOM_BRAIN_SETTINGS_EPOCH,
        ModificationDateTime = CUSTOM_BRAIN_SETTINGS_EPOCH,
        DataType = FieldDataType.Text,
        Name = "preferences.custom-brain-settings"
      };
    }
    public static FieldInstance GetCustomBrainSettingsFieldInstance(Guid userId)
    {
      Guid brainId = GetBrainId(userId);
      return new FieldInstance
      {
        Id = GetCustomBrainSettingsFieldInstanceId(userId),
        BrainId = brainId,
        CreationDateTime = CUSTOM_BRAIN_SETTINGS_EPOCH,
        ModificationDateTime = CUSTOM_BRAIN_SETTINGS_EPOCH,
        FieldDefinitionId = GuidUtility.Create(brainId, CUSTOM_BRAIN_SETTINGS_FIELD_DEFINITION_ID_VALUE),
        SourceId = brainId,
        SourceType = FieldInstance.EntityType.Brain,
        TextValue = ""
      };
    }

    public static Guid GetCustomBrainSettingsFieldInstanceId(Guid userId)
    {
      return GuidUtility.Create(GetBrainId(userId), CUSTOM_BRAIN_SETTINGS_FIELD_INSTANCE_ID_VALUE);
    }
  }
}
