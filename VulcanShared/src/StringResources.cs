namespace VulcanShared;

/// <summary>
/// Localization keys ("Section.Key" in the Localization_*.txt files) as constants, named Section_Key.
/// </summary>
public static class StringResources
{
    public const string AttachmentSyncHelper_Failed = "AttachmentSyncHelper.Failed";
    public const string AttachmentSyncHelper_FullSyncFailedUnexpectedError = "AttachmentSyncHelper.FullSyncFailedUnexpectedError";
    public const string AttachmentSyncHelper_InsufficientSpace = "AttachmentSyncHelper.InsufficientSpace";
    public const string AttachmentSyncHelper_NotEnoughSpaceMultiple = "AttachmentSyncHelper.NotEnoughSpaceMultiple";
    public const string AttachmentSyncHelper_ServerError = "AttachmentSyncHelper.ServerError";
    public const string AttachmentSyncHelper_SyncComplete = "AttachmentSyncHelper.SyncComplete";
    public const string AttachmentSyncHelper_Syncing = "AttachmentSyncHelper.Syncing";
    public const string Button_Cancel = "Button.Cancel";
    public const string Button_Download = "Button.Download";
    public const string UserAlert_MergeThoughtsErrorHomeThought = "UserAlert.MergeThoughtsErrorHomeThought";
    public const string UserAlert_MergeThoughtsErrorLightSynced = "UserAlert.MergeThoughtsErrorLightSynced";
    public const string UserAlert_MergeThoughtsErrorTagTypeNotification = "UserAlert.MergeThoughtsErrorTagTypeNotification";
    public const string UserAlert_MergeThoughtsErrorTitle = "UserAlert.MergeThoughtsErrorTitle";
    public const string UserAlert_UnexpectedError = "UserAlert.UnexpectedError";
}
