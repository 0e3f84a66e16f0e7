/*
 * Decides what a paste command does by inspecting the clipboard in a fixed order: a serialized
 * thought bundle first, then files and an image (on Deku only), then text. Text is matched against
 * the last copied thought, an outline, a URL or a plain name. GetActionAsync wraps the first match
 * in a PasteOnAction, and TitleAsync, CanExecuteAsync and IsVisibleAsync each repeat that
 * inspection unless IsIos is true. The action's delegate runs later. For files, images and URLs it
 * creates children of the active thought when the destination is Plex, and otherwise attaches to
 * the action item. UserClipboardText is shared state that is read again when the outline and
 * plain-text delegates run.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

public abstract class PasteOnCommandBaseFullyAsync : VulcanCommandBaseFullyAsync
{
    /// <summary>
    /// Static, so every command derived from this base writes under the same logger category.
    /// </summary>
    private static readonly ILogger Logger = LogManager.GetLogger("Vulcan.PasteOnCommandBase");

    /// <summary>
    /// Longest clipboard text or thought name shown in a menu title before TruncateForTitle cuts it
    /// and appends an ellipsis.
    /// </summary>
    private const int MaxTitleTextLength = 58;

    /// <summary>
    /// Last text read by GetUserClipboardTextAsync; it stays null until that method runs. The
    /// outline and plain-text delegates read this property when they execute rather than capturing
    /// it, so they use whatever the most recent read stored.
    /// </summary>
    protected string UserClipboardText { get; private set; }
    
    /// <summary>
    /// True in two cases: on Deku when the OS type is Android, and on Vulcan when the current Venus
    /// session reports an iOS user, with false when there is no session. When true, the title,
    /// enablement and visibility checks skip clipboard inspection entirely.
    /// </summary>
    protected bool IsIos
    {
        get
        {
            if (BackendPlatformInfo.IsDeku && BackendPlatformInfo.OsType == OsType.Android)
            {
                return true;
            }
            if (BackendPlatformInfo.IsVulcan)
            {
                return InteractionManager.VenusSession?.IsIosUser ?? false;
            }
            return false;
        }
    }
    
    /// <summary>
    /// The base supplies the inherited members used throughout, such as InteractionManager,
    /// Localizer, BrainContext, ActionItem and DekuBridge.
    /// </summary>
    protected PasteOnCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager) { }
    
    
    
    #region Title
    
    /// <summary>
    /// Null or empty input is returned unchanged, and text of at most maxLength characters is
    /// returned as is. Longer text keeps its first maxLength characters plus "...", so a
    /// 70-character string becomes 58 characters and an ellipsis, 61 in total.
    /// </summary>
    private string TruncateForTitle(string text, int maxLength = MaxTitleTextLength)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        
        if (text.Length <= maxLength)
            return text;
        
        return text.Substring(0, maxLength) + "...";
    }
    #endregion
    
    /// <summary>
    /// Returns the first applicable action, or null when there is no brain context, the edit check
    /// fails, nothing on the clipboard qualifies, or any inspection step throws. The delegates
    /// built here use the actionItem argument as their attach or paste target.
    /// </summary>
    protected async Task<PasteOnAction?> GetActionAsync(IAttachmentSource? actionItem)
    {
        // Captured once; every delegate below uses this same instance when it runs later, after
        // this method has returned.
        var brainContext = InteractionManager.BrainContext;
        if (brainContext == null)
        {
            Logger.Error(LogMessage.Create("BrainContext is null in PasteOnCommandBase.GetActionAsync"));
            return null;
        }
        // Links are checked through welrelio context, everything else through the thought's
        // writeable flag; without edit rights no action is offered at all.
        if (ActionItem.SourceType == Attachment.EntityType.Link ? !await brainContext.CanEditLinkAsync(ActionItem.Id) : !IsActionThoughtWriteable)
        {
            return null;
        }
        
        // Assigned only on the URL path and captured by that delegate, so the URL pasted is the
        // one seen when the action was built, not a later clipboard value.
        string? url = null;
        // Stays null until one branch claims the clipboard; each later check runs only while it is
        // still null, which is what fixes the priority order.
        PasteOnAction result = null;
        try
        {
            // On Deku the bundle is read from the system clipboard under the thought transfer
            // format; on other platforms the in-memory copy kept by ClientInfo is used instead.
            if (InteractionManager.BackendPlatformInfo.IsDeku)
            {
                var containsThought = await DekuBridge.ClipboardContainsFormatAsync(VulcanCommandBase.ThoughtTransferTypeId);
                if (containsThought)
                {
                    // The raw bytes are captured by the delegate, which deserializes them again
                    // inside PasteThoughtBundleAsync; the deserialization here only serves the
                    // title and the non-empty check.
                    var bytes= await DekuBridge.GetClipboardDataAsync(VulcanCommandBase.ThoughtTransferTypeId);
                    if (bytes != null)
                    {
                        var bundle = ThoughtClipboardBundle.DeserializeFromBytes(bytes);
                        // A bundle with no normal thoughts is not offered, and the file, image and
                        // text checks get their turn.
                        if (bundle != null && bundle.NormalThoughts.Any())
                        {
                            var actionTitle = await GetPasteThoughtsTitleForBundleAsync(bundle);
                            // Goes through PasteThoughtBundleAsync, which adds automatic conflict
                            // resolution; destinationType is ignored and the bundle is pasted
                            // under actionItem.
                            result = new PasteOnAction(actionTitle, async (destinationType) =>
                                {
                                    await PasteThoughtBundleAsync(actionItem, bytes);
                                },
                                hapticFeedback: true);
                        }
                    }
                }
            }
            else
            {
                // Bundle remembered from the last copy in this client; it is not re-read from the
                // system clipboard.
                var bundle = InteractionManager.ClientInfo.LastCopiedThoughtClipboardBundle;
                if (bundle != null && bundle.NormalThoughts.Any())
                {
                    var actionTitle = await GetPasteThoughtsTitleForBundleAsync(bundle);
                    result = new PasteOnAction(actionTitle, async (destinationType) =>
                        {
                            // Attachments referenced by the bundle must be available locally
                            // first; if that check returns false the delegate returns without
                            // pasting. This path calls PasteThoughtsAsync directly and does not
                            // run the conflict handling of PasteThoughtBundleAsync.
                            if (!await EnsureBundleAttachmentsLocalAsync(bundle))
                            {
                                return;
                            }
                            await brainContext.PasteThoughtsAsync(actionItem.Id, bundle);
                        },
                        hapticFeedback: true);
                }
            }

            // File and image detection run only on Deku, because both go through DekuBridge.
            if (result == null && InteractionManager.BackendPlatformInfo.IsDeku)
            {
                var containsFiles = await DekuBridge.HasFilesInClipboardAsync();
                if (containsFiles)
                {
                    // Used only for the title and the non-empty check. The delegate reads the file
                    // list again when run, so the paste reflects the clipboard at that moment
                    // while the title reflects it at menu time.
                    var fileClipboardData = await DekuBridge.GetClipboardFilesAsync();
                    if (fileClipboardData != null && fileClipboardData.Length > 0)
                    {
                        var actionTitle = await GetPasteFileFolderTitleAsync(fileClipboardData);
                        // The positional false is the haptic feedback flag, which is off for file
                        // pastes.
                        result = new PasteOnAction(actionTitle, 
                            async (destinationType) =>
                            {
                                // Re-read because the clipboard may have changed since the action
                                // was built; an empty result shows the paste-failed warning
                                // instead of doing nothing.
                                var clipboardFiles = await DekuBridge.GetClipboardFilesAsync();
                                if (clipboardFiles == null || clipboardFiles.Length == 0)
                                {
                                    Logger.Warn(LogMessage.Create("Clipboard file info is empty or null."));
                                    await ShowPasteFailedNotification();
                                    return;
                                }
                                // Plex creates one entry per file or folder under the active
                                // thought; any other destination attaches to the action item.
                                if (destinationType == PasteOnAction.DestinationType.Plex)
                                {
                                    await CreateThoughtsFromAttachmentsAsync(clipboardFiles);
                                }
                                else
                                {
                                    await AddAttachmentsToExistingEntityAsync(actionItem, clipboardFiles);
                                }
                            },
                            false);
                    }
                }
            }

            // Reached only if neither a thought bundle nor a file list matched. Only the presence
            // of an image is tested here; the bytes are fetched when the delegate runs.
            if (result == null && InteractionManager.BackendPlatformInfo.IsDeku)
            {
                var containsImage = await DekuBridge.HasImageInClipboardAsync();
                if (containsImage)
                {
                    result = new PasteOnAction(
                        Localizer["Commands.View.PasteImage"], 
                        async (destinationType) =>
                        {
                            var imageBytes = await DekuBridge.GetClipboardImageAsync();
                            if (imageBytes == null || imageBytes.Length == 0)
                            {
                                Logger.Warn(LogMessage.Create("Clipboard image is empty or null."));
                                await ShowPasteFailedNotification();
                                return;
                            }
                            // Plex creates a new child thought named "Pasted Image" under the
                            // active thought; any other destination attaches the image to
                            // actionItem.
                            if (destinationType == PasteOnAction.DestinationType.Plex)
                            {
                                await CreateThoughtFromImageAsync(imageBytes);
                            }
                            else
                            {
                                await AddImageToExistingEntityAsync(actionItem, imageBytes);
                            }
                        },
                        false);
                }
            }
            
            // Text is the last resort, and on non-Deku platforms it is the only source besides the
            // in-memory bundle.
            if(result == null)
            {
                // Refreshes UserClipboardText; null or whitespace-only text offers no action at
                // all.
                await GetUserClipboardTextAsync();
                if (!string.IsNullOrWhiteSpace(UserClipboardText))
                {
                    // Text equal to the last copied thought's name is treated as that thought
                    // having been copied, so the in-memory bundle is pasted instead of a new
                    // thought named after the text. On non-Deku this is reached only when the
                    // bundle has no normal thoughts, because a bundle with any would already have
                    // set result.
                    if (UserClipboardText == InteractionManager.ClientInfo.LastCopiedThoughtName &&
                        InteractionManager.ClientInfo.LastCopiedThoughtClipboardBundle != null)
                    {
                        var inMemoryBundle = InteractionManager.ClientInfo.LastCopiedThoughtClipboardBundle;
                        var actionTitle = await GetPasteThoughtsTitleForBundleAsync(inMemoryBundle);
                        result = new PasteOnAction(actionTitle, async (destinationType) =>
                            {
                                // Pastes under the active thought rather than actionItem, and
                                // skips the local attachment check used by the bundle path above.
                                await brainContext.PasteThoughtsAsync(brainContext.ActiveThought.Id, inMemoryBundle);
                            },
                            hapticFeedback: true);
                    }
                    else if (PlainTextConverter.CanTryParse(UserClipboardText))
                    {
                        result = new PasteOnAction(
                            Localizer["Commands.View.PasteTextOutline"], 
                            async (destinationType) =>
                            {
                                // The outline is taken from UserClipboardText when this runs, not
                                // from a value captured at menu time.
                                await CreateThoughtsFromTextOutlineAsync();
                            },
                            hapticFeedback: true);
                    }
                    else if (Utils.IsValidURL(UserClipboardText, false))
                    {
                        url = UserClipboardText;

                        result = new PasteOnAction(
                            Localizer["Commands.View.PasteUrl"], 
                            async (destinationType) =>
                            {
                                // Plex creates a child of the active thought named by the URL and
                                // then fills in its page title; any other destination attaches the
                                // URL to actionItem as an external attachment with no proposed
                                // name.
                                if (destinationType == PasteOnAction.DestinationType.Plex)
                                {
                                    await CreateThoughtFromUrlAsync(url);
                                }
                                else
                                {
                                    try
                                    {
                                        await brainContext.AttachPathToExistingEntityWithProposedNameAsync(
                                            null, actionItem, 
                                            AttachmentDisposition.External, 
                                            AttachmentConflictResolution.AskUser, false, InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought, url);
                                    }
                                    catch (ProUpgradeNoticeException)
                                    {
                                        // A ProUpgradeNoticeException becomes the upgrade prompt
                                        // for multiple attachments; other exceptions from the
                                        // attach call propagate out of the delegate.
                                        InteractionManager.PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.MultipleAttachments);
                                    }
                                }
                            },
                            hapticFeedback: false);
                    }
                    else
                    {
                        // The title shows at most 58 characters. The created thought receives the
                        // full UserClipboardText as read when the delegate runs, and is placed
                        // under the active thought.
                        var truncatedText = TruncateForTitle(UserClipboardText);
                        result = new PasteOnAction(
                            string.Format(Localizer["Commands.View.PasteThought"], truncatedText), 
                            async (destinationType) =>
                            {
                                await CreateThoughtFromTextAsync(brainContext.ActiveThought, UserClipboardText);
                            },
                            hapticFeedback: true);
                    }
                }
            }
            
            return result;
        }
        catch (Exception ex)
        {
            // Any exception while inspecting the clipboard hides the action instead of failing the
            // menu. Exceptions raised later inside the delegates are not covered by this catch,
            // because the delegates run after this method returns.
            Logger.Warn(LogMessage.Create($"Error while getting clipboard action: {ex.Message}"));
            return null;
        }
    }
    
    /// <summary>
    /// On the IsIos path the localized command name is returned without reading the clipboard.
    /// Otherwise the action's title wins. With no action, Deku falls back to
    /// GetPasteThoughtsTitleAsync, which may still produce a title even when the edit check failed,
    /// and other platforms return an empty string.
    /// </summary>
    public override async Task<string> TitleAsync()
    {
        if (IsIos) { return Localizer[LocalizationId]; }
        
        var action = await GetActionAsync(ActionItem);
        if (action != null)
        {
            return action.Title;
        }
        
        if (InteractionManager.BackendPlatformInfo.IsDeku)
        {
            return await GetPasteThoughtsTitleAsync();
        }

        return "";
    }

    public override async Task<bool> CanExecuteAsync()
    {
        // On the IsIos path only write permission matters, so the command stays enabled even with
        // an empty clipboard. Elsewhere it is enabled exactly when GetActionAsync yields an
        // action.
        if (IsIos) { return await IsActionItemWriteableAsync(); }
        return await GetActionAsync(ActionItem) != null;
    }
    
    public override async Task<bool> IsVisibleAsync()
    {
        // Same rule as CanExecuteAsync; each call repeats the whole clipboard inspection, so
        // repeated calls cost repeated clipboard reads.
        if (IsIos) { return await IsActionItemWriteableAsync(); }
        return await GetActionAsync(ActionItem) != null;
    }

    
    /// <summary>
    /// Resolves IClipboardService on every call and overwrites UserClipboardText with whatever the
    /// service returns, including null.
    /// </summary>
    public async Task GetUserClipboardTextAsync()
    {
        var clipboardService = InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>();
        UserClipboardText = await clipboardService.GetTextAsync();
    }
    
    /// <summary>
    /// Same permission rule as the guard in GetActionAsync. It returns false when the brain context
    /// or ActionItem is missing, and links are checked through CanEditLinkAsync while thoughts use
    /// the writeable flag.
    /// </summary>
    protected async Task<bool> IsActionItemWriteableAsync()
    {
        var brainContext = InteractionManager.BrainContext;
        if (brainContext == null || ActionItem == null) return false;
        return ActionItem.SourceType == Attachment.EntityType.Link ? await brainContext.CanEditLinkAsync(ActionItem.Id) : IsActionThoughtWriteable;
    }
    
    #region Paste
    
    /// <summary>
    /// One thought gives the singular paste title with its cleaned-up name cut to 58 characters.
    /// Two or more give the plural title formatted with the count, for example 3 thoughts format
    /// the number 3. A null or empty bundle gives an empty string. The body contains no await, so
    /// it completes synchronously.
    /// </summary>
    private async Task<string> GetPasteThoughtsTitleForBundleAsync(ThoughtClipboardBundle bundle)
    {
        if (bundle == null || !bundle.NormalThoughts.Any()) { return ""; }
        var count = bundle.NormalThoughts.Count();
        if (count == 1)
        {
            // exactly one thought in the bundle
            var truncatedName = TruncateForTitle(bundle.NormalThoughts.First().CleanedUpName);
            return string.Format(Localizer["Commands.View.PasteThought"], truncatedName);
        }
        if (count > 1)
        {
            // contains multiple thoughts
            return string.Format(Localizer["Commands.View.PasteThoughtPlural"], count);
        }
        return "";
    }
    
    /// <summary>
    /// Fallback title used by TitleAsync on Deku when GetActionAsync yields nothing. It refreshes
    /// UserClipboardText first, so the text fallbacks below see the current clipboard.
    /// </summary>
    private async Task<string> GetPasteThoughtsTitleAsync()
    {
        await GetUserClipboardTextAsync();

        if (InteractionManager.BackendPlatformInfo.IsDeku)
        {
            // LastCopiedThoughtClipboardBundle is not set here, so the data is fetched from the clipboard
            var clipboardService = InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>();
            var bytes = await clipboardService.GetDataAsync(ThoughtTransferTypeId);
            // No bytes under the thought format means there is no bundle to name; the title then
            // falls back to the clipboard text, or to an empty string when there is none.
            if (bytes == null)
            {
                Logger.Warn(LogMessage.Create("ThoughtClipboardBundle contains 0 thoughts."));
                // it is possible, that paste is used for plain text
                if (!string.IsNullOrWhiteSpace(UserClipboardText))
                {
                    var truncatedText = TruncateForTitle(UserClipboardText);
                    return string.Format(Localizer["Commands.View.PasteThought"], truncatedText);
                }
                return "";
            }

            var bundle = ThoughtClipboardBundle.DeserializeFromBytes(bytes);
            // Bytes that fail to deserialize fall back the same way. A bundle that deserializes
            // but has no normal thoughts instead gets an empty title from
            // GetPasteThoughtsTitleForBundleAsync.
            if (bundle == null)
            {
                Logger.Warn(LogMessage.Create("ThoughtClipboardBundle contains 0 thoughts."));
                // it is possible, that paste is used for plain text
                if (!string.IsNullOrWhiteSpace(UserClipboardText))
                {
                    var truncatedText = TruncateForTitle(UserClipboardText);
                    return string.Format(Localizer["Commands.View.PasteThought"], truncatedText);
                }
                return "";
            }
            
            return await GetPasteThoughtsTitleForBundleAsync(bundle);
        }

        // Non-Deku platforms prefer the in-memory bundle, then the clipboard text, then the last
        // copied thought's name.
        var inMemoryBundle = InteractionManager.ClientInfo.LastCopiedThoughtClipboardBundle;
        if (inMemoryBundle != null && inMemoryBundle.NormalThoughts.Any())
        {
            return await GetPasteThoughtsTitleForBundleAsync(inMemoryBundle);
        }
        
        // it is possible, that paste is used for plain text
        if (!string.IsNullOrWhiteSpace(UserClipboardText))
        {
            var truncatedText = TruncateForTitle(UserClipboardText);
            return string.Format(Localizer["Commands.View.PasteThought"], truncatedText);
        }
        // If the last copied name is null, TruncateForTitle returns null and string.Format
        // substitutes an empty string in its place.
        var truncatedName = TruncateForTitle(InteractionManager.ClientInfo.LastCopiedThoughtName);
        return string.Format(Localizer["Commands.View.PasteThought"], truncatedName);
    }
    
    /// <summary>
    /// Counts split by IsDirectory. For example, 2 files and 1 folder give PasteFilesAndFolders
    /// with 3, one of each gives PasteFileAndFolder, and 3 folders give PasteFolders with 3. An
    /// empty array lands in the files branch and formats PasteFiles with 0, but GetActionAsync only
    /// calls this with a non-empty array.
    /// </summary>
    private async Task<string> GetPasteFileFolderTitleAsync(ClipboardFileInfo[] fileInfos)
    {
        var files = fileInfos.Count(f => !f.IsDirectory);
        var folders = fileInfos.Count(f => f.IsDirectory);
        
        if (files > 0 && folders > 0)
        {
            if (files == 1 && folders == 1)
            {
                return Localizer["Commands.View.PasteFileAndFolder"];
            }
            else
            {
                return string.Format(Localizer["Commands.View.PasteFilesAndFolders"], files + folders);
            }
        }
        else if (folders > 0)
        {
            return folders == 1 
                ? Localizer["Commands.View.PasteFolder"]
                : string.Format(Localizer["Commands.View.PasteFolders"], folders);
        }
        else
        {
            return files == 1 
                ? Localizer["Commands.View.PasteFile"]
                : string.Format(Localizer["Commands.View.PasteFiles"], files);
        }
    }
    
    /// <summary>
    /// Builds a fresh AttachmentDownloadHelper from the manager's services on every call and
    /// delegates to it. A false result tells both bundle paste paths to stop before anything is
    /// pasted.
    /// </summary>
    protected async Task<bool> EnsureBundleAttachmentsLocalAsync(ThoughtClipboardBundle bundle)
    {
        var clientLogic = InteractionManager.ServiceProvider.GetRequiredService<IClientLogic>();
        var downloadHelper = new AttachmentDownloadHelper(
            InteractionManager.ServiceProvider, 
            InteractionManager.ClientInfo, 
            Localizer,
            InteractionManager.BackendPlatformInfo,
            clientLogic!);
        return await downloadHelper.EnsureBundleAttachmentsLocalAsync(bundle, InteractionManager.BrainContext);
    }
    
    /// <summary>
    /// Deserializes the bytes again, makes the bundle's attachments local, then pastes under
    /// parentThought and passes wasDuplicated through. A null bundle or a failed attachment check
    /// returns quietly, and a paste error shows the generic paste-failed warning. Reported
    /// conflicts are answered automatically without asking the user.
    /// </summary>
    protected async Task PasteThoughtBundleAsync(IAttachmentSource parentThought, byte[] bytes, bool wasDuplicated = false)
    {
        var bundle = ThoughtClipboardBundle.DeserializeFromBytes(bytes);
        if (bundle == null) return;

        var success = await EnsureBundleAttachmentsLocalAsync(bundle);
        if (!success) return;

        var pasteResponse = await InteractionManager.BrainContext.PasteThoughtsAsync(parentThought.Id, bundle, wasDuplicated: wasDuplicated);
        if (pasteResponse.HasErrors())
        {
            var notification = new VenusNotification(NotificationType.Warning)
            {
                Title = Localizer["PlexContextMenu.PasteFailed"],
                Description = Localizer["PlexContextMenu.PasteFailedDesc"],
            };
            await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notification);
            return;
        }

        // Thoughts, links and their forgotten variants are resolved by creating copies, and each
        // conflict is logged with its key and value.
        if (pasteResponse.Item.ContainsConflicts)
        {
            var resolution = new PasteConflictResponse();
            Logger.Warn(LogMessage.Create("Pasted ThoughtClipboardBundle contains conflicts - creating copies:"));
            foreach (var tuple in pasteResponse.Item.ConflictingThoughts)
            {
                resolution.ThoughtConflictResolutions.Add(tuple.Key, PasteConflictResolution.CreateCopy);
                Logger.Warn(LogMessage.Create($"{tuple.Key} - {tuple.Value}"));
            }
            foreach (var tuple in pasteResponse.Item.ConflictingForgottenThoughts)
            {
                resolution.ThoughtConflictResolutions.Add(tuple.Key, PasteConflictResolution.CreateCopy);
                Logger.Warn(LogMessage.Create($"{tuple.Key} - {tuple.Value}"));
            }
            foreach (var tuple in pasteResponse.Item.ConflictingLinks)
            {
                resolution.LinkConflictResolutions.Add(tuple.Key, PasteConflictResolution.CreateCopy);
                Logger.Warn(LogMessage.Create($"{tuple.Key} - {tuple.Value}"));
            }
            foreach (var tuple in pasteResponse.Item.ConflictingForgottenLinks)
            {
                resolution.LinkConflictResolutions.Add(tuple.Key, PasteConflictResolution.CreateCopy);
                Logger.Warn(LogMessage.Create($"{tuple.Key} - {tuple.Value}"));
            }

            // Types and tags go into the thought resolution map, and link types into the link map,
            // all with Skip rather than CreateCopy.
            foreach (var tuple in pasteResponse.Item.ConflictingTypes)
            {
                resolution.ThoughtConflictResolutions.Add(tuple.Key, PasteConflictResolution.Skip);
                Logger.Warn(LogMessage.Create($"{tuple.Key} - {tuple.Value}"));
            }
            foreach (var tuple in pasteResponse.Item.ConflictingTags)
            {
                resolution.ThoughtConflictResolutions.Add(tuple.Key, PasteConflictResolution.Skip);
                Logger.Warn(LogMessage.Create($"{tuple.Key} - {tuple.Value}"));
            }
            foreach (var tuple in pasteResponse.Item.ConflictingLinkTypes)
            {
                resolution.LinkConflictResolutions.Add(tuple.Key, PasteConflictResolution.Skip);
                Logger.Warn(LogMessage.Create($"{tuple.Key} - {tuple.Value}"));
            }

            // Resolution is addressed by the parent id plus the BundleId returned by the paste,
            // and all collected resolutions are sent in this one call.
            var conflictResponse = await InteractionManager.BrainContext.ResolvePasteConflictsAsync(parentThought.Id, pasteResponse.Item.BundleId, resolution);

            // A failure here shows its own conflict-resolution warning, which is distinct from the
            // generic paste-failed notification.
            if (conflictResponse.HasErrors())
            {
                Logger.Error(LogMessage.Create($"Conflict resolution failed: {conflictResponse.Errors}"));
                var notification = new VenusNotification(NotificationType.Warning)
                {
                    Title = Localizer["PlexContextMenu.ConflictResolutionFailed"],
                    Description = Localizer["PlexContextMenu.ConflictResolutionFailedDesc"],
                };
                await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notification);
                return;
            }
            
            Logger.Info(LogMessage.Create("Conflict resolution was successful."));
        }
    }
    
    private async Task CreateThoughtFromUrlAsync(string url)
    {
        // Creates a child of the active thought whose name is the URL itself; the title lookup
        // runs only when exactly one thought comes back.
        var response = await BrainContext.CreateThoughtAsync(BrainContext.ActiveThought.Id, LinkRelation.Child, url, ThoughtKind.Normal, null,
            InteractionManager.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, false, false);
        if (response.IsSuccess() && response.Thoughts.Count == 1)
        {
            var thought = response.Thoughts[0];
            // ProcessUrlAttachmentAsync looks on the new thought for an attachment whose Location
            // equals url, and logs a warning and stops if there is none.
            await ProcessUrlAttachmentAsync(url, thought, true);
        }
    }
    
    /// <summary>
    /// Creates a child of parent named with the full text. A failed response does nothing and shows
    /// no notification.
    /// </summary>
    protected async Task CreateThoughtFromTextAsync(IAttachmentSource parent, string text)
    {
        var response = await InteractionManager.BrainContext.CreateThoughtAsync(parent.Id, LinkRelation.Child, text, ThoughtKind.Normal, null,
            InteractionManager.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, false, false);
        if (response.IsSuccess())
        {
            // A single new thought whose text is a URL also gets its name and icon from the page.
            if (response.Thoughts.Count == 1 && Utils.IsValidURL(text, false))
            {
                await ProcessUrlAttachmentAsync(text, response.Thoughts[0], true);
            }
            
            // When the ActivateLastCreatedThought setting is on, the first returned thought is
            // activated.
            if (InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought && response.Thoughts.Count > 0)
            {
                var lastCreatedThought = response.Thoughts.First();
                await InteractionManager.BrainContext.ActivateThoughtAsync(lastCreatedThought.Id);
            }
        }
    }

    /// <summary>
    /// Shows a progress notification first, then converts UserClipboardText as it is when this
    /// runs. BrainContext is cast to DesktopBrainContext with a null-forgiving operator, so any
    /// other context type passes null to PasteTextOutlineAsync. Every exit removes the progress
    /// notification and replaces it with either the failed warning or a success notification.
    /// </summary>
    private async Task CreateThoughtsFromTextOutlineAsync()
    {
        var startNotification = new VenusNotification()
        {
            Title = Localizer["Commands.View.PasteTextOutlineStartNotifTitle"],
            Description = Localizer["Commands.View.PasteTextOutlineStartNotifDesc"],
            IsProgressNotification = true,
        };
        InteractionManager.ClientInfo.AddNotification(startNotification);
        var response = await InteractionManager.DependencyResolver.Resolve<ConversionManager>()
            .PasteTextOutlineAsync((BrainContext as DesktopBrainContext)!, UserClipboardText, message =>
            {
                // The description is changed on the existing notification object, so the progress
                // flag is reasserted and ClientInfo is asked to redraw the notifications.
                startNotification.Description = message;
                startNotification.IsProgressNotification = true;
                InteractionManager.ClientInfo.UpdateNotifications();
            });
        if (!response.IsSuccess())
        {
            Logger.Error(LogMessage.Create($"Failed to paste text outline: {response.Errors}"));
            InteractionManager.ClientInfo.RemoveNotification(startNotification.Id);
            await ShowPasteFailedNotification();
            return;
        }
        
        // Only thought and link conflicts are resolved here, both by creating copies; unlike
        // PasteThoughtBundleAsync, no type, tag or link-type resolutions are built.
        if (response.Item.ContainsConflicts)
        {
            var thoughtResolutions = new Dictionary<Guid, PasteConflictResolution>();
            var linkResolutions = new Dictionary<Guid, PasteConflictResolution>();
            
            foreach (var tuple in response.Item.ConflictingThoughts)
            {
                thoughtResolutions.Add(tuple.Key, PasteConflictResolution.CreateCopy);
                Logger.Warn(LogMessage.Create($"Conflict for thought {tuple.Key}: {tuple.Value}"));
            }
            foreach (var tuple in response.Item.ConflictingLinks)
            {
                linkResolutions.Add(tuple.Key, PasteConflictResolution.CreateCopy);
                Logger.Warn(LogMessage.Create($"Conflict for link {tuple.Key}: {tuple.Value}"));
            }

            var resolution = new PasteConflictResponse
            {
                ThoughtConflictResolutions = thoughtResolutions,
                LinkConflictResolutions = linkResolutions
            };

            // pasteFromTextOutline: true marks this resolution as an outline import; resolution is against
            // ActionItem, not the active thought.
            var conflictResponse = await BrainContext.ResolvePasteConflictsAsync(ActionItem.Id, response.Item.BundleId, resolution, pasteFromTextOutline: true);

            if (conflictResponse.HasErrors())
            {
                Logger.Error(LogMessage.Create($"Conflict resolution failed: {conflictResponse.Errors}"));
                InteractionManager.ClientInfo.RemoveNotification(startNotification.Id);
                await ShowPasteFailedNotification();
                return;
            }
            
            Logger.Info(LogMessage.Create("Conflict resolution was successful."));
            // The progress notification is removed before the success notification is shown, so
            // the two never appear together.
            InteractionManager.ClientInfo.RemoveNotification(startNotification.Id);
            var endNotification = new VenusNotification(NotificationType.Success)
            {
                Title = Localizer["Commands.View.PasteTextOutlineEndNotifTitle"],
                Description = Localizer["Commands.View.PasteTextOutlineEndNotifDesc"],
            };
            await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(endNotification);
        }
        else
        {
            // remove the start notification... no conflicts, so no need to show conflict notification
            InteractionManager.ClientInfo.RemoveNotification(startNotification.Id);
            var endNotification = new VenusNotification(NotificationType.Success)
            {
                Title = Localizer["Commands.View.PasteTextOutlineEndNotifTitle"],
                Description = Localizer["Commands.View.PasteTextOutlineEndNotifDesc"],
            };
            await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(endNotification);
        }
    }

    /// <summary>
    /// Uses the given attachment, or otherwise the first one on source whose Location equals url
    /// exactly. Without an attachment or a non-empty page title it logs and stops. A non-thought
    /// source, or updateThought false, only renames the attachment. Otherwise the thought is
    /// renamed through the attachment, and any main image of the page becomes the thought's icon.
    /// All exceptions are logged and swallowed.
    /// </summary>
    private async Task ProcessUrlAttachmentAsync(string url, IAttachmentSource source, bool updateThought, Attachment? attachment = null)
    {
        try
        {
            var thisAttachment = attachment;
            if (thisAttachment == null)
            {
                var attachments = await BrainContext.GetAttachmentsForDisplayAsync(source.Id, source.SourceType);
                thisAttachment = attachments.FirstOrDefault(a => a.Location == url);
            }

            if (thisAttachment == null)
            {
                Logger.Warn(LogMessage.Create($"Attachment for URL {url} not found on source {source.Id}"));
                return;
            }
            
            var title = await WebUtilities.DownloadUrlTitleAsync(url);
            if (string.IsNullOrEmpty(title))
            {
                Logger.Warn(LogMessage.Create("Failed to get title for URL " + url));
                return;
            }
            if (source.SourceType != Attachment.EntityType.Thought || !updateThought)
            {
                // if its not a thought source, then we just set the name of the attachment
                await BrainContext.SetAttachmentNameAsync(title, thisAttachment.Id);
                return;
            }
            
            // if its a thought source, then we update the thought name and icon
            await BrainContext.SetAttachmentThoughtNameAsync(title, thisAttachment.Id);
            var imageStream = await WebUtilities.GetMainImageFromUrlAsync(url);
            if (imageStream != null)
            {
                await BrainContext.SetThoughtIconAsync(source.Id, imageStream);
                // The stream returned by GetMainImageFromUrlAsync is disposed here, after
                // SetThoughtIconAsync has finished with it.
                await imageStream.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Exception getting title from URL {url}: {ex}"));
        }
    }
    
    /// <summary>
    /// Creates a child of the active thought named "Pasted Image" and attaches the bytes to it as
    /// "Pasted Image.png", using the current UTC time as the file timestamp. A failed create shows
    /// the paste-failed warning and stops. If attaching throws, the warning is shown and the
    /// thought created just before stays in place.
    /// </summary>
    private async Task CreateThoughtFromImageAsync(byte[] imageBytes)
    {
        var autoCapitalize = InteractionManager.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation;
        var activate = InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought;
        var response = await BrainContext.CreateThoughtAsync(
            BrainContext.ActiveThought.Id,
            LinkRelation.Child,
            "Pasted Image",
            ThoughtKind.Normal,
            null,
            autoCapitalize: autoCapitalize,
            processForMultiplesAndLabels: false,
            activate: activate);
        
        if (!response.IsSuccess())
        {
            Logger.Error(LogMessage.Create($"Failed to create thought from image: {response.Errors}"));
            await ShowPasteFailedNotification();
            return;
        }
        
        // Relies on a successful response holding at least one thought, and takes the first one.
        var thought = response.Thoughts[0];
        
        try
        {
            // The MemoryStream wraps imageBytes without copying and is disposed once the awaited
            // attach returns; its Length is the byte count, so a 2048-byte image reports 2048.
            using (var stream = new MemoryStream(imageBytes))
            {
                await BrainContext.AttachStreamToExistingEntityWithProposedNameAsync(
                    "Pasted Image.png", 
                    stream.Length, 
                    DateTime.UtcNow, 
                    thought, 
                    AttachmentDisposition.InternalAndLeaveSource, 
                    AttachmentConflictResolution.AskUser, 
                    ignoreExisting: false, 
                    activateThought: activate, 
                    fileStream: stream);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create("Failed to set thought icon from image: " + ex.Message));
            await ShowPasteFailedNotification();
        }
    }
    
    /// <summary>
    /// Attaches the image to actionItem instead of creating a thought, and passes the
    /// ActivateLastCreatedThought setting as activateThought.
    /// </summary>
    private async Task AddImageToExistingEntityAsync(IAttachmentSource actionItem, byte[] imageBytes)
    {
        var activate = InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought;
        try
        {
            using (var stream = new MemoryStream(imageBytes))
            {
                await BrainContext.AttachStreamToExistingEntityWithProposedNameAsync(
                    "Pasted Image.png", 
                    stream.Length, 
                    DateTime.UtcNow, 
                    actionItem, 
                    AttachmentDisposition.InternalAndLeaveSource, 
                    AttachmentConflictResolution.AskUser, 
                    ignoreExisting: false, 
                    activateThought: activate, 
                    fileStream: stream);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create("Failed to set thought icon from image: " + ex.Message));
            await ShowPasteFailedNotification();
        }
    }
    
    /// <summary>
    /// Requires the brain's Pro access; without it the file attachment upgrade prompt appears and
    /// nothing is created. Files become child thoughts of the active thought, each named after its
    /// file and carrying it as an attachment. Folders are handled afterwards, one at a time.
    /// Per-item failures are logged and skipped, so one bad path does not stop the rest, and the
    /// user is not notified.
    /// </summary>
    private async Task CreateThoughtsFromAttachmentsAsync(ClipboardFileInfo[] clipboardFiles)
    {
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            InteractionManager.PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
            return;
        }
        var files = clipboardFiles.Where(f => !f.IsDirectory).ToList();
        var folders = clipboardFiles.Where(f => f.IsDirectory).ToList();
        
        if (files.Any())
        {
            // Concurrency is twice the processor count, so an 8-core machine processes up to 16
            // files at once.
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount * 2 };
            // if successful, the client-logic will upload the attachments asynchronously
            await Parallel.ForEachAsync(files, parallelOptions, async (fileInfo, ct) => 
            {
                try
                {
                    // The thought is created without activation so that parallel creations do not
                    // change the active thought underneath one another.
                    var fileName = Path.GetFileName(fileInfo.Path);
                    // create the thought first (without the attachment)
                    var thoughtResponse = await BrainContext.CreateThoughtAsync(
                        BrainContext.ActiveThought.Id,
                        LinkRelation.Child,
                        fileName,
                        ThoughtKind.Normal,
                        null,
                        autoCapitalize: InteractionManager.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation,
                        processForMultiplesAndLabels: false,
                        activate: false);
                    if (!thoughtResponse.IsSuccess())
                    {
                        Logger.Error(LogMessage.Create($"Failed to create thought for file {fileName}: {thoughtResponse.Errors}"));
                        return;
                    }
                    
                    var thought = thoughtResponse.Thoughts[0];
                    
                    var disposition = AttachmentDisposition.InternalAndLeaveSource;
                    if(!File.Exists(fileInfo.Path)) { 
                        Logger.Warn(LogMessage.Create($"File not found: {fileInfo.Path}"));
                        return;
                    }
                    // Opened here and disposed by await using when this iteration ends. The size
                    // and last write time come from the file system rather than from the clipboard
                    // info.
                    await using var fileStream = File.OpenRead(fileInfo.Path);
                    var fileSize = new FileInfo(fileInfo.Path).Length;
                    var lastWriteTimeUtc = File.GetLastWriteTimeUtc(fileInfo.Path);
                    var resp = await BrainContext.AttachStreamToExistingEntityWithProposedNameAsync(
                        fileName, fileSize, lastWriteTimeUtc, thought, 
                        disposition, AttachmentConflictResolution.AskUser, 
                        ignoreExisting: false, 
                        activateThought: false, 
                        fileStream: fileStream);
                    if (!resp.IsSuccess())
                    {
                        Logger.Error(LogMessage.Create($"Failed to attach file {fileName}"));
                    }
                }
                catch (OperationCanceledException)
                {
                    // we dont need to do anything here
                } 
                catch (Exception ex)
                {
                    Logger.Error(LogMessage.Create($"Error processing file {fileInfo.Path}: {ex.Message}"));
                }
            });
        }
        
        // Folders run only after every file iteration has finished, because the ForEachAsync above
        // is awaited first.
        if (folders.Any())
        {
            // Process folders one by one
            foreach (var folderInfo in folders)
            {
                try
                {
                    var folderName = Path.GetFileName(folderInfo.Path);
                    // Unlike files, each folder's thought is created by
                    // AttachPathsToNewThoughtAsync itself from a dictionary that holds only that
                    // folder path, rather than by a separate CreateThoughtAsync call.
                    var attachments = BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.InternalAndLeaveSource, [folderInfo.Path]);

                    var folderResponse = await BrainContext.AttachPathsToNewThoughtAsync(
                        attachments,
                        AttachmentConflictResolution.AskUser,
                        createOrphan: false,
                        ignoreExisting: false,
                        activateThought: false,
                        [folderInfo.Path]);
                    if (!folderResponse.IsSuccess())
                    {
                        Logger.Error(LogMessage.Create($"Failed to create thought for folder {folderName}: {folderResponse.Errors}"));
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(LogMessage.Create($"Error processing folder {folderInfo.Path}: {ex.Message}"));
                }
            }
        }
    }
    
    /// <summary>
    /// Uses the same Pro gate and file/folder split as CreateThoughtsFromAttachmentsAsync, but
    /// attaches everything to actionItem and creates no thoughts. Files are attached concurrently.
    /// Each folder is then attached as one attachment, sequentially, after checking that it still
    /// exists.
    /// </summary>
    private async Task AddAttachmentsToExistingEntityAsync(IAttachmentSource actionItem, ClipboardFileInfo[] clipboardFiles)
    {
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            InteractionManager.PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
            return;
        }
        var files = clipboardFiles.Where(f => !f.IsDirectory).ToList();
        var folders = clipboardFiles.Where(f => f.IsDirectory).ToList();
        
        if (files.Any())
        {
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount * 2 };
            // if successful, the client-logic will upload the attachments asynchronously
            await Parallel.ForEachAsync(files, parallelOptions, async (fileInfo, ct) => 
            {
                try
                {
                    var fileName = Path.GetFileName(fileInfo.Path);
                    // Paths on the clipboard may no longer exist by the time the delegate runs;
                    // such paths are logged and skipped.
                    if(!File.Exists(fileInfo.Path)) { 
                        Logger.Warn(LogMessage.Create($"File not found: {fileInfo.Path}"));
                        return;
                    }
                    await using var fileStream = File.OpenRead(fileInfo.Path);
                    var fileSize = new FileInfo(fileInfo.Path).Length;
                    var lastWriteTimeUtc = File.GetLastWriteTimeUtc(fileInfo.Path);
                    var response = await BrainContext.AttachStreamToExistingEntityWithProposedNameAsync(
                        fileName, fileSize, lastWriteTimeUtc, actionItem, AttachmentDisposition.InternalAndLeaveSource, AttachmentConflictResolution.AskUser, ignoreExisting: false, activateThought: false, fileStream: fileStream);
                    if (!response.IsSuccess())
                    {
                        Logger.Error(LogMessage.Create($"Failed to attach file {fileName} to entity {actionItem.Id}"));
                    }
                }
                catch (OperationCanceledException)
                {
                    // we dont need to do anything here
                } 
                catch (Exception ex)
                {
                    Logger.Error(LogMessage.Create($"Error attaching file {fileInfo.Path}: {ex.Message}"));
                }
            });
        }
        
        if (folders.Any())
        {
            // Process folders one by one - attach folder as a single attachment
            foreach (var folderInfo in folders)
            {
                try
                {
                    var folderName = Path.GetFileName(folderInfo.Path);
                    // Folders get the same existence check, using Directory.Exists instead of
                    // File.Exists.
                    if (!Directory.Exists(folderInfo.Path))
                    {
                        Logger.Warn(LogMessage.Create($"Folder not found: {folderInfo.Path}"));
                        continue;
                    }
                    
                    // The folder's last path segment is proposed as the attachment name, and the
                    // folder path is passed as the source.
                    var response = await BrainContext.AttachPathToExistingEntityWithProposedNameAsync(
                        folderName, actionItem, AttachmentDisposition.InternalAndLeaveSource, AttachmentConflictResolution.AskUser, ignoreExisting: false, activateThought: false, folderInfo.Path);
                    if (!response.IsSuccess())
                    {
                        Logger.Error(LogMessage.Create($"Failed to attach folder {folderName} to entity {actionItem.Id}"));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(LogMessage.Create($"Error attaching folder {folderInfo.Path}: {ex.Message}"));
                }
            }
        }
    }
    
    /// <summary>
    /// Generic auto-dismissing warning shared by the file, image, image-thought and text outline
    /// paths; it uses the same texts as the paste error in PasteThoughtBundleAsync.
    /// </summary>
    private async Task ShowPasteFailedNotification()
    {
        var notification = new VenusNotification(NotificationType.Warning)
        {
            Title = Localizer["PlexContextMenu.PasteFailed"],
            Description = Localizer["PlexContextMenu.PasteFailedDesc"],
        };
        await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notification);
    }

    #endregion
}
