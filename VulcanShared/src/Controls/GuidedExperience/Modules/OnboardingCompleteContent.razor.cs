/*
 * Runs the last onboarding step as a three-screen component. Screen 1 celebrates and offers to
 * keep or delete the tutorial thoughts the Runner tracked. Choosing delete when there are such
 * thoughts opens screen 2 to confirm. After that, logged-in users reach screen 3, and everyone
 * else finishes the run. On screen 3 an AI generator builds thoughts from a typed topic and
 * reports progress through events marshalled onto the renderer. While generation runs, a
 * ThoughtsCreated subscription records new ids into a locked set so a retry can delete them, and
 * Dispose removes that subscription and cancels generation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using VulcanShared.Control;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using WelreLio.Client.AI;
using WelreLio.Core.GuidedExperience;
using Venus;

namespace VulcanShared.Controls.GuidedExperience.Modules;

public partial class OnboardingCompleteContent : ComponentBase, IDisposable
{
	/// <summary>
	/// The Context's service provider supplies BrainPageLocator, and every brain operation here
	/// returns quietly when the locator or its current BrainContext is null.
	/// </summary>
	[Parameter] public GuidedExperienceContext Context { get; set; } = null!;
	[Inject] private VulcanJS VulcanJS { get; set; } = null!;
	[Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
	[Inject] private IJSRuntime JSRuntime { get; set; } = null!;
	[Inject] private WelreLio.Client.AI.Tooling.BrainToolRegistry ToolRegistry { get; set; } = null!;
	[Inject] private WelreLio.Core.AI.Providers.IAiModelProviderFactory AiModelProviderFactory { get; set; } = null!;
	[Inject] private WelreLio.Sys.ILocalizer Localizer { get; set; } = null!;
	[Inject] private GuidedModuleRunner Runner { get; set; } = null!;
	[Inject] private VenusSession VenusSession { get; set; } = null!;

	private bool _isProcessing;
	private int _pendingDeleteCount;
	// Screen state: 1 = celebration + keep-or-delete, 2 = delete confirmation, 3 = AI starter prompt
	private int _currentScreen = 1;
	/// <summary>
	/// Defaults to true, so Done goes straight on unless the user opted to delete.
	/// </summary>
	private bool _keepContent = true;

	// AI Starter state
	private string _aiTopicInput = "";
	private bool _isGenerating;
	/// <summary>
	/// Set by the completion event so the catch block can ignore exceptions that arrive after a
	/// successful run.
	/// </summary>
	private bool _generationDone;
	private int _totalThoughtsCreated;
	private int _totalLinksCreated;
	private string? _generationError;
	private List<string> _createdThoughtNames = new();
	private System.Threading.CancellationTokenSource? _generationCts;
	private WelreLio.Client.BrainContext? _aiTrackedBrainContext;
	/// <summary>
	/// HandleAiThoughtsCreated writes the id set directly rather than through InvokeAsync, so every
	/// read and write of that set takes this lock.
	/// </summary>
	private readonly object _aiCreatedLock = new();
	private readonly HashSet<Guid> _aiCreatedThoughtIds = new();

	private readonly string[] _suggestionKeys = new[] { "Suggestion1", "Suggestion2", "Suggestion3", "Suggestion4" };

	private async Task HandleDoneAsync()
	{
		// Keeping content, or finding nothing deletable, skips the confirmation screen entirely.
		if (!_keepContent)
		{
			_pendingDeleteCount = GetTrackedDeletableThoughtIds().Count;
			if (_pendingDeleteCount > 0)
			{
				// Swap to Screen 2 (delete confirmation) instead of proceeding immediately
				_currentScreen = 2;
				StateHasChanged();
				return;
			}
		}

		await ProceedToAiStarterAsync();
	}

	private async Task HandleConfirmDeleteAsync()
	{
		// The busy flag is rendered before the delete starts and cleared before moving on.
		_isProcessing = true;
		StateHasChanged();
		await DeleteTrackedTutorialThoughtsAsync();
		_isProcessing = false;
		await ProceedToAiStarterAsync();
	}

	private void HandleConfirmBack()
	{
		_currentScreen = 1;
	}

	private async Task ProceedToAiStarterAsync()
	{
		// Anonymous users never see screen 3; the run completes here.
		if (!ClientInfo.IsLoggedIn)
		{
			await Runner.CompleteAsync();
			return;
		}

		_currentScreen = 3;
		StateHasChanged();
	}

	private async Task HandleBackAsync()
	{
		await Runner.PreviousAsync();
	}

	private async Task HandleCelebrateAgainAsync()
	{
		await VulcanJS.GuidedExperienceInvokeVoidAsync("fireConfetti");
	}

	private void GoBackToScreen1()
	{
		_currentScreen = 1;
	}

	private async Task HandleGenerateAsync()
	{
		// A blank or whitespace topic is ignored without touching any state.
		if (string.IsNullOrWhiteSpace(_aiTopicInput)) return;

		_isGenerating = true;
		_generationError = null;
		_createdThoughtNames.Clear();
		_totalThoughtsCreated = 0;
		_totalLinksCreated = 0;
		StateHasChanged();

		var context = Context?.ServiceProvider?.GetService<BrainPageLocator>()?.Current?.BrainContext;

		if (context == null)
		{
			_generationError = Localizer["OnboardingModule.AiStarter.ErrorGeneric"];
			_isGenerating = false;
			StateHasChanged();
			return;
		}

		// Guid.Empty means there is no home thought, and activation is then skipped.
		var homeThoughtId = context.BrainGraph?.Brain?.HomeThoughtId ?? Guid.Empty;

		if (homeThoughtId != Guid.Empty)
		{
			await context.ActivateThoughtAsync(homeThoughtId);
		}

		// Attaching clears ids from any previous run, so the set holds only thoughts created from
		// here on.
		AttachAiThoughtTracking(context);

		_generationCts?.Cancel();
		_generationCts = new System.Threading.CancellationTokenSource();

		try
		{
			var generator = new WelreLio.Client.AI.OnboardingBrainGenerator(AiModelProviderFactory, ToolRegistry);

			// Each event is routed through InvokeAsync so HandleGeneratorEvent runs where
			// StateHasChanged is allowed.
			await generator.GenerateAsync(
				_aiTopicInput,
				context,
				evt => InvokeAsync(() => HandleGeneratorEvent(evt)),
				_generationCts.Token);
		}
		catch (Exception)
		{
			if (!_generationDone)
			{
				_generationError = Localizer["OnboardingModule.AiStarter.ErrorGeneric"];
				_isGenerating = false;
				await InvokeAsync(StateHasChanged);
			}
		}
		finally
		{
			// Detaching stops recording, but the collected ids stay in the set for RetryGeneration
			// to delete.
			DetachAiThoughtTracking();
		}
	}

	private async Task HandleGeneratorEvent(OnboardingGeneratorEvent evt)
	{
		switch (evt)
		{
			case ThoughtCreatedEvent tce:
				_createdThoughtNames.Add(tce.ThoughtName);
				// The thought total comes from the event, while links are counted locally; the
				// completion event overwrites both with its own totals.
				_totalThoughtsCreated = tce.TotalThoughtsCreated;
				StateHasChanged();
				await ScrollThoughtListToBottom();
				break;
			case LinkCreatedEvent lce:
				_totalLinksCreated++;
				break;
			case GenerationCompleteEvent gce:
				_isGenerating = false;
				_generationDone = true;
				_totalThoughtsCreated = gce.TotalThoughts;
				_totalLinksCreated = gce.TotalLinks;
				StateHasChanged();
				break;
			case GenerationErrorEvent gee:
				_generationError = gee.ErrorMessage;
				_isGenerating = false;
				StateHasChanged();
				break;
		}
	}

	private async Task ScrollThoughtListToBottom()
	{
		try
		{
			// Scrolls the element marked data-thought-list to its bottom, and any JS failure is
			// ignored.
			await JSRuntime.InvokeVoidAsync("eval",
				"let el = document.querySelector('[data-thought-list]'); if(el) el.scrollTop = el.scrollHeight;");
		}
		catch { }
	}

	private async Task RetryGeneration()
	{
		_generationError = null;
		_generationDone = false;
		_createdThoughtNames.Clear();
		_totalThoughtsCreated = 0;
		_totalLinksCreated = 0;
		StateHasChanged();
		// The cleared UI is rendered first, then thoughts from the earlier attempt are deleted;
		// starting a new generation is left to the user.
		await DeleteAiGeneratedThoughtsAsync();
	}

	private async Task DeleteAiGeneratedThoughtsAsync()
	{
		var context = Context?.ServiceProvider?.GetService<BrainPageLocator>()?.Current?.BrainContext;

		if (context == null) return;

		var homeThoughtId = context.BrainGraph?.Brain?.HomeThoughtId ?? Guid.Empty;

		List<Guid> trackedIds;
		lock (_aiCreatedLock)
		{
			// Empty and home ids are excluded, so the home thought is never deleted.
			trackedIds = _aiCreatedThoughtIds.Where(id => id != Guid.Empty && id != homeThoughtId).Distinct().ToList();
		}

		// No tracked thoughts → nothing to delete; avoids collapsing/re-rendering the tree.
		if (trackedIds.Count == 0) return;

		if (homeThoughtId != Guid.Empty)
		{
			await context.ActivateThoughtAsync(homeThoughtId);
			// A fixed 300 ms pause follows activating the home thought, before deletion.
			await Task.Delay(300);
		}

		try
		{
			await context.DeleteThoughtsAsync(trackedIds);

			lock (_aiCreatedLock)
			{
				// Ids leave the local set and the Runner's list only after a successful delete; on
				// failure both keep them, so a later retry can try again.
				_aiCreatedThoughtIds.ExceptWith(trackedIds);
			}

			Runner.ForgetTrackedThoughts(trackedIds);
		}
		catch
		{
			// Best effort.
		}
	}

	private void AttachAiThoughtTracking(WelreLio.Client.BrainContext brainContext)
	{
		DetachAiThoughtTracking();
		lock (_aiCreatedLock)
		{
			_aiCreatedThoughtIds.Clear();
		}
		brainContext.ThoughtsCreated += HandleAiThoughtsCreated;
		_aiTrackedBrainContext = brainContext;
	}

	private void DetachAiThoughtTracking()
	{
		if (_aiTrackedBrainContext != null)
		{
			_aiTrackedBrainContext.ThoughtsCreated -= HandleAiThoughtsCreated;
		}
		_aiTrackedBrainContext = null;
	}

	private void HandleAiThoughtsCreated(object? sender, WelreLio.Client.ThoughtsCreatedEventArgs e)
	{
		// Null event args or a null id list are ignored.
		if (e?.ThoughtIds == null) return;
		lock (_aiCreatedLock)
		{
			foreach (var id in e.ThoughtIds)
			{
				_aiCreatedThoughtIds.Add(id);
			}
		}
	}

	private async Task HandleSkipAsync()
	{
		await Runner.CompleteAsync();
	}

	private async Task HandleCompleteAsync()
	{
		await Runner.CompleteAsync();
	}

	private List<Guid> GetTrackedDeletableThoughtIds()
	{
		var context = Context?.ServiceProvider?.GetService<BrainPageLocator>()?.Current?.BrainContext;

		if (context == null)
		{
			return new List<Guid>();
		}

		var homeThoughtId = context.BrainGraph?.Brain?.HomeThoughtId ?? Guid.Empty;

		// Example: tracked [A, B, A, H, Empty] with home H gives [A, B], so the confirmation shows
		// a count of 2.
		return Runner.CreatedThoughtIds
			.Where(id => id != Guid.Empty && id != homeThoughtId)
			.Distinct()
			.ToList();
	}

	private async Task DeleteTrackedTutorialThoughtsAsync()
	{
		var context = Context?.ServiceProvider?.GetService<BrainPageLocator>()?.Current?.BrainContext;

		if (context == null)
		{
			return;
		}

		var homeThoughtId = context.BrainGraph?.Brain?.HomeThoughtId ?? Guid.Empty;
		var thoughtIds = GetTrackedDeletableThoughtIds();

		if (thoughtIds.Count == 0)
		{
			return;
		}

		if (homeThoughtId != Guid.Empty)
		{
			await context.ActivateThoughtAsync(homeThoughtId);
			await Task.Delay(300);
		}

		try
		{
			// If the delete throws, the Runner keeps the ids and the exception is swallowed, so
			// HandleConfirmDeleteAsync still moves on to the AI starter.
			await context.DeleteThoughtsAsync(thoughtIds);
			Runner.ForgetTrackedThoughts(thoughtIds);
		}
		catch
		{
			// Best effort: completion should still proceed even if cleanup has to stop midway.
		}
	}

	/// <summary>
	/// Unsubscribing stops welrelio context from calling back into a disposed component.
	/// </summary>
	public void Dispose()
	{
		DetachAiThoughtTracking();
		// Cancelling stops any generation still in flight before the token source is disposed.
		_generationCts?.Cancel();
		_generationCts?.Dispose();
	}
}
