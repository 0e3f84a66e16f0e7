/*
 * Common base for the editor's commands. It wraps the interaction manager and exposes the current
 * brain context, per-tab brain settings, selections, the item a command acts on, and platform
 * flags. Apart from InteractionManager and the lazily cached status hub, every property is
 * recomputed on each access, so commands see the state at the moment CanExecute, IsChecked or
 * Execute runs. Properties that apply the null-forgiving operator to the brain context expect
 * callers to check IsBrainContextAvailable first, as the derived commands do.
 */
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;
using VulcanShared.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Commands {
    public abstract class VulcanCommandBase : CommandBase {
        /// <summary>
        /// One logger is shared by all command types; its messages include the concrete command's
        /// type name.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(VulcanCommandBase).FullName!);

        /// <summary>
        /// Lazily initialized CommandStatusHub for triggering status refreshes.
        /// Made protected so subclasses can trigger refreshes after modifying states.
        /// </summary>
        protected Venus.CommandManager.CommandStatusHub? _commandStatusHub;

        /// <summary>
        /// Gets the CommandStatusHub from the service provider.
        /// Includes defensive error handling for scenarios
        /// where the ServiceProvider may have been disposed.
        /// </summary>
        protected Venus.CommandManager.CommandStatusHub? CommandStatusHub {
            // The hub is cached only after a successful lookup. A missing service provider, a
            // disposed provider, or an unregistered hub (GetService returns null) leaves the field
            // null, so the lookup is retried on the next access.
            get {
                if (this._commandStatusHub == null && this.InteractionManager?.ServiceProvider != null) {
                    try {
                        this._commandStatusHub = this.InteractionManager.ServiceProvider.GetService<Venus.CommandManager.CommandStatusHub>();
                    } catch (System.ObjectDisposedException) {
                        // Disposal is logged as a warning, and the getter returns null instead of
                        // throwing.
                        logger.Warn(LogMessage.Create("ServiceProvider disposed while getting CommandStatusHub in " + this.GetType().Name));
                    }
                }
                return this._commandStatusHub;
            }
        }

        /// <summary>
        /// Set once by the constructor; the other accessors read live state through it.
        /// </summary>
        protected VulcanInteractionManager InteractionManager { get; }

        protected IDekuBridge DekuBridge => this.InteractionManager.DekuBridge;
        /// <summary>
        /// Resolved from the service provider on each access; GetRequiredService throws if no
        /// IUrlOpener is registered.
        /// </summary>
        protected IUrlOpener UrlOpener => this.InteractionManager.ServiceProvider.GetRequiredService<IUrlOpener>();
        protected BackendPlatformInfo BackendPlatformInfo => this.InteractionManager.BackendPlatformInfo;

        protected NavState? NavState => InteractionManager.InteractionContext?.NavState;

        protected BrainContext? BrainContext => this.InteractionManager.BrainContext;
        /// <summary>
        /// Settings are looked up per tab via TabState.TabId. The null-forgiving operator means
        /// this throws when no brain is loaded, so guard it with IsBrainContextAvailable first.
        /// </summary>
        protected BrainSettings BrainSettings => this.InteractionManager.BrainContext!.GetCurrentBrainSettings(this.InteractionManager.TabState.TabId);
        /// <summary>
        /// Check if a Brain is loaded/available.
        /// </summary>
        protected bool IsBrainContextAvailable => this.BrainContext != null;

        /// <summary>
        /// Shows "Upload Brain First" alert for Deku users with local brains.
        /// Returns true if alert was shown (caller should return).
        /// </summary>
        protected bool TryShowUploadBrainFirstPrompt() {
            // Returns false unless all three conditions hold: a brain is loaded, the backend is
            // Deku, and the brain's status is Local. For example, a Synced brain on Deku gets no
            // prompt.
            if (!IsBrainContextAvailable || !BackendPlatformInfo.IsDeku || BrainContext!.Brain.BrainStatus != BrainStatus.Local) {
                return false;
            }
            // The callback array pairs with the button array by index.
            InteractionManager.VenusSession.DisplayAlert(
                Localizer["SharedPage.UploadBrainFirstMessage"],
                Localizer["SharedPage.UploadBrainFirstTitle"],
                new[] { Localizer["Button.Upload"], Localizer["Button.Cancel"] },
                new Func<Task>[] {
                    async () => {
                        // Yielding makes the rest of the callback run as a scheduled continuation
                        // rather than inline with the alert's invocation.
                        await Task.Yield();
                        var commandManager = InteractionManager.DependencyResolver.Resolve<VulcanCommandManager>();
                        // Upload runs welreLio.Sync command by id; the null entry makes Cancel do
                        // nothing.
                        commandManager.ExecuteCommandById(InteractionManager, "Brain.Sync");
                    },
                    null
                },
                false);
            // True means the alert was requested, not that the user chose Upload.
            return true;
        }

        /// <summary>
        /// The selected thoughts.
        /// </summary>
        protected List<Thought>? SelectedThoughts => this.InteractionManager.InteractionContext?.GetSelectedThoughts();

        /// <summary>
        /// A null selection and an empty selection both count as none, because a null Count
        /// compared with 0 gives false.
        /// </summary>
        protected bool HasSelectedThoughts => this.SelectedThoughts?.Count > 0;

        /// <summary>
        /// The selected links.
        /// </summary>
        protected List<Link>? SelectedLinks => this.InteractionManager.InteractionContext?.GetSelectedLinks();

        protected bool HasSelectedLinks => this.SelectedLinks?.Count > 0;

        protected bool CanWrite => this.InteractionManager.InteractionContext?.CanWrite ?? false;

        protected IInteractionContext? InteractionContext => this.InteractionManager.InteractionContext;

        protected ActiveBrainDialogs? ActiveBrainDialogs => this.InteractionContext?.ActiveBrainDialogs;

        protected bool IsNarrowDevice => this.InteractionManager.VenusSession?.IsPhoneUser ?? false;

        /// <summary>
        /// Re-renders the UI.
        /// </summary>
        protected Task RerenderAsync(bool force = false) {
            return this.InteractionContext?.RerenderAsync(force) ?? Task.CompletedTask;
        }

        protected void MaybeAdjustPlexLayout() {
            this.InteractionContext?.MaybeAdjustPlexLayout();
        }

        protected void InitPlexSplitter() {
            this.InteractionContext?.InitPlexSplitter();
        }

        protected NavigationType? CurrentNavigationType => this.InteractionContext?.NavigationType;
        protected ToolsPanelType? CurrentToolsPanelType => this.InteractionContext?.ToolsPanelType;
        /// <summary>
        /// With no interaction context the panel counts as hidden, the opposite of CanWrite's false
        /// default above.
        /// </summary>
        protected bool IsToolsPanelHidden => this.InteractionContext?.ToolsPanelHidden ?? true;

        /// <summary>
        /// Short-circuits before CanEditBrain, so the null-forgiving access runs only when a brain
        /// is loaded.
        /// </summary>
        protected bool IsBrainWriteable => IsBrainContextAvailable && this.BrainContext!.CanEditBrain();

        /// <summary>
        /// Fallback order, from most to least specific: explicit action item, then hover, keyboard
        /// navigation, focus, and finally welrelio's active thought.
        /// </summary>
        protected IAttachmentSource? ActionItem => InteractionManager.ActionItem ?? InteractionManager.HoverItem ?? InteractionManager.KeyboardNavItem ?? InteractionManager.FocusedItem ?? BrainContext?.ActiveThought;
        protected Guid? ActionTopologicalRootId => InteractionManager.ActionTopologicalRootId;
        protected string? ActionZoneRelation => InteractionManager.ActionZoneRelation;
        protected bool IsActionItemAvailable => this.ActionItem != null;
        /// <summary>
        /// True only when the action item's BrainId equals the open context's BrainId. An item from
        /// another brain, or a missing context, gives false.
        /// </summary>
        protected bool IsActionItemFromOpenBrain => this.IsActionItemAvailable && this.InteractionContext != null && this.ActionItem!.BrainId == this.InteractionContext.BrainId;

        /// <summary>
        /// Availability checks SourceType, while Thought and Link below cast with as and give null
        /// on a type mismatch.
        /// </summary>
        protected bool IsThoughtAvailable => this.IsActionItemAvailable && this.ActionItem!.SourceType == Attachment.EntityType.Thought;
        protected Thought? Thought => this.ActionItem as Thought;

        protected bool IsLinkAvailable => this.IsActionItemAvailable && this.ActionItem!.SourceType == Attachment.EntityType.Link;
        protected Link? Link => this.ActionItem as Link;

        /// <summary>
        /// An explicit action brain takes precedence. Otherwise the loaded brain is used, and the
        /// result is null if neither exists.
        /// </summary>
        protected ExtendedBrainInfo? ActionBrain => InteractionManager.ActionBrain ?? BrainContext?.Brain;
        protected bool IsActionBrainAvailable => ActionBrain != null;
        protected bool IsActionBrainAdminable => IsActionBrainAvailable && ActionBrain!.AccessContext.AccessType == AccessType.Admin;
        protected bool IsActionBrainDemoBrain => IsActionBrainAvailable && ActionBrain!.AccessContext.AccessType == AccessType.Preview;
        protected bool IsActionBrainLocalOrSynced => IsActionBrainAvailable
                                                && (ActionBrain!.BrainStatus == BrainStatus.Local
                                                    || ActionBrain.BrainStatus == BrainStatus.Synced);

        /// <summary>
        /// Type identifier for thought clipboard data. It uses the bundle type's assembly-qualified
        /// name, with a literal fallback if that name is null.
        /// </summary>
        public static string ThoughtTransferTypeId => typeof(ThoughtClipboardBundle).AssemblyQualifiedName ?? "WelreLio.Core.Model.Transient.ThoughtClipboardBundle, WelreLio.Core";

        /// <summary>
        /// Edit rights are checked for the action item's id, and only after IsThoughtAvailable has
        /// confirmed that an item exists.
        /// </summary>
        protected bool IsActionThoughtWriteable => this.IsThoughtAvailable && this.BrainContext!.CanEditThought(this.ActionItem!.Id);

        protected bool IsBrainAdminable => IsBrainContextAvailable && this.BrainContext!.CanAdminBrain();

        protected bool IsDeku => BackendPlatformInfo.IsDeku;
        protected bool IsDekuDesktop => BackendPlatformInfo.IsDekuDesktop;
        protected bool IsVulcanDesktop => BackendPlatformInfo.IsVulcan && !this.InteractionManager.VenusSession.IsMobileUser;

        protected bool AllowPro => InteractionManager.ClientInfo.AllowPro;
        /// <summary>
        /// Resolved from the service provider on each access; throws if the cloud configuration is
        /// not registered.
        /// </summary>
        protected bool IsEnterpriseServer => InteractionManager.ServiceProvider.GetRequiredService<WelreLio.Cloud.Core.CloudConfiguration>().IsEnterpriseServer;

        /// <summary>
        /// Indicates if the user is an administrator for WelreLio.
        /// </summary>
        protected bool AllowAdmin => InteractionManager.ServiceProvider.GetRequiredService<IAllowProProvider>().GetAllowAdmin(InteractionManager.ClientInfo.UserId);

        protected VulcanCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager) {
            this.InteractionManager = interactionManager;
        }

        /// <summary>
        /// Reruns the search only when all three hold: a search input control exists, it is
        /// searching with a non-blank query, and the query is not a URL being entered for linking.
        /// For example, a query of "   " returns a completed task without rerunning.
        /// </summary>
        protected Task RerunActiveSearchAsyncIfNeeded() {
            var searchInputControl = InteractionManager.InteractionContext?.GetSearchInputControlReference();
            if (searchInputControl == null) {
                return Task.CompletedTask;
            }

            if (!searchInputControl.IsSearching || string.IsNullOrWhiteSpace(searchInputControl.DisplayQueryText)) {
                return Task.CompletedTask;
            }

            // Don't rerun search if user is inputting a valid URL for linking
            if (searchInputControl.IsInputtingValidUrlForLinking(searchInputControl.DisplayQueryText)) {
                return Task.CompletedTask;
            }

            return searchInputControl.RerunActiveSearchAsync();
        }
    }
}
