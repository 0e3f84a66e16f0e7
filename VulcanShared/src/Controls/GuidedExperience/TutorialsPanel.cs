/*
 * Renders a Blazor side panel that lists each registered guided module as a card showing its
 * progress and a start, resume, replay or restart action. OnInitialized subscribes to the runner's
 * StateChanged event and the client's LanguageChanged event, reports the "tutorials-panel-shown"
 * event, and fills the _modules list from the registry and the progress tracker. BuildRenderTree
 * works only from that list: it derives each card's status, step count and percentage, and a
 * header total from _completedCount. Button clicks go to HandleActionAsync, which either navigates
 * through the cascaded interaction context or asks the runner to start or resume the module.
 * Dispose removes both event subscriptions.
 */
namespace VulcanShared.Controls.GuidedExperience;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core.GuidedExperience;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;

public class TutorialsPanel : ComponentBase, IDisposable
{
	/// <summary>
	/// Supplied by an ancestor component. When it is null, NavigateToRouteInNewTab does nothing, so
	/// any click that needs a route change has no effect.
	/// </summary>
	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	[Inject]
	private NavigationManager NavigationManager { get; set; }

	[Inject]
	private IServiceProvider ServiceProvider { get; set; }

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; }

	[Inject]
	private GuidedModuleRunner Runner { get; set; }

	[Inject]
	private GuidedExperienceProgressTracker ProgressTracker { get; set; }

	[Inject]
	private GuidedModuleRegistry Registry { get; set; }

	[Inject]
	private WelreLio.Sys.ILocalizer Localizer { get; set; }

	/// <summary>
	/// Pairs a module definition with its tracked progress. Progress may be null, which GetStatus
	/// and the rendering treat as not started.
	/// </summary>
	private class ModuleViewModel
	{
		public GuidedModule Module { get; set; }
		public GuidedModuleProgress Progress { get; set; }
	}

	/// <summary>
	/// Derived only from progress by GetStatus. It picks the card styling and tells
	/// HandleActionAsync which branch to take.
	/// </summary>
	private enum ModuleStatus
	{
		NotStarted = 0,
		InProgress = 1,
		Completed = 2,
	}

	/// <summary>
	/// Cleared and rebuilt as a whole by RefreshModuleData. Rendering only reads it.
	/// </summary>
	private List<ModuleViewModel> _modules = new List<ModuleViewModel>();

	/// <summary>
	/// Recomputed in the same pass as _modules, so the header's "completed/total" figures always
	/// describe the same snapshot.
	/// </summary>
	private int _completedCount = 0;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "h-full flex flex-col border-t border-l border-vapp-border bg-vapp-surface-2");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "px-5 pt-5 pb-3");
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "flex items-center gap-2.5 mb-4");
		builder.AddMarkupContent(6, "<div class=\"w-8 h-8 rounded-lg flex items-center justify-center\" style=\"background: linear-gradient(135deg, rgb(var(--vapp-accent-primary) / 0.15), rgb(var(--vapp-accent-primary) / 0.05));\"><i class=\"fas fa-graduation-cap text-sm\" style=\"color: rgb(var(--vapp-accent-primary));\"></i></div>\n");
		builder.OpenElement(7, "h2");
		builder.AddAttribute(8, "class", "text-base font-semibold text-vapp-text-primary tracking-tight");
		builder.AddContent(9, this.Localizer["TutorialsPanel.Title"]);
		builder.CloseElement();
		builder.CloseElement();

		if (this._modules.Count > 0)
		{
			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "mb-1");
			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "flex items-baseline justify-between mb-2");
			builder.AddMarkupContent(14, "<span class=\"text-xs font-medium text-vapp-text-secondary uppercase tracking-wider\">Progress</span>\n");
			builder.OpenElement(15, "span");
			builder.AddAttribute(16, "class", "text-xs font-semibold tabular-nums");
			builder.AddAttribute(17, "style", "color: rgb(var(--vapp-accent-primary));");
			builder.AddContent(18, this._completedCount);
			builder.OpenElement(19, "span");
			builder.AddAttribute(20, "class", "text-vapp-text-dim font-normal");
			builder.AddContent(21, "/");
			builder.AddContent(22, this._modules.Count);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			// The percentage is truncated, not rounded. For example, 2 of 3 completed gives
			// 2/3*100 = 66.67, which the cast turns into 66.
			var overallPct = this._modules.Count > 0 ? (int)((double)this._completedCount / this._modules.Count * 100) : 0;
			builder.OpenElement(23, "div");
			builder.AddAttribute(24, "class", "w-full h-1.5 rounded-full bg-vapp-text-primary/10 overflow-hidden");
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "h-full rounded-full transition-all duration-700 ease-out");
			builder.AddAttribute(27, "style", "width: " + overallPct.ToString() + "%; background: rgb(var(--vapp-accent-primary));");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.OpenElement(28, "div");
		builder.AddAttribute(29, "class", "flex-1 overflow-y-auto px-4 pb-4 space-y-3");
		foreach (var item in this._modules)
		{
			// A completed module counts all its steps. Otherwise the current step counts as done:
			// with steps A, B, C and current step B, FindIndex returns 1, so completedSteps is 2
			// and pct is 66. An unknown current id, or an empty one, gives 0.
			var status = this.GetStatus(item.Progress);
			var totalSteps = item.Module.Steps?.Count ?? 0;
			var completedSteps = 0;
			if (status == ModuleStatus.Completed)
				completedSteps = totalSteps;
			else if (!String.IsNullOrEmpty(item.Progress?.CurrentStepId))
			{
				var idx = item.Module.Steps?.FindIndex(s => s.Id == item.Progress.CurrentStepId) ?? -1;
				completedSteps = idx >= 0 ? idx + 1 : 0;
			}
			// A module with no steps, or with null Steps, shows 0% instead of dividing by zero.
			var pct = totalSteps > 0 ? (int)((double)completedSteps / totalSteps * 100) : 0;

			builder.OpenElement(30, "div");
			builder.AddAttribute(31, "class", "group rounded-xl border transition-all duration-200 " +
				(status == ModuleStatus.Completed ? "border-vapp-border bg-vapp-surface-2/60" :
				 status == ModuleStatus.InProgress ? "border-vapp-border-strong bg-vapp-elevated-1" :
				 "border-vapp-border bg-vapp-surface-3 hover:border-vapp-border-strong hover:bg-vapp-elevated-1"));
			builder.OpenElement(32, "div");
			builder.AddAttribute(33, "class", "p-4");

			builder.OpenElement(34, "div");
			builder.AddAttribute(35, "class", "flex items-start gap-3 mb-2.5");
			builder.OpenElement(36, "div");
			builder.AddAttribute(37, "class", "mt-0.5 w-7 h-7 rounded-md flex-shrink-0 flex items-center justify-center " +
				(status == ModuleStatus.Completed ? "bg-vapp-accent-success/15" :
				 status == ModuleStatus.InProgress ? "" :
				 "bg-vapp-text-primary/8"));
			builder.AddAttribute(38, "style", status == ModuleStatus.InProgress ? "background: rgb(var(--vapp-accent-primary) / 0.12);" : "");
			builder.OpenElement(39, "i");
			builder.AddAttribute(40, "class", "fas text-xs " +
				(status == ModuleStatus.Completed ? "fa-check-circle text-vapp-accent-success" :
				 status == ModuleStatus.InProgress ? "fa-play-circle" :
				 "fa-graduation-cap text-vapp-text-dim"));
			builder.AddAttribute(41, "style", status == ModuleStatus.InProgress ? "color: rgb(var(--vapp-accent-primary));" : "");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(42, "div");
			builder.AddAttribute(43, "class", "flex-1 min-w-0");
			builder.OpenElement(44, "h3");
			builder.AddAttribute(45, "class", "text-sm font-semibold text-vapp-text-primary leading-tight mb-0.5");
			// The title and description are looked up through the localizer at render time. This
			// is why a language change needs only a re-render.
			builder.AddContent(46, this.Localizer[item.Module.TitleKey]);
			builder.CloseElement();
			builder.OpenElement(47, "p");
			builder.AddAttribute(48, "class", "text-xs text-vapp-text-dim leading-relaxed line-clamp-2");
			builder.AddContent(49, this.Localizer[item.Module.DescriptionKey]);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(50, "div");
			builder.AddAttribute(51, "class", "flex items-center gap-2.5 mb-3");
			builder.OpenElement(52, "div");
			builder.AddAttribute(53, "class", "flex-1 h-1 rounded-full bg-vapp-text-primary/8 overflow-hidden");
			builder.OpenElement(54, "div");
			builder.AddAttribute(55, "class", "h-full rounded-full transition-all duration-500 ease-out");
			builder.AddAttribute(56, "style", "width: " + pct.ToString() + "%; " +
				(status == ModuleStatus.Completed ? "background: rgb(var(--vapp-accent-success));" : "background: rgb(var(--vapp-accent-primary));"));
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(57, "span");
			builder.AddAttribute(58, "class", "text-xs tabular-nums flex-shrink-0 " +
				(status == ModuleStatus.Completed ? "text-vapp-accent-success" :
				 status == ModuleStatus.InProgress ? "font-medium" :
				 "text-vapp-text-dim"));
			builder.AddAttribute(59, "style", status == ModuleStatus.InProgress ? "color: rgb(var(--vapp-accent-primary));" : "");
			builder.AddContent(60, completedSteps);
			builder.AddContent(61, "/");
			builder.AddContent(62, totalSteps);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(63, "div");
			builder.AddAttribute(64, "class", "flex items-center justify-between");
			builder.OpenElement(65, "div");
			builder.AddAttribute(66, "class", "flex items-center gap-2 text-xs");
			builder.OpenElement(67, "span");
			builder.AddAttribute(68, "class", "font-medium " +
				(status == ModuleStatus.Completed ? "text-vapp-accent-success/80" :
				 status == ModuleStatus.InProgress ? "" :
				 "text-vapp-text-dim"));
			builder.AddAttribute(69, "style", status == ModuleStatus.InProgress ? "color: rgb(var(--vapp-accent-primary) / 0.7);" : "");
			if (status == ModuleStatus.Completed)
			{
				builder.AddMarkupContent(70, "<i class=\"fas fa-check mr-1 text-vapp-accent-success/60\"></i>");
				builder.AddContent(71, this.Localizer["TutorialsPanel.Completed"]);
			}
			else if (status == ModuleStatus.InProgress)
			{
				builder.AddMarkupContent(72, "<i class=\"fas fa-spinner mr-1\" style=\"color: rgb(var(--vapp-accent-primary) / 0.5);\"></i>");
				builder.AddContent(73, this.Localizer["TutorialsPanel.InProgress"]);
			}
			else
			{
				builder.AddContent(74, this.Localizer["TutorialsPanel.NotStarted"]);
			}
			builder.CloseElement();
			// The time estimate and its separator dot appear only for a positive EstimatedMinutes.
			if (item.Module.EstimatedMinutes > 0)
			{
				builder.AddMarkupContent(75, "<span class=\"text-vapp-text-dim\">·</span>\n");
				builder.OpenElement(76, "span");
				builder.AddAttribute(77, "class", "flex items-center gap-0.5 text-vapp-text-dim");
				builder.AddMarkupContent(78, "<i class=\"far fa-clock text-[10px] mr-0.5\"></i>~");
				builder.AddContent(79, item.Module.EstimatedMinutes);
				builder.AddContent(80, " min");
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(81, "div");
			builder.AddAttribute(82, "class", "flex items-center gap-1");
			// Only in-progress cards get Restart. It goes through HandleRestartAsync, which runs
			// the same reset-and-start path as Replay.
			if (status == ModuleStatus.InProgress)
			{
				builder.OpenElement(83, "button");
				builder.AddAttribute(84, "class", "px-2 py-1.5 rounded-lg text-xs font-medium text-vapp-text-dim hover:text-vapp-text-primary transition-colors duration-150");
				// The lambda captures this render's item. The callback is bound to this component,
				// so Blazor re-renders it after the task completes.
				builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.HandleRestartAsync(item.Module.Id)));
				builder.AddMarkupContent(86, "<i class=\"fas fa-arrow-rotate-left mr-1 text-xs\"></i>");
				builder.AddContent(87, this.Localizer["TutorialsPanel.Restart"]);
				builder.CloseElement();
			}
			builder.OpenElement(88, "button");
			builder.AddAttribute(89, "class", "px-3 py-1.5 rounded-lg text-xs font-semibold transition-all duration-150 " +
				(status == ModuleStatus.Completed ? "text-vapp-text-secondary hover:text-vapp-text-primary bg-vapp-text-primary/5 hover:bg-vapp-text-primary/10" :
				 "text-white"));
			builder.AddAttribute(90, "style", status != ModuleStatus.Completed ? "background: rgb(var(--vapp-accent-primary));" : "");
			// The captured status is the one shown when the card was rendered. The click acts on
			// that status even if progress has changed since.
			builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.HandleActionAsync(item.Module.Id, status)));
			if (status == ModuleStatus.Completed)
			{
				builder.AddMarkupContent(92, "<i class=\"fas fa-redo mr-1 text-xs opacity-60\"></i>");
				builder.AddContent(93, this.Localizer["TutorialsPanel.Replay"]);
			}
			else if (status == ModuleStatus.InProgress)
			{
				builder.AddMarkupContent(94, "<i class=\"fas fa-play mr-1 text-xs\"></i>");
				builder.AddContent(95, this.Localizer["TutorialsPanel.Resume"]);
			}
			else
			{
				builder.AddMarkupContent(96, "<i class=\"fas fa-play mr-1 text-xs\"></i>");
				builder.AddContent(97, this.Localizer["TutorialsPanel.Start"]);
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		// The empty-state block replaces the cards but sits inside the same scrolling container.
		// The footer below is rendered either way.
		if (this._modules.Count == 0)
		{
			builder.AddMarkupContent(98, "<div class=\"flex flex-col items-center justify-center py-12 text-center\"><div class=\"w-12 h-12 rounded-xl flex items-center justify-center mb-3 bg-vapp-text-primary/5\"><i class=\"fas fa-graduation-cap text-lg text-vapp-text-dim\"></i></div>\n<p class=\"text-sm text-vapp-text-dim\">No tutorials available</p></div>");
		}

		builder.OpenElement(99, "div");
		builder.AddAttribute(100, "class", "pt-3 pb-1");
		builder.OpenElement(101, "div");
		builder.AddAttribute(102, "class", "rounded-xl border border-dashed border-vapp-border bg-vapp-surface-2/30 px-4 py-3.5 cursor-default select-none");
		builder.OpenElement(103, "div");
		builder.AddAttribute(104, "class", "flex items-center gap-3");
		builder.AddMarkupContent(105, "<div class=\"relative w-8 h-8 rounded-lg flex-shrink-0 flex items-center justify-center\" style=\"background: linear-gradient(135deg, rgb(var(--vapp-accent-primary) / 0.12), rgb(var(--vapp-accent-primary) / 0.04));\"><i class=\"fas fa-sparkles text-xs\" style=\"color: rgb(var(--vapp-accent-primary) / 0.85);\"></i>\n<span class=\"absolute -top-0.5 -right-0.5 w-1.5 h-1.5 rounded-full animate-pulse\" style=\"background: rgb(var(--vapp-accent-primary));\"></span></div>\n");
		builder.OpenElement(106, "span");
		builder.AddAttribute(107, "class", "text-sm font-medium text-vapp-text-secondary leading-tight");
		builder.AddContent(108, this.Localizer["TutorialsPanel.MoreComingSoon"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// Subscribing before NotifyEvent means that any StateChanged raised in response to the event
	/// still reaches HandleStateChanged. RefreshModuleData runs last so that the first render has
	/// data.
	/// </summary>
	protected override void OnInitialized()
	{
		this.Runner.StateChanged += this.HandleStateChanged;
		this.ClientInfo.LanguageChanged += this.OnLanguageChanged;
		this.Runner.NotifyEvent("tutorials-panel-shown", null);
		this.RefreshModuleData();
	}

	/// <summary>
	/// This only re-renders, because the localized strings are read in BuildRenderTree. InvokeAsync
	/// moves the call onto the component's dispatcher in case the event is raised from another
	/// context.
	/// </summary>
	private void OnLanguageChanged(object sender, EventArgs e)
	{
		_ = this.InvokeAsync(this.StateHasChanged);
	}

	/// <summary>
	/// Rebuilds the view models in the registry's id order, resolving each module with the injected
	/// service provider. It does not render by itself, so callers must trigger StateHasChanged or
	/// rely on an event callback's automatic re-render.
	/// </summary>
	private void RefreshModuleData()
	{
		this._modules.Clear();
		var moduleIds = this.Registry.GetRegisteredModuleIds();
		foreach (var moduleId in moduleIds)
		{
			var module = this.Registry.GetModule(moduleId, this.ServiceProvider);
			var progress = this.ProgressTracker.GetModuleProgress(moduleId);
			this._modules.Add(new ModuleViewModel { Module = module, Progress = progress });
		}
		// Null progress counts as not completed.
		this._completedCount = this._modules.Count(m => m.Progress?.IsCompleted ?? false);
	}

	/// <summary>
	/// Refresh and re-render run together on the dispatcher, so the list is never rebuilt while a
	/// render is reading it.
	/// </summary>
	private void HandleStateChanged(object? sender, EventArgs e)
	{
		_ = this.InvokeAsync(() =>
		{
			this.RefreshModuleData();
			this.StateHasChanged();
		});
	}

	/// <summary>
	/// The InProgress and Completed branches return early and skip the RefreshModuleData at the
	/// end. Only the NotStarted path rebuilds the list here, while StateChanged handling can still
	/// refresh later.
	/// </summary>
	private async Task HandleActionAsync(string moduleId, ModuleStatus status)
	{
		switch (status)
		{
			case ModuleStatus.InProgress:
				// Leaving the tutorials panel implies the user wants to keep
				// driving the guide, so we explicitly clear any session-level
				// dismissal.
				this.ProgressTracker.ClearModuleDismissed(moduleId);
				var resumeModule = this.Registry.GetModule(moduleId, this.ServiceProvider);
				var resumeProgress = this.ProgressTracker.GetModuleProgress(moduleId);
				// Progress is fetched again, not taken from the card. If no step matches the
				// current id, currentStep is null and the runner resumes in place.
				var currentStep = resumeModule.Steps?.FirstOrDefault(s => s.Id == resumeProgress?.CurrentStepId);
				// Navigation replaces resuming only when the step names a route and the current
				// path does not already start with it.
				if (currentStep != null && !String.IsNullOrEmpty(currentStep.RequiredRoute) && !this.IsOnRoute(currentStep.RequiredRoute))
				{
					await this.NavigateToRouteInNewTab(currentStep.RequiredRoute);
				}
				else
				{
					await this.Runner.ResumeModuleAsync(moduleId, this.ClientInfo.UserId);
				}
				return;

			// Also reached from Restart. Progress is reset first, so both replay and restart begin
			// from a clean state.
			case ModuleStatus.Completed:
				this.ProgressTracker.ResetModuleProgress(moduleId);
				var replayModule = this.Registry.GetModule(moduleId, this.ServiceProvider);
				// This branch looks at the module's StartRoute, not a step's RequiredRoute. It
				// navigates whenever StartRoute is set, even if the user is already on that route.
				if (!String.IsNullOrEmpty(replayModule.StartRoute))
				{
					if (replayModule.Steps?.Count > 0)
					{
						// Records the first step as current before leaving, so the tracker holds a
						// starting point for the module once the route is reached.
						this.ProgressTracker.UpdateCurrentStep(moduleId, replayModule.Steps[0].Id, this.ClientInfo.UserId);
					}
					await this.NavigateToRouteInNewTab(replayModule.StartRoute);
				}
				else
				{
					await this.Runner.StartModuleAsync(moduleId, this.ClientInfo.UserId);
				}
				return;

			default: // NotStarted
				var module = this.Registry.GetModule(moduleId, this.ServiceProvider);
				var firstStep = module.Steps?.FirstOrDefault();
				// Same test as resuming, but applied to the first step. A module whose first step
				// needs no route, or whose route is already open, starts in place.
				if (firstStep != null && !String.IsNullOrEmpty(firstStep.RequiredRoute) && !this.IsOnRoute(firstStep.RequiredRoute))
				{
					if (module.Steps?.Count > 0)
					{
						// firstStep being non-null already implies at least one step here, so this
						// always records the first step before navigating.
						this.ProgressTracker.UpdateCurrentStep(moduleId, module.Steps[0].Id, this.ClientInfo.UserId);
					}
					await this.NavigateToRouteInNewTab(firstStep.RequiredRoute);
				}
				else
				{
					await this.Runner.StartModuleAsync(moduleId, this.ClientInfo.UserId);
				}
				break;
		}
		this.RefreshModuleData();
	}

	/// <summary>
	/// A restart is handled exactly like a replay of a completed module: progress is reset, then
	/// the module starts or navigates to its StartRoute.
	/// </summary>
	private Task HandleRestartAsync(string moduleId)
	{
		return this.HandleActionAsync(moduleId, ModuleStatus.Completed);
	}

	/// <summary>
	/// IsCompleted wins over everything else. Any completed step ids, or a current step id that is
	/// not null, mean in progress. A current id of "" therefore gives InProgress here, while the
	/// card's step count treats it as zero.
	/// </summary>
	private ModuleStatus GetStatus(GuidedModuleProgress progress)
	{
		if (progress == null)
			return ModuleStatus.NotStarted;
		if (progress.IsCompleted)
			return ModuleStatus.Completed;
		if (progress.CompletedStepIds?.Count > 0 || progress.CurrentStepId != null)
			return ModuleStatus.InProgress;
		return ModuleStatus.NotStarted;
	}

	private bool IsOnRoute(string route)
	{
		// The path is compared without query string or fragment, ignoring case, as a prefix. For
		// example, route "/brain" matches "/brain/123".
		var currentPath = new Uri(this.NavigationManager.Uri).AbsolutePath;
		return currentPath.StartsWith(route, StringComparison.OrdinalIgnoreCase);
	}

	private async Task NavigateToRouteInNewTab(string route)
	{
		if (this.InteractionContext != null)
		{
			// The route is passed with three false flags in a NavigateToBrainEventArgs. What
			// happens next is up to the handler the context exposes.
			await this.InteractionContext.OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs(route, false, false, false));
		}
	}

	/// <summary>
	/// Removes the handlers added in OnInitialized. Without this, a later StateChanged or
	/// LanguageChanged would still call into this component after it is removed.
	/// </summary>
	public void Dispose()
	{
		this.Runner.StateChanged -= this.HandleStateChanged;
		this.ClientInfo.LanguageChanged -= this.OnLanguageChanged;
	}
}
