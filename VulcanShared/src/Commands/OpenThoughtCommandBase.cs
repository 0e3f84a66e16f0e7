/*
 * Opens the action thought in a new tab, in a new window or in place inside the app, with the mode
 * chosen by each subclass through OpenThoughtInMode. ExecuteAsync builds the brain route once and
 * uses it for the tab and window modes. App mode builds its own link from the front-end domain and
 * navigates to it.
 */
using VulcanShared.Pages;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Core;

namespace VulcanShared.Commands;

public abstract class OpenThoughtCommandBase : VulcanCommandBaseAsync
{
    protected enum OpenThoughtIn
    {
        NewTab,
        NewWindow,
        App
    }
    
    protected OpenThoughtIn OpenThoughtInMode { get; init; }
    
    protected OpenThoughtCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager) { }
    
    public override bool IsVisible() => IsThoughtAvailable;
    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        // Welrelio route is used for a new tab or window; App mode builds its own link below.
        var url = Utils.GetBrainRoute(BrainContext.BrainId, Thought.Id);
        
        switch (OpenThoughtInMode)
        {
            case OpenThoughtIn.NewTab:
                await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(url, false, false, false));
                break;
            case OpenThoughtIn.NewWindow:
                // On the Deku platform a native window is opened through the resolved window
                // manager, and nothing happens when Resolve returns null. Elsewhere the JavaScript
                // window.open call takes the thought's name as the target window name and asks for
                // a 1920 by 1080 window.
                if (BackendPlatformInfo.IsDeku)
                {
                    var windowManager = InteractionManager.DependencyResolver.Resolve<IWindowManager>();
                    if (windowManager == null) return;
                
                    windowManager.CreateNewWindow
                    (
                        startPath: url
                    );
                }
                else
                {
                    InteractionManager.JSRuntime.InvokeVoidAsync("open", url, Thought.Name, "width=1920,height=1080");
                }
                break;
            case OpenThoughtIn.App:
                var domain = Utils.GetDomain(InteractionManager.CloudConfiguration.FrontEndBaseUrl);
                
                var relativeUrl = BrainContext.MakeBrainThoughtLinkURL(ActionItem.BrainId, ActionItem.Id, domain);
                InteractionManager.NavigationManager.NavigateTo(relativeUrl);
                break;
        }
    }
}
