/*
 * Hosts the brain box view for the signed-in user, cascading itself to descendants and holding the
 * brain context they render from. InitializeAsync subscribes to account changes and loads a
 * context for the current user id. Until that context exists a loading control is shown; once it
 * does, a page container renders two toolbars and the brain box control. On an account change the
 * old context is disposed and replaced, and Dispose removes the subscription and releases the
 * context.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using Vulcan.Model;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Core;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Controls.Toolbars;

namespace VulcanShared.Pages;

public class BrainBoxPage : VenusComponentBase, IDisposable, IPageContext
{
    #region Inject

    [Inject] MetaBrainManager MetaBrainManager { get; set; }
    [Inject] EventBus EventBus { get; set; }
    [Inject] VenusSession VenusSession { get; set; }
    [Inject] NavigationManager NavigationManager { get; set; }
    [Inject] VulcanClientInfo ClientInfo { get; set; }

    #endregion

    #region Parameters

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    [Parameter]
    public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    #endregion

    #region Properties

    /// <summary>
    /// The real page is gated on a loaded context; null means not loaded yet, a reload in progress
    /// or an empty user id.
    /// </summary>
    private bool IsReadyToRender { get { return _brainContext != null; } }

    #endregion

    #region Fields/Events

    private BrainBoxControl _brainBoxControl;
    private BrainContext _brainContext; // Context for the MetaBrain

    #endregion

    #region Interaction Context

    /// <summary>
    /// Both dialog accessors return null when no interaction context cascades in.
    /// </summary>
    public GeneralBrainDialogs GeneralBrainDialogs { get { return InteractionContext?.GeneralBrainDialogs; } }
    public ActiveBrainDialogs ActiveBrainDialogs { get { return InteractionContext?.ActiveBrainDialogs; } }
    /// <summary>
    /// Null until the page container has rendered and its reference has been captured.
    /// </summary>
    public PageContainer PageContainer => _pageContainer;

    private PageContainer _pageContainer;
    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no account nothing renders, not even the loading control.
        if (ClientInfo.Account == null)
            return;

        builder.OpenComponent<CascadingValue<BrainBoxPage>>(0);
        builder.AddComponentParameter(1, "Value", this);
        // IsFixed makes descendants receive this page once without change notifications; they read
        // its current state through the reference.
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildPageContent);
        builder.CloseComponent();
    }

    private void BuildPageContent(RenderTreeBuilder builder)
    {
        if (!IsReadyToRender)
        {
            builder.OpenComponent<LoadingControl>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageContainer>(1);
        builder.AddComponentParameter(2, "ToolbarFragment", (RenderFragment)BuildToolbars);
        builder.AddComponentParameter(3, "PageFragment", (RenderFragment)BuildBrainBox);
        builder.AddComponentReferenceCapture(4, component => _pageContainer = (PageContainer)component);
        builder.CloseComponent();
    }

    private void BuildToolbars(RenderTreeBuilder builder)
    {
        // Both toolbars are rendered, and their CSS classes show the full toolbar from the sm
        // breakpoint up and the compact one below it.
        AddToolbar<BrainBoxToolbar>(builder, 0, "hidden sm:block");
        AddToolbar<BrainBoxToolbarCompact>(builder, 1, "sm:hidden");
    }

    private void AddToolbar<TToolbar>(RenderTreeBuilder builder, int sequence, string cssClass) where TToolbar : IComponent
    {
        // The region lets both toolbar calls reuse inner sequence numbers 0 to 4.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenComponent<TToolbar>(2);
        builder.AddComponentParameter(3, "BrainBoxPage", this);
        builder.AddComponentParameter(4, "BrainContext", _brainContext);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildBrainBox(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrainBoxControl>(0);
        builder.AddComponentParameter(1, "IsStandalone", true);
        builder.AddComponentReferenceCapture(2, component => _brainBoxControl = (BrainBoxControl)component);
        builder.CloseComponent();
    }

    #endregion

    #region Lifecycle functions

    protected override async Task InitializeAsync()
    {
        // The subscription is keyed by client id and handler, and Dispose unsubscribes with the
        // same pair.
        EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);

        // An empty user id leaves the context null, so the page stays on the loading control.
        if (ClientInfo.UserId != Guid.Empty)
            _brainContext = await MetaBrainManager.GetMetaBrainContextAsync(ClientInfo.UserId);

    }
    protected override void OnAfterRender(bool firstRender)
    {
        // Runs after every render, not only the first, checking login against the navigation
        // manager and session.
        ClientInfo.VerifyLoggedIn(NavigationManager, VenusSession);
    }
    #endregion

    #region Event Handlers
    private async Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e)
    {
        // The old context is disposed and cleared first, so this re-render shows the loading
        // control while the new one is fetched.
        _brainContext?.Dispose();
        _brainContext = null;
        await InvokeAsync(StateHasChanged);

        // The new context is assigned here, and the page re-renders to show it.
        if (ClientInfo.UserId != Guid.Empty)
            _brainContext = await MetaBrainManager.GetMetaBrainContextAsync(ClientInfo.UserId);
        // This second re-render shows the new context, or keeps the loading control if the new
        // user id is empty.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Handles search results from the header control.
    /// Passes results to BrainBoxControl for filtering.
    /// </summary>
    public void SearchResultsHandler(object sender, WelreLio.Search.DisplaySearchResultsEventArgs e)
    {
        // Does nothing until the brain box control has rendered and its reference has been
        // captured.
        _brainBoxControl?.FilterAttachmentsBySearchHandler(this, e);
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Cleans up event subscriptions and welrelio context when the component is disposed.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribing stops account changes from loading a context into a disposed page; the
        // context is then disposed and cleared.
        EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
        _brainContext?.Dispose();
        _brainContext = null;
    }

    #endregion
}
