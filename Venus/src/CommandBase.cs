using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Venus.CommandManager;
using WelreLio.Sys;

namespace Venus;

/// <summary>
/// Base of every command shown in menus, toolbars and keyboard maps. Each concrete type registers
/// its id in <see cref="Ids"/> from its static constructor; the virtual members give the state that
/// menus and toolbars show.
/// </summary>
public abstract class CommandBase
{
    /// <summary>
    /// Command id per concrete type, filled by the types' static constructors or their RegisterCommandAttribute.
    /// </summary>
    public static readonly ConcurrentDictionary<Type, string> Ids = new();

    /// <summary>
    /// Runs the type's static constructor first, so its id is registered before it is looked up.
    /// Null when the type registers no id.
    /// </summary>
    public static string GetId(Type type)
    {
        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        RegisterCommandAttribute.Register(type);
        return Ids.TryGetValue(type, out var id) ? id : null;
    }

    /// <summary>
    /// May be null (the demo and previewer commands pass none); the service shortcuts are then null.
    /// </summary>
    protected CommandBase(InteractionManager interactionManager)
    {
        this.BaseInteractionManager = interactionManager;
    }

    protected InteractionManager BaseInteractionManager { get; }

    public string Id => GetId(this.GetType());

    protected ILocalizer Localizer => this.BaseInteractionManager?.Localizer;
    protected IJSRuntime JSRuntime => this.BaseInteractionManager?.JSRuntime;
    protected VenusSession VenusSession => this.BaseInteractionManager?.VenusSession;
    protected NavigationManager NavigationManager => this.BaseInteractionManager?.NavigationManager;
    protected IServiceProvider ServiceProvider => this.BaseInteractionManager?.ServiceProvider;
    protected VenusJS VenusJS => this.BaseInteractionManager?.VenusJS;
    protected bool ShowAlternateCommands => this.BaseInteractionManager?.ShowAlternateCommands ?? false;

    /// <summary>
    /// Localization key of the title; "Commands." + Id unless a command names another.
    /// </summary>
    public virtual string LocalizationId => "Commands." + this.Id;

    /// <summary>
    /// Key used for the label in the keyboard shortcuts map.
    /// </summary>
    public virtual string LocalizationIdForKeyboardMap => this.LocalizationId;

    public virtual bool IsKeyboardBindable => true;
    public virtual bool IsAllowedOnToolbar => true;
    public virtual bool IsSearchable => true;
    public virtual bool IsReconfigurable => true;
    /// <summary>
    /// Whether a held-down key may run the command again.
    /// </summary>
    public virtual bool AllowKeyboardRepeat => false;

    public virtual bool CanExecute() => true;
    public virtual bool IsVisible() => true;
    public virtual bool IsVisibleForToolbar() => this.IsVisible();
    public virtual bool IsChecked() => false;
    /// <summary>
    /// True when the command shows its alternative form (modifier key held).
    /// </summary>
    public virtual bool IsAlternativeShowing() => false;

    public virtual string Title() => this.Localizer?[this.LocalizationId] ?? this.Id;
    public virtual string ToolTip() => this.Title();

    /// <summary>
    /// Font Awesome icon name; by default the icon registered for this id in the IconProvider.
    /// </summary>
    public virtual string FAIcon() =>
        (this.ServiceProvider?.GetService(typeof(Services.IconProvider)) as Services.IconProvider)?.GetIcon(this.Id) ?? string.Empty;

    /// <summary>
    /// Id of a render fragment a toolbar shows instead of a plain button; null for a button.
    /// </summary>
    public virtual string GetToolbarRenderFragmentId() => null;

    protected virtual void Execute()
    {
    }

    /// <summary>
    /// Runs Execute only when the command can execute; a key repeat runs it only if the command
    /// allows repeats. Returns whether it ran.
    /// </summary>
    public bool VerifyAndExecute(bool isRepeat = false)
    {
        if (isRepeat && !this.AllowKeyboardRepeat)
            return false;
        if (!this.CanExecute())
            return false;
        this.Execute();
        return true;
    }
}
