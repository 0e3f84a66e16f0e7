using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;
using VulcanShared.GuidedExperience;

namespace VulcanShared.Controls.GuidedExperience;

/// <summary>
/// Shows the step the GuidedModuleRunner is on: a card with the step's title and text (or its
/// custom content component) and Back / Skip / Continue. Renders nothing while no module runs.
/// On each page the app goes to, a module whose saved step waits for that page resumes.
/// </summary>
public class GuidedExperienceHost : ComponentBase, IDisposable
{
    [Inject] private GuidedModuleRunner Runner { get; set; } = default!;
    [Inject] private ILocalizer Localizer { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private VulcanShared.Model.VulcanClientInfo ClientInfo { get; set; } = default!;

    protected override void OnInitialized()
    {
        Runner.StateChanged += HandleStateChanged;
        NavigationManager.LocationChanged += HandleLocationChanged;
    }

    private void HandleLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e) =>
        InvokeAsync(() => Runner.ResumeModuleWaitingForRouteAsync(new Uri(e.Location).AbsolutePath, ClientInfo.UserId)).EnableExceptionLogging();

    private void HandleStateChanged(object? sender, EventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var step = Runner.CurrentStep;
        if (step == null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", step.Type == GuidedStepType.Dialog
            ? "fixed inset-0 flex items-center justify-center pointer-events-none"
            : "fixed bottom-4 right-4 pointer-events-none");
        builder.AddAttribute(2, "style", "z-index: 90;");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "popup-window pointer-events-auto flex flex-col gap-3 p-4 max-w-md");
        builder.AddAttribute(5, "id", "guided-step-" + step.Id);

        if (!step.HideDialogChrome && !string.IsNullOrEmpty(step.TitleKey))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "font-bold text-vapp-text-primary");
            builder.AddContent(8, Localizer[step.TitleKey]);
            builder.CloseElement();
        }

        if (step.CustomContentComponent != null)
        {
            builder.OpenComponent<DynamicComponent>(9);
            builder.AddComponentParameter(10, "Type", step.CustomContentComponent);
            builder.AddComponentParameter(11, "Parameters", new Dictionary<string, object> { ["Context"] = Runner.Context });
            builder.CloseComponent();
        }
        else if (!string.IsNullOrEmpty(step.ContentKey))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "text-sm text-vapp-text-primary");
            builder.AddContent(14, Localizer[step.ContentKey]);
            builder.CloseElement();
        }

        if (!step.HideDialogChrome)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "flex flex-row gap-2 justify-end");
            if (step.AllowSkip)
            {
                AddButton(builder, 17, Localizer["GuidedExperience.Skip"], Runner.SkipAsync);
            }
            if (step.AllowBack)
            {
                AddButton(builder, 18, Localizer["GuidedExperience.Back"], Runner.PreviousAsync);
            }
            // Steps that advance by themselves (on a timer or an app event) have no Continue button.
            if (!step.AutoAdvance && string.IsNullOrEmpty(step.AutoAdvanceOnEvent))
            {
                AddButton(builder, 19, Localizer["GuidedExperience.Continue"], Runner.NextAsync);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string label, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn-quiet text-sm");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, onClick));
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    public void Dispose()
    {
        Runner.StateChanged -= HandleStateChanged;
        NavigationManager.LocationChanged -= HandleLocationChanged;
    }
}
