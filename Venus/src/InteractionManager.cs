/*
 * Bundles the services an interaction needs. They are passed in once through the constructor and
 * exposed as read-only properties, so subclasses and callers reach localization, JS interop, the
 * session, navigation, the command hub and the service provider from one object.
 */
using WelreLio.Sys;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Venus.CommandManager;

namespace Venus;

public abstract class InteractionManager
{
    protected InteractionManager(ILocalizer localizer, IJSRuntime jsRuntime, VenusSession venusSession, 
        NavigationManager navigationManager, IServiceProvider serviceProvider, VenusJS venusJs,
        CommandStatusHub commandStatusHub)
    {
        Localizer = localizer;
        JSRuntime = jsRuntime;
        VenusSession = venusSession;
        NavigationManager = navigationManager;
        ServiceProvider = serviceProvider;
        VenusJS = venusJs;
        CommandStatusHub = commandStatusHub;
    }
    
    public ILocalizer Localizer { get; }
    public IJSRuntime JSRuntime { get; }
    public VenusSession VenusSession { get; }
    public NavigationManager NavigationManager { get; }
    public IServiceProvider ServiceProvider { get; }
    public VenusJS VenusJS { get; }
    public CommandStatusHub CommandStatusHub { get; }
    /// <summary>
    /// Reads the hub on every access, so it follows later changes instead of a value fixed at
    /// construction.
    /// </summary>
    public bool ShowAlternateCommands => CommandStatusHub.ShowAlternateCommands;

    /// <summary>
    /// Subclasses override this to supply shortcuts; the default builds a new empty dictionary on
    /// each call.
    /// </summary>
    public virtual Dictionary<string, string> GetCommandShortcuts()
    {
        return new Dictionary<string, string>();
    }
}
