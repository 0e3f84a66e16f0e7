/*
 * Defines the Help menu commands, each recording its command id in the shared CommandBase.Ids map
 * from a static constructor. One command switches hint decorators off on the session and is
 * offered only when IsDeku holds and the signed-in account is flagged as an internal user. Another
 * starts the onboarding guided module. It starts the module in place when the app is already on
 * the brains list route. Otherwise it resets onboarding progress to the module's first step and
 * navigates to /brains. HelpCommand itself carries only its id and constructor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Help;

public class DisableHintDecoratorsCommand : VulcanCommandBase
{
    /// <summary>
    /// Resolved once at construction; IsChecked reads and Execute writes its
    /// AreHintDecoratorsDisabled flag.
    /// </summary>
    private readonly VenusSession _venusSession;

    static DisableHintDecoratorsCommand()
    {
        // A static constructor runs once before the type is first used, so the id is in the map by
        // the time any instance exists.
        CommandBase.Ids[typeof(DisableHintDecoratorsCommand)] = "MainMenu.Help.DisableHintDecorators";
    }

    public DisableHintDecoratorsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        // GetRequiredService throws when no session is registered, so the failure happens at
        // construction rather than at first use.
        _venusSession = InteractionManager.ServiceProvider.GetRequiredService<VenusSession>();
    }

    public override bool IsKeyboardBindable => false;
    public override bool IsSearchable => false;

    public override bool IsVisible()
    {
        if (!IsDeku)
            return false;

        // With no account, or no flag, the null-coalescing operator makes this false, so the
        // command stays hidden.
        return InteractionManager.ClientInfo.Account?.IsWelreLioInternalUser ?? false;
    }

    public override bool CanExecute() => IsVisible();

    public override bool IsChecked() => _venusSession.AreHintDecoratorsDisabled;

    protected override void Execute()
    {
        // Only ever sets the flag to true, so after the first run IsChecked reports checked.
        _venusSession.AreHintDecoratorsDisabled = true;
    }
}

public class GettingStartedCommand : VulcanCommandBaseAsync
{
    static GettingStartedCommand()
    {
        CommandBase.Ids[typeof(GettingStartedCommand)] = "MainMenu.Help.GettingStarted";
    }

    public GettingStartedCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible()
    {
        // GetService yields null when no runner is registered, which hides the command.
        var runner = InteractionManager.ServiceProvider.GetService<GuidedExperience.GuidedModuleRunner>();
        return runner?.IsAvailable ?? false;
    }

    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        var sp = InteractionManager.ServiceProvider;
        var runner = sp.GetService<GuidedExperience.GuidedModuleRunner>();
        if (runner is null)
            return;

        var navigationManager = sp.GetService<Microsoft.AspNetCore.Components.NavigationManager>();
        var userId = InteractionManager.ClientInfo.UserId;

        // A missing NavigationManager is handled like being on the list already: the module starts
        // where the user is.
        if (navigationManager is null || IsOnBrainsListRoute(navigationManager))
        {
            await runner.StartModuleAsync("onboarding", userId);
            return;
        }

        // Away from the brains list: reset onboarding progress and navigate there.
        var registry = sp.GetService<GuidedExperience.GuidedModuleRegistry>();
        var tracker = sp.GetService<GuidedExperience.GuidedExperienceProgressTracker>();
        // Any link in this chain may be null; then progress is left untouched, but the navigation
        // below still happens.
        var firstStep = registry?.GetModule("onboarding", sp)?.Steps?.FirstOrDefault();
        if (tracker is not null && firstStep is not null)
        {
            // Clears stored onboarding progress, then records the first step as current for this
            // user.
            tracker.ResetModuleProgress("onboarding");
            tracker.UpdateCurrentStep("onboarding", firstStep.Id, userId);
        }

        // Reached only with a non-null manager, since the null case returned above.
        navigationManager.NavigateTo("/brains");
    }

    private static bool IsOnBrainsListRoute(Microsoft.AspNetCore.Components.NavigationManager nav)
    {
        var path = new Uri(nav.Uri).AbsolutePath;
        return string.Equals(path.TrimEnd('/'), "/brains", StringComparison.OrdinalIgnoreCase);
    }
}

public class HelpCommand : MenuSectionCommandBase
{
    static HelpCommand()
    {
        CommandBase.Ids[typeof(HelpCommand)] = "MainMenu.Help";
    }

    public HelpCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
}
