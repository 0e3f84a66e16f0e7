using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;

namespace VulcanShared.GuidedExperience;

/// <summary>
/// Runs one guided module at a time: enters its steps in order (skipping steps whose IsVisible
/// says no), advances when the step's AutoAdvanceOnEvent is notified, and records progress so a
/// module can be resumed. Events notified with an argument leave it in Context.Data under the
/// event name, where the modules' OnEnter / OnExit hooks read it.
/// </summary>
public class GuidedModuleRunner
{
    private const string ThoughtCreatedEvent = "plex-thought-created";

    private readonly GuidedModuleRegistry _registry;
    private readonly GuidedExperienceProgressTracker _tracker;
    private readonly IServiceProvider _serviceProvider;
    private readonly HashSet<Guid> _createdThoughtIds = new();
    private int _stepIndex = -1;

    public GuidedModuleRunner(GuidedModuleRegistry registry, GuidedExperienceProgressTracker tracker, IServiceProvider serviceProvider)
    {
        _registry = registry;
        _tracker = tracker;
        _serviceProvider = serviceProvider;
    }

    public event EventHandler? StateChanged;

    /// <summary>True when there is any guided module to offer.</summary>
    public bool IsAvailable => _registry.GetRegisteredModuleIds().Count > 0;

    public GuidedModule? CurrentModule { get; private set; }

    public GuidedStep? CurrentStep => CurrentModule != null && _stepIndex >= 0 && _stepIndex < CurrentModule.Steps.Count ? CurrentModule.Steps[_stepIndex] : null;

    public GuidedExperienceContext? Context { get; private set; }

    /// <summary>Thoughts created in the plex while a module ran, so the module can offer to remove them.</summary>
    public IReadOnlyCollection<Guid> CreatedThoughtIds => _createdThoughtIds;

    public void ForgetTrackedThoughts(IEnumerable<Guid> thoughtIds) => _createdThoughtIds.ExceptWith(thoughtIds);

    /// <summary>Starts the module from its first step.</summary>
    public Task StartModuleAsync(string moduleId, Guid userId)
    {
        _tracker.ClearModuleDismissed(moduleId);
        return RunAsync(moduleId, userId, startStepId: null);
    }

    /// <summary>Starts the module at the step its saved progress points to (else its first step).</summary>
    public Task ResumeModuleAsync(string moduleId, Guid userId)
    {
        return RunAsync(moduleId, userId, _tracker.GetModuleProgress(moduleId)?.CurrentStepId);
    }

    /// <summary>
    /// On arriving at a page: resumes the module whose saved step waits for that page (the
    /// tutorials panel and Getting Started save the step and navigate there instead of starting).
    /// </summary>
    public async Task ResumeModuleWaitingForRouteAsync(string route, Guid userId)
    {
        if (CurrentModule != null)
            return;
        foreach (var moduleId in _registry.GetRegisteredModuleIds())
        {
            var progress = _tracker.GetModuleProgress(moduleId);
            if (progress?.CurrentStepId == null || progress.IsCompleted || progress.IsDismissed)
                continue;
            var step = _registry.GetModule(moduleId, _serviceProvider).Steps.FirstOrDefault(s => s.Id == progress.CurrentStepId);
            if (step?.RequiredRoute != null && string.Equals(step.RequiredRoute.TrimEnd('/'), route.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                await ResumeModuleAsync(moduleId, userId);
                return;
            }
        }
    }

    private async Task RunAsync(string moduleId, Guid userId, string? startStepId)
    {
        CurrentModule = _registry.GetModule(moduleId, _serviceProvider);
        Context = new GuidedExperienceContext { ServiceProvider = _serviceProvider, UserId = userId };
        _createdThoughtIds.Clear();
        var startIndex = startStepId == null ? -1 : CurrentModule.Steps.FindIndex(s => s.Id == startStepId);
        // A saved step that is hidden now (the sign-in prompt once signed in) gives way to the next shown one.
        await EnterStepAsync(startIndex >= 0 && IsVisible(CurrentModule.Steps[startIndex]) ? startIndex : NextVisibleIndex(startIndex));
    }

    /// <summary>Goes on to the next visible step; past the last one the module is complete.</summary>
    public async Task NextAsync()
    {
        var step = CurrentStep;
        if (step == null || Context == null || (step.CanAdvance != null && !step.CanAdvance(Context)))
            return;
        await ExitStepAsync(step);
        _tracker.MarkStepCompleted(CurrentModule!.Id, step.Id);
        await EnterStepAsync(NextVisibleIndex(_stepIndex));
    }

    public async Task PreviousAsync()
    {
        var step = CurrentStep;
        if (step == null || !step.AllowBack)
            return;
        var index = _stepIndex - 1;
        while (index >= 0 && !IsVisible(CurrentModule!.Steps[index]))
            index--;
        if (index < 0)
            return;
        await ExitStepAsync(step);
        await EnterStepAsync(index);
    }

    /// <summary>
    /// Skips the current step: to the step its SkipToStepId names, else the rest of the module.
    /// </summary>
    public async Task SkipAsync()
    {
        var step = CurrentStep;
        var target = step?.SkipToStepId == null ? -1 : CurrentModule!.Steps.FindIndex(s => s.Id == step.SkipToStepId);
        if (target < 0)
        {
            await CompleteAsync();
            return;
        }
        await ExitStepAsync(step!);
        await EnterStepAsync(target);
    }

    /// <summary>Marks the module completed and stops running it.</summary>
    public async Task CompleteAsync()
    {
        if (CurrentModule == null)
            return;
        if (CurrentStep is { } step)
            await ExitStepAsync(step);
        _tracker.MarkModuleCompleted(CurrentModule.Id, CurrentModule.Version);
        Stop();
    }

    /// <summary>
    /// Tells the running module that something happened in the app; a step waiting for this event
    /// advances.
    /// </summary>
    public void NotifyEvent(string eventName, object? argument = null)
    {
        if (Context == null)
            return;
        if (argument != null)
            Context.Data[eventName] = argument;
        if (eventName == ThoughtCreatedEvent && argument is Guid thoughtId)
            _createdThoughtIds.Add(thoughtId);
        if (CurrentStep?.AutoAdvanceOnEvent == eventName)
            NextAsync().EnableExceptionLogging();
    }

    private bool IsVisible(GuidedStep step) => step.IsVisible == null || Context == null || step.IsVisible(Context);

    private int NextVisibleIndex(int index)
    {
        index++;
        while (CurrentModule != null && index < CurrentModule.Steps.Count && !IsVisible(CurrentModule.Steps[index]))
            index++;
        return index;
    }

    private async Task EnterStepAsync(int index)
    {
        if (CurrentModule == null || index >= CurrentModule.Steps.Count)
        {
            await CompleteAsync();
            return;
        }
        _stepIndex = index;
        var step = CurrentModule.Steps[index];
        _tracker.UpdateCurrentStep(CurrentModule.Id, step.Id, Context!.UserId);
        if (step.OnEnter != null)
            await step.OnEnter(Context);
        StateChanged?.Invoke(this, EventArgs.Empty);
        // An informative step goes on by itself once shown.
        if (step.AutoAdvance)
            await NextAsync();
    }

    private async Task ExitStepAsync(GuidedStep step)
    {
        if (step.OnExit != null && Context != null)
            await step.OnExit(Context);
    }

    private void Stop()
    {
        CurrentModule = null;
        Context = null;
        _stepIndex = -1;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
