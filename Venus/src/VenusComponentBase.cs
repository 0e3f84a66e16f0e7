/*
 * Routes the Blazor initialization hooks into Initialize and InitializeAsync for subclasses to
 * override. Each sealed hook sets its flag before calling, so a repeat call does nothing and a
 * throwing initializer is not rerun.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Sys;

namespace Venus;

/// <summary>
/// Base class for Venus components that makes sure initialization runs only once.
/// </summary>
public abstract class VenusComponentBase : ComponentBase
{
    private bool _isInitializeStarted = false;
    private bool _isInitializeAsyncStarted = false;
    
    protected sealed override void OnInitialized()
    {
        if (_isInitializeStarted)
        {
            return;
        }

        _isInitializeStarted = true;
        
        Initialize();
    }

    protected sealed override async Task OnInitializedAsync()
    {
        if (_isInitializeAsyncStarted)
        {
            return;
        }

        _isInitializeAsyncStarted = true;
        
        await InitializeAsync();
    }

    /// <summary>
    /// Requests a render, then awaits an empty callback through InvokeAsync, so the caller resumes
    /// after the component's dispatcher has run that callback.
    /// </summary>
    protected async Task ForceRenderAsync()
    {
        StateHasChanged();
        await InvokeAsync(() => { });
    }

    protected virtual void Initialize()
    {
    }

    protected virtual Task InitializeAsync()
    {
        return Task.CompletedTask;
    }
}
