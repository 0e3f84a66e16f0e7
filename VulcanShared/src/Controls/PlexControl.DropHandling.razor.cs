/*
 * Handles JavaScript-invoked plex interactions and content dropped onto the plex control. Interop
 * entry points expand or collapse thoughts, open context menus, and start cancellable background
 * requests for extra links and link metadata. Content dropped on a plex zone creates new thoughts
 * related to the active thought, while content dropped on a thought is attached to that thought.
 * Dropped folders are first copied into a temporary directory and split into vault folders, which
 * are queued for import, and regular folders, which are attached as hierarchies and then deleted.
 * A file drop onto a thought arrives in two steps: the JavaScript call records the target thought,
 * and the later file-selection event consumes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VulcanShared.GuidedExperience;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;
using WelreLio.Core.DataExchange;
using System.Diagnostics;
using System.Reflection;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Controls
{
    public partial class PlexControl : IAsyncDisposable
    {
        /// <summary>
        /// Callable from JavaScript interop. The Outline layout expands the thought in place
        /// through the navigation state, while every other layout fetches the thought's graph and
        /// hands it to the helper to render.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task ExpandThought(Guid thtId)
        {
            if (_renderedLayout == PlexLayout.Outline)
                await NavState.ExpandThoughtAsync(thtId);
            else
            {
                // Every thought and link in the fetched graph is passed on.
                ThoughtGraph graph = await NavState.GetThoughtGraphAsync(thtId);
                // The graph's thoughts are copied into a plain list because the helper takes a
                // list rather than the graph's own collection.
                List<Thought> relatedThoughts = new List<Thought>();
                foreach (Thought tht in graph.AllThoughts)
                    relatedThoughts.Add(tht);
                // Links are converted into the form the JavaScript side expects before being
                // passed on with the thoughts.
                var jsLinks = GetJSLinks(graph.Links);

                PlexControlHelper.ShowExpandResults(thtId, relatedThoughts, jsLinks, NavState, InteractionContext.BrainSettings);
            }
        }

        /// <summary>
        /// Collapsing only has meaning in the Outline layout, so in any other layout this call does
        /// nothing.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task CollapseThought(Guid thtId)
        {
            if (_renderedLayout == PlexLayout.Outline)
                await NavState.CollapseThoughtAsync(thtId);
        }

        /// <summary>
        /// Chooses the target thought and then either collapses it or expands it, depending on its
        /// current state.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task ToggleExpandCollapseFocusedThoughtAsync()
        {
            // The keyboard-navigation item takes priority only when focus came from keyboard
            // navigation and that item exists. Otherwise the focused item is used, and Guid.Empty
            // marks the case where neither exists.
            var thtId = NavState.ItemFocusedUsingKeyboardNav && NavState.KeyboardNavItem != null
                ? NavState.KeyboardNavItem.Id
                : NavState.FocusedItem?.Id ?? Guid.Empty;
            
            // With no keyboard item and no focused item, there is nothing to toggle.
            if (thtId == Guid.Empty) return;
            
            // Calls the two interop methods above, so the layout-specific behaviour of each one
            // also applies here.
            if (NavState.IsThoughtExpanded(thtId))
                await CollapseThought(thtId);
            else
                await ExpandThought(thtId);            
        }
        
        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task ShowContextMenuForPlex(JSPoint cursorPoint)
        {
            await PlexContextMenuControl.ShowContextMenuForPlexAsync(cursorPoint);
        }

        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task ShowContextMenuForThought(JSPoint cursorPoint, string thoughtId, string topoRootId = "", string relationType = "")
        {
            // Mobile users get a radial menu in place of the standard context menu, and both
            // receive the same arguments.
            if (VenusSession.IsMobileUser)
                await PlexContextMenuControl.ShowRadialMenuForThoughtAsync(cursorPoint, thoughtId, topoRootId, relationType);
            else
                await PlexContextMenuControl.ShowContextMenuForThoughtAsync(cursorPoint, thoughtId, topoRootId, relationType);

            // The guided module is notified only after the menu has been shown. When no guided
            // module is running, the null-conditional call skips the notification.
            GuidedModuleRunner?.NotifyEvent("thought-context-menu-shown", null);
        }

        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task ShowContextMenuForLink(JSPoint cursorPoint, string linkId)
        {
            await PlexContextMenuControl.ShowContextMenuForLinkAsync(cursorPoint, linkId);
        }

        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task ShowContextMenuForTag(JSPoint cursorPoint, string thoughtId, string tagId)
        {
            await PlexContextMenuControl.ShowContextMenuForTagAsync(cursorPoint, thoughtId, tagId);
        }

        [JSInvokable, Obfuscation(Exclude = true)]
        public void ShowContextMenuForPlexSplitter(JSPoint cursorPoint)
        {
            // Opens the splitter popover at the cursor coordinates reported by JavaScript.
            _plexSplitterContextMenuPopover.Show(cursorPoint.x, cursorPoint.y, false);
        }

        public async Task HandlePlexSplitterContextMenuCommandAsync(string command)
        {
            // Every command currently has the same result: the popover is closed.
            _plexSplitterContextMenuPopover.Hide();
        }

        /// <summary>
        /// Each call supersedes the previous one. The earlier token source is cancelled before a
        /// new one is stored, so only the latest request keeps running to completion.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public void RequestExtraLinks(Guid activeThtId, string thtIdsString)
        {
            // Signals cancellation to the previous background run. That run observes the signal
            // through the token source it was given.
            _extraLinksCts?.Cancel();
            var cancellationTokenSource = new CancellationTokenSource();
            _extraLinksCts = cancellationTokenSource;
            // The work runs on the thread pool, so the JavaScript caller returns at once. Passing
            // the token to Task.Run also prevents the work from starting at all if a newer request
            // cancels it first.
            Task.Run(async () =>
            {
                using var perfHelper = Profiling.TimedExecution("PlexControl.RequestExtraLinks");
                // The same token source is passed into the worker so that it can stop partway
                // through when it is superseded.
                await RequestExtraLinks(thtIdsString, activeThtId, cancellationTokenSource);
            }, cancellationTokenSource.Token).EnableExceptionLogging();
        }

        /// <summary>
        /// Uses the same cancel-and-replace pattern as RequestExtraLinks, with its own separate
        /// token source, so the two kinds of request never cancel each other.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public void RequestLinkMetadata(string linkIdsString)
        {
            _linkMetadataCts?.Cancel();
            var cancellationTokenSource = new CancellationTokenSource();
            _linkMetadataCts = cancellationTokenSource;
            Task.Run(async () =>
            {
                using var perfHelper = Profiling.TimedExecution("PlexControl.RequestLinkMetadata");
                await RequestLinkMetadata(linkIdsString, cancellationTokenSource);
            }, cancellationTokenSource.Token).EnableExceptionLogging();
        }

        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task ExitEditModeRequested()
        {
            // Ends thought editing through the interaction context when JavaScript reports that
            // edit mode should close.
            await InteractionContext.DoneEditingAsync();
        }

        /// <summary>
        /// Prepares for tab switch by skipping the next automatic OnAfterRender render.
        /// This allows the caller to control the render timing manually, avoiding double layout cascades.
        /// </summary>
        public void PrepareForTabSwitch()
        {
            _isTabSwitchRenderPending = true;
        }

        /// <summary>
        /// Cancels both kinds of background request. Setting the fields to null makes later calls
        /// to this method, or the next request, skip an already-cancelled source.
        /// </summary>
        private void CancelOngoingProcess()
        {
            _extraLinksCts?.Cancel();
            _extraLinksCts = null;
            _linkMetadataCts?.Cancel();
            _linkMetadataCts = null;
        }

        #region Drop handling

        /// <summary>
        /// Text and files are handled independently, text first, so a single drop carrying both can
        /// produce a URL thought and file thoughts.
        /// </summary>
        private async Task HandleZoneDrop(DropEventData dropData)
        {
            if (!string.IsNullOrWhiteSpace(dropData.TextData))
                await HandleZoneTextDrop(dropData.TextData, dropData.Zone);

            if (dropData.Files != null && dropData.Files.Count > 0)
                await HandleZoneFileDrop(dropData);
        }

        /// <summary>
        /// Only text that passes URL validation becomes a thought, and any other dropped text is
        /// ignored.
        /// </summary>
        private async Task HandleZoneTextDrop(string text, string zone)
        {
            if (!Utils.IsValidURL(text,false))
                return;

            // The zone name selects the link direction. An unrecognised zone maps to NoValue and
            // is still passed on, while "sibling" is rejected on the next line.
            LinkRelation direction = zone switch { "parent" => LinkRelation.Parent, "child" => LinkRelation.Child, "jump" => LinkRelation.Jump, "sibling" => LinkRelation.Sibling, _ => LinkRelation.NoValue };
            if (direction == LinkRelation.Sibling)
                return;

            // The thought is first named with the raw URL so that it exists before the slower
            // title and image lookups. The user's activation setting is passed straight through.
            ThoughtListResponse addThoughtResponse = await BrainContext.CreateThoughtAsync(BrainContext.ActiveThought.Id, direction, text, ThoughtKind.Normal, null, ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, ClientInfo.UserSettings.ActivateLastCreatedThought);
            if (!addThoughtResponse.IsSuccess())
                return;
            // A successful response is taken to contain the new thought as its first entry.
            var newThought = addThoughtResponse.Thoughts[0];

            // If the page title can be fetched within the 5000 limit, it replaces the raw URL as
            // the thought name. When the fetch fails, the URL remains as the name.
            string urlTitle = await WebUtilities.DownloadUrlTitleAsync(text, 5000);
            if (!string.IsNullOrEmpty(urlTitle))
                await BrainContext.SetThoughtNameAsync(urlTitle, newThought.Id);

            Stream imageStream = await WebUtilities.GetMainImageFromUrlAsync(text, 5000);
            if (imageStream != null)
            {
                // The page's main image, if one is found, becomes the thought's icon. The stream
                // is disposed once the icon has been set.
                await BrainContext.SetThoughtIconAsync(newThought.Id, imageStream);
                imageStream.Dispose();
            }
        }

        private async Task HandleZoneFileDrop(DropEventData dropData)
        {
            // Uses the same zone-to-direction mapping as text drops, so a sibling-zone drop
            // creates nothing.
            LinkRelation direction = dropData.Zone switch { "parent" => LinkRelation.Parent, "child" => LinkRelation.Child, "jump" => LinkRelation.Jump, "sibling" => LinkRelation.Sibling, _ => LinkRelation.NoValue };
            if (direction == LinkRelation.Sibling) return;

            // File attachments need Pro access. Without it, the upgrade prompt is shown and
            // nothing is created.
            if (!BrainContext.Brain.AccessContext.AllowPro)
            {
                PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
                return;
            }

            // The progress notification is owned by this tab. It is removed on every exit path
            // that follows, except when the Pro check above has already returned.
            var startNotification = new VenusNotification(NotificationType.Info)
            {
                Title = Localizer["Commands.Attachment.AddAttachmentStartNotifTitle"],
                IsProgressNotification = true,
                OwnerId = TabState.TabId
            };
            ClientInfo.AddNotification(startNotification);

            // Separate files into folder files and top-level files
            var (folderFiles, topLevelFiles) = dropData.SeparateFilesBySource();

            // These flags and the last created id are collected across both passes. They decide
            // which thought to activate and whether to show success at the end.
            bool hadObsidianVaults = false;
            bool hadRegularFolders = false;
            Guid? lastCreatedThoughtId = null;

            // HANDLE TOP-LEVEL FILES FIRST: Create individual thoughts for top-level files (drag and drop only)
            if (topLevelFiles.Count > 0)
            {
                foreach (var file in topLevelFiles)
                {
                    try
                    {
                        // Each top-level file becomes its own thought, named after the file
                        // without its extension; for example, "report.pdf" creates a thought named
                        // "report".
                        string thoughtName = Path.GetFileNameWithoutExtension(file.Name);
                        // Activation is turned off for each thought here, because only the last
                        // created thought is activated after all files are done.
                        var addThoughtResponse = await BrainContext.CreateThoughtAsync(BrainContext.ActiveThought.Id, direction, thoughtName, ThoughtKind.Normal, null, ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
                        if (!addThoughtResponse.IsSuccess())
                        {
                            var errorNotification = new VenusNotification(NotificationType.Error)
                            {
                                Title = Localizer["Commands.Attachment.AddAttachmentErrorTitle"],
                                OwnerId = TabState.TabId
                            };
                            ClientInfo.RemoveNotification(startNotification.Id);
                            await ClientInfo.ShowNotificationAndAutoDismissAsync(errorNotification, 3000);
                            // A failure to create a thought stops the whole drop, so the remaining
                            // files and any folders are not processed.
                            return;
                        }

                        var newThought = addThoughtResponse.Thoughts[0];
                        lastCreatedThoughtId = newThought.Id;

                        // Passing long.MaxValue lifts the size cap that OpenReadStream otherwise
                        // enforces. The await using disposes each stream at the end of its loop
                        // iteration.
                        await using var fileStream = file.OpenReadStream(long.MaxValue);
                        var addedAttachment = await InteractionContext.AddInternalAttachmentFromStreamAsync(fileStream, file.Name, file.Size, file.LastModified.DateTime, newThought.Id, EntityType.Thought);
                        // A failed attachment shows an error and removes the progress
                        // notification, but the loop continues with the next file.
                        if (!addedAttachment)
                        {
                            var errorNotification = new VenusNotification(NotificationType.Error)
                            {
                                Title = Localizer["Commands.Attachment.AddAttachmentErrorTitle"],
                                OwnerId = TabState.TabId
                            };
                            ClientInfo.RemoveNotification(startNotification.Id);
                            await ClientInfo.ShowNotificationAndAutoDismissAsync(errorNotification, 3000);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Ignore cancellation
                    }
                }
            }

            // HANDLE FOLDER FILES: Hierarchical processing of folder structure
            if (folderFiles.Count > 0)
            {
                // Writes the folder files to disk, queues any vault folders for import, and
                // returns only the regular root folders.
                var (regularFolders, hadAnyObsidianVaults) = await PrepareDroppedFoldersAsync(folderFiles);
                hadObsidianVaults = hadAnyObsidianVaults;
                hadRegularFolders = regularFolders.Count > 0;

                // Process regular folders hierarchically
                foreach (var rootFolderPath in regularFolders)
                {
                    // Each regular root folder becomes a single thought named after that folder.
                    // The whole tree beneath it is attached to that thought, instead of creating
                    // one thought per file.
                    string rootFolderName = Path.GetFileName(rootFolderPath);

                    var addThoughtResponse = await BrainContext.CreateThoughtAsync(BrainContext.ActiveThought.Id, direction, rootFolderName, ThoughtKind.Normal, null, ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
                    if (addThoughtResponse.IsSuccess())
                    {
                        var newThought = addThoughtResponse.Thoughts[0];
                        lastCreatedThoughtId = newThought.Id;

                        // Attach the entire folder as a hierarchical attachment
                        await InteractionContext.AddInternalAttachmentsAsync(
                            new List<string> { rootFolderPath },
                            true, // Use asynchronous import
                            newThought.Id,
                            EntityType.Thought,
                            DropOperation.Copy
                        );
                    }
                }

                // Clean up temporary directories (only the main processing root, not individual files)
                foreach (var folderPath in regularFolders)
                {
                    // Deletes the temporary copy of each regular folder after it has been
                    // attached. Failures are swallowed so that cleanup cannot abort the drop.
                    try
                    {
                        Directory.Delete(folderPath, true);
                    }
                    catch { }
                }
            }

            // Activation happens once, on whichever thought was created last across both passes,
            // and only if the user setting allows it.
            if (ClientInfo.UserSettings.ActivateLastCreatedThought && lastCreatedThoughtId.HasValue)
            {
                await BrainContext.ActivateThoughtAsync(lastCreatedThoughtId.Value, true, true, null);
            }

            ClientInfo.RemoveNotification(startNotification.Id);

            // Show success notification if we had any content (files or folders)
            bool hadAnyContent = (topLevelFiles.Count > 0 || hadRegularFolders);
            // Success is shown unless the drop produced only vault imports. A drop with no files,
            // no regular folders and no vaults also shows success.
            if (hadAnyContent || !hadObsidianVaults)
            {
                var successNotification = new VenusNotification(NotificationType.Info)
                {
                    Title = Localizer["Commands.Attachment.AddAttachmentSuccessNotifTitle"],
                    OwnerId = TabState.TabId
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(successNotification, 1000);
            }
        }

        /// <summary>
        /// First step of a file drop onto a thought. Text is handled immediately, but the files
        /// themselves arrive later through OnFilesSelected, so only the target thought and the
        /// paths JSON are stored here.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public async Task HandleThoughtControlDrop(string thoughtId, string textData, int fileCount, string filePathsJson)
        {
            if (!string.IsNullOrWhiteSpace(textData))
                await HandleThoughtTextDrop(thoughtId, textData);

            // If the thought id is not a valid GUID, no target is stored and the files that follow
            // are ignored.
            if (fileCount > 0 && Guid.TryParse(thoughtId, out var thtId))
            {
                _targetThoughtIdForFileDrop = thtId;
                // A null paths list is stored as an empty JSON array, so the later drop data
                // always has valid JSON.
                _filePathsJson = filePathsJson ?? "[]";
            }
        }

        /// <summary>
        /// Second step of a file drop onto a thought. It relies on HandleThoughtControlDrop having
        /// stored a target first; without one, the selected files are dropped silently.
        /// </summary>
        private async Task OnFilesSelected(InputFileChangeEventArgs e)
        {
            // More than 10000 files are rejected with a warning. For example, 12500 files gives a
            // message containing 12,500 and 10,000 in the current number format.
            if (e.FileCount > 10000)
            {
                var notification = new VenusNotification(NotificationType.Warning);
                notification.Title = Localizer["PlexDropZone.TooManyFilesTitle"];
                notification.Description = Localizer.Format("PlexDropZone.TooManyFilesDesc", e.FileCount.ToString("N0"), 10000.ToString("N0"));
                notification.OwnerId = TabState.TabId;
                await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                return;
            }

            // GetMultipleFiles throws when given more files than its maximum, and the check above
            // keeps the count within that limit.
            var files = e.GetMultipleFiles(10000);

            if (_targetThoughtIdForFileDrop.HasValue)
            {
                var dropData = new DropEventData()
                {
                    Files = files,
                    TextData = "",
                    FilePathsJson = _filePathsJson
                };
                await HandleThoughtFileDrop(_targetThoughtIdForFileDrop.Value, dropData);
                // The target and the paths are cleared after use, so a later file selection
                // without a new thought drop does nothing.
                _targetThoughtIdForFileDrop = null;
                _filePathsJson = "[]"; // Clear for next drop
            }
        }

        /// <summary>
        /// Attaches a dropped URL to an existing thought instead of creating a new one. Non-URL
        /// text is ignored.
        /// </summary>
        private async Task HandleThoughtTextDrop(string thoughtId, string textData)
        {
            if (!Utils.IsValidURL(textData,false))
                return;

            // The Pro check runs before the id is parsed, so users without Pro see the upgrade
            // prompt even when the id is invalid.
            if (!BrainContext.Brain.AccessContext.AllowPro)
            {
                PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
                return;
            }

            if (!Guid.TryParse(thoughtId, out Guid thtId))
                return;

            await InteractionContext.AddUrlAttachmentAsync(textData, thtId, EntityType.Thought);
        }

        /// <summary>
        /// Attaches dropped files and folders to the given existing thought, using the same
        /// progress notification and folder preparation as zone drops.
        /// </summary>
        private async Task HandleThoughtFileDrop(Guid thoughtId, DropEventData dropData)
        {
            if (!BrainContext.Brain.AccessContext.AllowPro)
            {
                PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
                return;
            }

            var startNotification = new VenusNotification(NotificationType.Info)
            {
                Title = Localizer["Commands.Attachment.AddAttachmentStartNotifTitle"],
                IsProgressNotification = true,
                OwnerId = TabState.TabId
            };
            ClientInfo.AddNotification(startNotification);

            // Separate files into folder files and top-level files
            var (folderFiles, topLevelFiles) = dropData.SeparateFilesBySource();

            // Counts successful attachments only. Failures are skipped without an error
            // notification, and the count decides whether success is shown.
            int addedCount = 0;

            // HANDLE TOP-LEVEL FILES FIRST: Add individual files to existing thought (drag and drop only)
            if (topLevelFiles.Count > 0)
            {
                foreach (var file in topLevelFiles)
                {
                    try
                    {
                        // Same stream handling as zone drops: the size cap is lifted and each
                        // stream is disposed per file.
                        await using var fileStream = file.OpenReadStream(long.MaxValue);
                        var added = await InteractionContext.AddInternalAttachmentFromStreamAsync(fileStream, file.Name, file.Size, file.LastModified.DateTime, thoughtId, EntityType.Thought);
                        if (added)
                            addedCount++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Ignore cancellation
                    }
                }
            }

            // HANDLE FOLDER FILES: Hierarchical processing of folder structure
            if (folderFiles.Count > 0)
            {
                var (regularFolders, hadAnyObsidianVaults) = await PrepareDroppedFoldersAsync(folderFiles);

                if (regularFolders.Count > 0)
                {
                    // Use the same unified approach - attach regular folders directly
                    var folderAttachedCount = await InteractionContext.AddInternalAttachmentsAsync(
                        regularFolders,
                        true, // Use asynchronous import
                        thoughtId,
                        EntityType.Thought,
                        DropOperation.Copy
                    );
                    addedCount += folderAttachedCount;
                }

                // Clean up temporary directories (only the main processing root, not individual files)
                foreach (var folderPath in regularFolders)
                {
                    try
                    {
                        Directory.Delete(folderPath, true);
                    }
                    catch { }
                }
            }

            ClientInfo.RemoveNotification(startNotification.Id);

            // A drop that only contained vault folders leaves the count at zero, so no success
            // message is shown.
            if (addedCount > 0)
            {
                var successNotification = new VenusNotification(NotificationType.Info)
                {
                    Title = Localizer["Commands.Attachment.AddAttachmentSuccessNotifTitle"],
                    OwnerId = TabState.TabId
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(successNotification, 1000);
            }
        }

        /// <summary>
        /// Rebuilds the dropped folder trees on disk so that folder-based import and attachment can
        /// work on real paths. Vault detection depends on these files already being written, which
        /// is why the copy loop runs first.
        /// </summary>
        private async Task<(List<string> regularFolders, bool hadObsidianVaults)> PrepareDroppedFoldersAsync(List<(IBrowserFile file, DropFileInfo fileInfo)> folderFiles)
        {
            // Use dedicated temp folder following existing pattern
            var tempDir = Path.Combine(CoreFilePathResolver.ResolveTempRoot(), "folder-upload-" + Guid.NewGuid().ToString("N"));
            var rootFolders = new HashSet<string>();
            var tempDirFullPath = Path.GetFullPath(tempDir);
            // The trailing separator makes the prefix check below match only paths inside the
            // directory, not a sibling whose name begins with the same text.
            if (!tempDirFullPath.EndsWith(Path.DirectorySeparatorChar))
                tempDirFullPath += Path.DirectorySeparatorChar;

            foreach (var (file, fileInfo) in folderFiles)
            {
                // The relative path is resolved to a full path before the check; for example, a
                // relative path of "../x" resolves outside the upload directory and is skipped.
                var tempPath = Path.GetFullPath(Path.Combine(tempDir, fileInfo.RelativePath));
                if (!tempPath.StartsWith(tempDirFullPath, StringComparison.Ordinal))
                {
                    logger.Info(LogMessage.Create("Skipping dropped file outside upload folder: " + fileInfo.RelativePath));
                    continue;
                }
                // Intermediate directories are created as needed so that nested relative paths can
                // be written.
                var tempDir2 = Path.GetDirectoryName(tempPath);
                if (!string.IsNullOrEmpty(tempDir2))
                    Directory.CreateDirectory(tempDir2);

                await using var fileStream = file.OpenReadStream(long.MaxValue);
                await using var tempFileStream = File.Create(tempPath);
                await fileStream.CopyToAsync(tempFileStream);

                // Identify root folders
                var pathParts = fileInfo.RelativePath.Split(new char[] { '/', '\\' });
                if (pathParts.Length > 1)
                {
                    var rootFolderName = pathParts[0];
                    // For example, "Notes/sub/a.md" yields the root tempDir/Notes. The HashSet
                    // keeps one entry per root, however many files share it.
                    var rootFolderPath = Path.Combine(tempDir, rootFolderName);
                    rootFolders.Add(rootFolderPath);
                }
            }

            // Check for Obsidian vaults and import them hierarchically
            var obsidianFolders = new List<string>();
            var regularFolders = new List<string>();

            logger.Info(LogMessage.Create($"Checking {rootFolders.Count} root folders for Obsidian vaults"));
            foreach (var rootFolderPath in rootFolders)
            {
                logger.Info(LogMessage.Create("Checking folder: " + rootFolderPath));
                var obsidianFolderPath = Path.Combine(rootFolderPath, ".obsidian");
                // A root folder counts as a vault when it contains a .obsidian subfolder. That
                // subfolder exists only if the drop included files from it.
                var isObsidianVault = Directory.Exists(obsidianFolderPath);
                logger.Info(LogMessage.Create($"Is Obsidian vault: {isObsidianVault} (checking: {obsidianFolderPath})"));

                if (isObsidianVault)
                {
                    obsidianFolders.Add(rootFolderPath);
                }
                else
                {
                    regularFolders.Add(rootFolderPath);
                }
            }

            // Queue imports for Obsidian vaults with hierarchical structure preserved
            if (obsidianFolders.Count > 0)
            {
                logger.Info(LogMessage.Create($"Queueing import for {obsidianFolders.Count} Obsidian vault(s)"));
                // Vault folders are handed to the importer instead of being attached, and they are
                // not returned to the caller for deletion.
                Importer.QueueImports(ClientInfo.ClientId, ClientInfo.UserId, ImportType.ObsidianVault, null, BrainContext, obsidianFolders, Localizer);
                logger.Info(LogMessage.Create("Obsidian vault import queued"));
            }

            // Return regular folders and whether we had any Obsidian vaults
            return (regularFolders, obsidianFolders.Count > 0);
        }
        #endregion

        #region Native drop handling (Chromium Embedded App mode)

        /// <summary>
        /// Walks URLs, then files, then folders, calling the matching callback for each item and
        /// updating the progress notification after every item. The caller decides what each
        /// callback does.
        /// </summary>
        private async Task ProcessNativeDropItemsAsync(WelreLio.Core.Model.NativeDropData dropData, VenusNotification progressNotification, Func<string, Task> processUrl, Func<string, Task> processFile, Func<string, Task> processFolder)
        {
            // Missing lists count as zero, so the total is the number of items that will actually
            // be processed.
            var totalItems = (dropData.Urls?.Count ?? 0) + (dropData.Files?.Count ?? 0) + (dropData.Folders?.Count ?? 0);
            var totalBytes = dropData.TotalBytes;
            var bytesProcessed = 0L;
            var current = 0;
            var startTime = DateTime.UtcNow;
            // startTime and smoothedThroughput are passed by ref, so whatever the progress helper
            // changes in them carries over to the next item.
            double smoothedThroughput = 0;

            if (dropData.Urls != null)
            {
                foreach (var urlItem in dropData.Urls)
                {
                    await processUrl(urlItem);
                    current++;
                    // URLs add to the item count but not to the bytes processed.
                    UpdateProgressNotificationWithThroughput(progressNotification, current, totalItems, bytesProcessed, totalBytes, ref startTime, ref smoothedThroughput);
                }
            }

            if (dropData.Files != null)
            {
                foreach (var filePath in dropData.Files)
                {
                    await processFile(filePath);
                    current++;
                    // Bytes are added only for paths that have a recorded size, so bytesProcessed
                    // can end below TotalBytes.
                    if (dropData.FileSizes.TryGetValue(filePath, out var fileSize))
                        bytesProcessed += fileSize;
                    UpdateProgressNotificationWithThroughput(progressNotification, current, totalItems, bytesProcessed, totalBytes, ref startTime, ref smoothedThroughput);
                }
            }

            if (dropData.Folders != null)
            {
                foreach (var folderPath in dropData.Folders)
                {
                    await processFolder(folderPath);
                    current++;
                    if (dropData.FolderSizes.TryGetValue(folderPath, out var folderSize))
                        bytesProcessed += folderSize;
                    UpdateProgressNotificationWithThroughput(progressNotification, current, totalItems, bytesProcessed, totalBytes, ref startTime, ref smoothedThroughput);
                }
            }
        }

        /// <summary>
        /// Creates a thought for a natively dropped URL and returns its id, or null if creation
        /// fails. Unlike HandleZoneTextDrop, it does not validate the URL and always creates the
        /// thought without activating it.
        /// </summary>
        private async Task<Guid?> ProcessNativeUrlDropOnZoneAsync(string url, LinkRelation direction)
        {
            var addThoughtResponse = await BrainContext.CreateThoughtAsync(
                BrainContext.ActiveThought.Id, direction, url, ThoughtKind.Normal, null,
                ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
            
            if (!addThoughtResponse.IsSuccess())
                return null;
            
            var newThought = addThoughtResponse.Thoughts[0];

            // The title and icon lookups behave as in the zone text drop: the raw URL stays as the
            // name if no title comes back.
            var urlTitle = await WelreLio.Sys.WebUtilities.DownloadUrlTitleAsync(url, 5000);
            if (!string.IsNullOrEmpty(urlTitle))
                await BrainContext.SetThoughtNameAsync(urlTitle, newThought.Id);

            var imageStream = await WelreLio.Sys.WebUtilities.GetMainImageFromUrlAsync(url, 5000);
            if (imageStream != null)
            {
                await BrainContext.SetThoughtIconAsync(newThought.Id, imageStream);
                imageStream.Dispose();
            }

            // The id is returned so the caller can track the thought created for this drop.
            return newThought.Id;
        }

        #endregion
    }
}
