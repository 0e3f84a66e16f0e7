/*
 * Renders an onboarding step that takes a topic from the user, then has an AI agent build content
 * about it through tool calls, showing each call as a progress row. The component moves through
 * four states (input, generating, complete, error), and BuildRenderTree draws the block for the
 * current state only. StartGenerationAsync gets the agent and brain context from the guided
 * experience context's service provider, streams agent events, and updates the progress list and
 * success count that the render tree reads. When the agent reports completion it notifies the
 * guided module runner, and Dispose cancels the token source the stream was started with.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Control;
using VulcanShared.GuidedExperience;
using WelreLio.Client.AI;
using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;
using Venus;

using WelreLio.Core.AI.Models;

namespace VulcanShared.Controls.GuidedExperience.Modules
{
	public class OnboardingAiGenerateContent : ComponentBase, IDisposable
	{
		/// <summary>
		/// Drives which block BuildRenderTree draws; Generating and Complete share one layout.
		/// </summary>
		private enum GenerateState { Input, Generating, Complete, Error }

		/// <summary>
		/// One row per tool call; ToolCallId pairs a start event with its later complete event.
		/// </summary>
		private class ProgressItem
		{
			public string ToolCallId { get; set; }
			public string Label { get; set; }
			public bool IsComplete { get; set; }
		}

		private GenerateState _state = GenerateState.Input;
		private string _topic = "";
		private string _errorMessage = "";
		/// <summary>
		/// Counts only tool calls that completed successfully; reset at the start of each run and
		/// shown in the Complete summary.
		/// </summary>
		private int _completedToolCount;
		private List<ProgressItem> _progressItems = new();
		/// <summary>
		/// Created anew on each run and passed to the agent stream so that Dispose can stop an
		/// in-flight generation.
		/// </summary>
		private CancellationTokenSource _cts;

		[Inject] private ILocalizer Localizer { get; set; }
		[Inject] private VenusSession VenusSession { get; set; }

		[Parameter] public GuidedExperienceContext Context { get; set; }

		/// <summary>
		/// Sequence numbers are fixed literals per source position, as the diffing expects; the
		/// rows inside the progress loop reuse 50–59 for every item, and any new element needs its
		/// own unused number.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col px-2 py-2");

			if (_state == GenerateState.Input)
			{
				builder.OpenElement(2, "div");
				builder.AddAttribute(3, "class", "text-center mb-5");
				builder.AddMarkupContent(4, "<div class=\"inline-flex items-center justify-center w-12 h-12 rounded-full mb-4\" style=\"background: rgb(var(--vapp-accent-primary) / 0.12);\"><i class=\"fas fa-wand-magic-sparkles text-lg\" style=\"color: rgb(var(--vapp-accent-primary));\"></i></div>\n\t\t\t");
				builder.OpenElement(5, "h3");
				builder.AddAttribute(6, "class", "text-base font-semibold text-vapp-text-primary mb-2");
				builder.AddContent(7, Localizer["OnboardingModule.AiGenerate.Heading"]);
				builder.CloseElement();
				builder.AddMarkupContent(8, "\n\t\t\t");
				builder.OpenElement(9, "p");
				builder.AddAttribute(10, "class", "text-vapp-text-secondary text-sm leading-relaxed");
				builder.AddContent(11, Localizer["OnboardingModule.AiGenerate.Description"]);
				builder.CloseElement();
				builder.CloseElement();

				builder.OpenElement(12, "div");
				builder.AddAttribute(13, "class", "mb-4");
				builder.OpenElement(14, "input");
				builder.AddAttribute(15, "type", "text");
				// Registered alongside the oninput binder, so Enter submits using the topic as
				// already bound from typing.
				builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
				builder.AddAttribute(17, "placeholder", Localizer["OnboardingModule.AiGenerate.Placeholder"]);
				builder.AddAttribute(18, "class", "w-full px-4 py-3 rounded-lg border border-vapp-border bg-vapp-surface-1 text-vapp-text-primary placeholder:text-vapp-text-dim text-sm focus:outline-none focus:border-vapp-accent-primary transition-colors");
				builder.AddAttribute(19, "value", BindConverter.FormatValue(_topic));
				// The binder writes each input event into _topic, and SetUpdatesAttributeName
				// tells the renderer that this handler changes "value", so the field and _topic
				// stay in sync.
				builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => _topic = value, _topic));
				builder.SetUpdatesAttributeName("value");
				builder.CloseElement();
				builder.CloseElement();

				// Whitespace-only counts as empty: a topic of "   " leaves the button disabled and
				// greyed out, matching the guard in StartGenerationAsync.
				bool topicEmpty = string.IsNullOrWhiteSpace(_topic);
				builder.OpenElement(21, "button");
				builder.AddAttribute(22, "class", "w-full py-2.5 rounded-lg text-sm font-medium text-white transition-all duration-200 " + (topicEmpty ? "opacity-40 cursor-not-allowed" : "hover:brightness-110 cursor-pointer"));
				builder.AddAttribute(23, "style", "background: rgb(var(--vapp-accent-primary));");
				builder.AddAttribute(24, "disabled", topicEmpty);
				builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartGenerationAsync));
				builder.AddMarkupContent(26, "<i class=\"fas fa-sparkles mr-2\"></i>");
				builder.AddContent(27, Localizer["OnboardingModule.AiGenerate.GenerateButton"]);
				builder.CloseElement();
			}

			if (_state == GenerateState.Generating || _state == GenerateState.Complete)
			{
				bool generating = _state == GenerateState.Generating;

				builder.OpenElement(28, "div");
				builder.AddAttribute(29, "class", "mb-3");
				builder.OpenElement(30, "div");
				builder.AddAttribute(31, "class", "flex items-center gap-2 mb-4");
				builder.OpenElement(32, "div");
				builder.AddAttribute(33, "class", "w-8 h-8 rounded-full flex items-center justify-center flex-shrink-0");
				builder.AddAttribute(34, "style", "background: rgb(var(--vapp-accent-primary) / 0.12);");
				// Spinner while streaming, check mark once complete.
				if (generating)
					builder.AddMarkupContent(35, "<i class=\"fas fa-circle-notch fa-spin text-sm\" style=\"color: rgb(var(--vapp-accent-primary));\"></i>");
				else
					builder.AddMarkupContent(36, "<i class=\"fas fa-check text-sm\" style=\"color: rgb(var(--vapp-accent-primary));\"></i>");
				builder.CloseElement();
				builder.AddMarkupContent(37, "\n\t\t\t\t");
				builder.OpenElement(38, "div");
				builder.OpenElement(39, "div");
				builder.AddAttribute(40, "class", "text-sm font-medium text-vapp-text-primary");
				if (generating)
					builder.AddContent(41, Localizer["OnboardingModule.AiGenerate.GeneratingTitle"]);
				else
					builder.AddContent(42, Localizer["OnboardingModule.AiGenerate.ReadyTitle"]);
				builder.CloseElement();
				builder.AddMarkupContent(43, "\n\t\t\t\t\t");
				builder.OpenElement(44, "div");
				builder.AddAttribute(45, "class", "text-xs text-vapp-text-dim");
				builder.AddContent(46, _topic);
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(47, "\n\n\t\t\t");

				builder.OpenElement(48, "div");
				builder.AddAttribute(49, "class", "space-y-1.5 max-h-48 overflow-y-auto");
				// Rows appear in the order the start events arrived.
				foreach (var item in _progressItems)
				{
					builder.OpenElement(50, "div");
					builder.AddAttribute(51, "class", "flex items-center gap-2.5 py-1.5 px-3 rounded-md bg-vapp-surface-1/50 text-sm animate-fade-in");
					builder.OpenElement(52, "div");
					builder.AddAttribute(53, "class", "w-4 flex-shrink-0 text-center");
					if (item.IsComplete)
						builder.AddMarkupContent(54, "<i class=\"fas fa-check text-xs\" style=\"color: rgb(var(--vapp-accent-primary));\"></i>");
					else
						builder.AddMarkupContent(55, "<i class=\"fas fa-circle-notch fa-spin text-xs text-vapp-text-dim\"></i>");
					builder.CloseElement();
					builder.AddMarkupContent(56, "\n\t\t\t\t\t\t");
					builder.OpenElement(57, "span");
					builder.AddAttribute(58, "class", "text-vapp-text-secondary truncate");
					builder.AddContent(59, item.Label);
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();

				if (_state == GenerateState.Complete)
				{
					builder.OpenElement(60, "div");
					builder.AddAttribute(61, "class", "text-center text-sm text-vapp-text-secondary mt-2");
					// The localized format string receives the success count as {0}, e.g. 12
					// successful calls fill the placeholder with 12; MarkupString inserts the
					// result as raw markup rather than escaped text.
					builder.AddContent(62, new MarkupString(string.Format(Localizer["OnboardingModule.AiGenerate.CreatedItems"], _completedToolCount)));
					builder.CloseElement();
				}
			}

			if (_state == GenerateState.Error)
			{
				builder.OpenElement(63, "div");
				builder.AddAttribute(64, "class", "text-center py-4");
				builder.AddMarkupContent(65, "<div class=\"inline-flex items-center justify-center w-10 h-10 rounded-full bg-red-500/10 mb-3\"><i class=\"fas fa-exclamation-triangle text-red-400\"></i></div>\n\t\t\t");
				builder.OpenElement(66, "p");
				builder.AddAttribute(67, "class", "text-vapp-text-secondary text-sm mb-4");
				builder.AddContent(68, _errorMessage);
				builder.CloseElement();
				builder.AddMarkupContent(69, "\n\t\t\t");
				builder.OpenElement(70, "div");
				builder.AddAttribute(71, "class", "flex gap-2 justify-center");
				builder.OpenElement(72, "button");
				builder.AddAttribute(73, "class", "btn text-sm px-4");
				builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryAsync));
				builder.AddContent(75, Localizer["OnboardingModule.AiGenerate.TryAgainButton"]);
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}

			builder.CloseElement();
			builder.AddMarkupContent(76, "\n\n");
			// Defines the fade-in animation used by the animate-fade-in class on each progress
			// row.
			builder.AddMarkupContent(77, "<style>@keyframes fade-in {\n\t\tfrom { opacity: 0; transform: translateY(4px); }\n\t\tto { opacity: 1; transform: translateY(0); }\n\t}\n\t.animate-fade-in {\n\t\tanimation: fade-in 0.3s ease-out forwards;\n\t}\n</style>");
		}

		private async Task HandleKeyDown(KeyboardEventArgs e)
		{
			// Enter with a blank topic does nothing; other keys are ignored.
			if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_topic))
				await StartGenerationAsync();
		}

		private async Task StartGenerationAsync()
		{
			// Also guards the button path, since the disabled attribute only reflects the state at
			// the last render.
			if (string.IsNullOrWhiteSpace(_topic)) return;

			// Resets per-run state so a retry does not show rows or counts from the previous
			// attempt.
			_state = GenerateState.Generating;
			_progressItems.Clear();
			_completedToolCount = 0;
			_cts = new CancellationTokenSource();

			try
			{
				var serviceProvider = Context.ServiceProvider;
			// Returning here skips the StateHasChanged at the end; the event callback that invoked
			// this method re-renders when it finishes, so the error block still shows.
			if (serviceProvider == null)
			{
				_state = GenerateState.Error;
				_errorMessage = Localizer["OnboardingModule.AiGenerate.ErrorNoServiceProvider"];
				return;
			}

				// GetService yields null for unregistered services, and a missing locator or
				// current page also leaves brainContext null; either case ends in the same error
				// message.
				var aiAgent = serviceProvider.GetService(typeof(IAiAgent)) as IAiAgent;
				var locator = serviceProvider.GetService(typeof(BrainPageLocator)) as BrainPageLocator;
				var brainContext = locator?.Current?.BrainContext;

				if (aiAgent == null || brainContext == null)
				{
					_state = GenerateState.Error;
					_errorMessage = Localizer["OnboardingModule.AiGenerate.ErrorAiUnavailable"];
					return;
				}

				// Starts from an empty message history so the agent sees only this prompt; all
				// model options come from the registry's default model, with web search off.
				var agentContext = new AgentContext
				{
					BrainContext = brainContext,
					MessageHistory = new List<WelreLio.Core.AI.AiMessage>(),
					ConfirmationHandler = async (toolName, args) => true, // Auto-approve everything

					TimeZoneOffsetInMinutes = VenusSession.TimeZoneOffsetInMinutes,
					ModelOptions = new WelreLio.Core.AI.Models.AiModelOptions
					{
						Model = WelreLio.Core.AI.ModelRegistry.AiModels.DefaultModel,
						ModelId = WelreLio.Core.AI.ModelRegistry.AiModels.DefaultModel.Id,
						Temperature = WelreLio.Core.AI.ModelRegistry.AiModels.DefaultModel.Capabilities.DefaultTemperature,
						MaxTokens = WelreLio.Core.AI.ModelRegistry.AiModels.DefaultModel.Capabilities.MaxOutputTokens,
						ReasoningEffort = WelreLio.Core.AI.ModelRegistry.AiModels.DefaultModel.Capabilities.DefaultReasoningLevel,
						EnableWebSearch = false
					}
				};

			// The topic is inserted verbatim between quotes in the instruction text sent to the
			// agent.
			string prompt = $"The user just created their first brain in WelreLio and wants to explore the topic \"{_topic}\". Create 4-5 top-level thoughts about this topic with brief, interesting notes for each, then create 4-5 child thoughts for each of the top-level thoughts to drill down deeper. Connect them with parent-child and jump links where appropriate. Do not respond with any text directly, only use tool calls to create thoughts and connections.Make the content genuinely helpful and interesting — this is the user's first impression of the software.";

				// Each case re-renders through InvokeAsync so the update runs on the renderer's
				// dispatcher while the stream keeps running.
				await foreach (var evt in aiAgent.SendMessageStreamingAsync(prompt, agentContext, _cts.Token))
				{
				switch (evt)
				{
					case AgentToolExecutionStartEvent start:
						_progressItems.Add(new ProgressItem
						{
							ToolCallId = start.ToolCallId,
							Label = FormatToolLabel(start.InProgressLabel, start.ParametersDescription),
							IsComplete = false
						});
						await InvokeAsync(StateHasChanged);
						break;

					case AgentToolExecutionCompleteEvent complete:
						// Looks up the row by ToolCallId; a complete event with no matching start
						// is ignored apart from the re-render.
						var matchingItem = _progressItems.FirstOrDefault(p => p.ToolCallId == complete.ToolCallId);
						if (matchingItem != null)
						{
							matchingItem.IsComplete = true;
							// A failed call still gets a check mark but keeps its in-progress
							// label and is not counted: 5 starts with 4 successes gives a summary
							// of 4.
							if (complete.IsSuccess)
							{
								matchingItem.Label = FormatToolLabel(complete.CompletedLabel, null);
								_completedToolCount++;
							}
						}
						await InvokeAsync(StateHasChanged);
						break;

					case AgentCompleteEvent:
						// The Complete state is rendered before the runner is notified, so the
						// summary is visible when the runner reacts; a missing runner skips the
						// notification.
						_state = GenerateState.Complete;
						await InvokeAsync(StateHasChanged);

						var runner = serviceProvider.GetService(typeof(GuidedModuleRunner)) as GuidedModuleRunner;
						runner?.NotifyEvent("ai-generate-complete", null);
						break;
				}
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation, such as from Dispose, ends in Complete with whatever rows were
				// already created.
				_state = GenerateState.Complete;
			}
			catch (Exception)
			{
				// Any other failure discards the stream and shows the generic error with a retry
				// button.
				_state = GenerateState.Error;
				_errorMessage = Localizer["OnboardingModule.AiGenerate.ErrorGeneric"];
			}

			// Final render after the stream ends or an exception is caught.
			StateHasChanged();
		}

		/// <summary>
		/// Builds a row label: an empty label falls back to the localized working text, and a
		/// single-quoted name in the parameters is appended. Example: label "Creating thought" with
		/// parameters "name: 'Roman roads'" gives "Creating thought: Roman roads". A name
		/// containing an apostrophe is cut at that apostrophe, and completed labels pass null, so
		/// they get no suffix.
		/// </summary>
		private string FormatToolLabel(string label, string parametersDescription)
		{
			if (string.IsNullOrEmpty(label))
				return Localizer["OnboardingModule.AiGenerate.WorkingLabel"];

			// Try to extract a title from parameters description
			// e.g. "name: 'My Thought'" -> "Thought: My Thought"
			if (!string.IsNullOrEmpty(parametersDescription))
			{
				var match = Regex.Match(parametersDescription, @"name:\s*'([^']+)'");
				if (match.Success)
					return $"{label}: {match.Groups[1].Value}";
			}

			return label;
		}

		private async Task RetryAsync()
		{
			// Returns to the form with _topic kept, so the previous topic is prefilled; old
			// progress rows are cleared only when the next run starts.
			_state = GenerateState.Input;
			StateHasChanged();
		}

		public void Dispose()
		{
			// Cancels any stream still running, which StartGenerationAsync observes as
			// OperationCanceledException.
			_cts?.Cancel();
			_cts?.Dispose();
		}
	}
}
