/*
 * Shows a benchmark page with a control row and a full-size canvas, and drives a browser-side
 * graphics benchmark through a JavaScript module. The module is imported once, after the first
 * render. Start, Stop and disposal skip their module calls while that reference is still null.
 * _isRunning is the shared switch: Start sets it before awaiting initialization, the render reads
 * it to disable both selects and to choose between the Start and Stop buttons, and Stop clears it.
 * The element ids written into the markup are the same ones passed to the module's initialize
 * call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Venus;

namespace Deku.Pages
{
	[Route("/graphics-benchmark")]
	public class GraphicsBenchmarkPage : VenusComponentBase
	{
		#region Injected Services
		[Inject]
		private NavigationManager NavigationManager
		{
			get; set;
		}

		[Inject]
		private IJSRuntime JSRuntime
		{
			get; set;
		}
		#endregion
		#region Parameters
		[CascadingParameter]
		public WindowTabManager WindowTabManager
		{
			get; set;
		}
		#endregion
		#region Private Fields
		/// <summary>
		/// Sent to graphicsBenchmark.initialize as the renderer name; it must match an option
		/// value, and "canvas2d" is the only option rendered.
		/// </summary>
		private string _selectedRenderer = "canvas2d";
		/// <summary>
		/// The default of 1000 matches the option value "1000", so the select first shows the label
		/// "1,000".
		/// </summary>
		private int _selectedCurveCount = 1000;
		/// <summary>
		/// True from the moment Start is pressed until initialization fails or Stop runs. While it
		/// is true both selects are disabled and the Stop button replaces Start.
		/// </summary>
		private bool _isRunning = false;
		/// <summary>
		/// Null until the first render's import finishes; DisposeAsync later destroys and disposes
		/// it.
		/// </summary>
		private IJSObjectReference? _benchmarkModule;

		/// <summary>
		/// Value is the text the select posts back and the int binder parses; Label is only what
		/// the user sees.
		/// </summary>
		private static readonly (string Value, string Label)[] CurveCountOptions =
		{
			("100", "100"),
			("500", "500"),
			("1000", "1,000"),
			("5000", "5,000"),
			("10000", "10,000"),
			("50000", "50,000"),
			("100000", "100,000"),
			("500000", "500,000"),
		};

		/// <summary>
		/// Emitted as raw markup at the top of every render; the class names here are the ones
		/// BuildRenderTree assigns.
		/// </summary>
		private const string BenchmarkStyles = """
			<style>
				.benchmark-page {
					display: flex;
					flex-direction: column;
					width: 100%;
					height: 100vh;
					background-color: #000;
					overflow: hidden;
				}

				.controls-row {
					display: flex;
					flex-direction: row;
					align-items: center;
					gap: 16px;
					padding: 12px 16px;
					background-color: #1a1a1a;
					border-bottom: 1px solid #333;
					flex-shrink: 0;
				}

				.control-group {
					display: flex;
					flex-direction: row;
					align-items: center;
					gap: 8px;
				}

				.control-label {
					color: #ccc;
					font-size: 14px;
				}

				.control-select {
					padding: 6px 12px;
					font-size: 14px;
					background-color: #333;
					color: #fff;
					border: 1px solid #555;
					border-radius: 4px;
					cursor: pointer;
				}

				@media (hover: hover) {
					.control-select:hover {
						border-color: #777;
					}
				}

				.control-button {
					padding: 6px 16px;
					font-size: 14px;
					background-color: #2563eb;
					color: #fff;
					border: none;
					border-radius: 4px;
					cursor: pointer;
					transition: background-color 0.2s;
				}

				@media (hover: hover) {
					.control-button:hover {
						background-color: #1d4ed8;
					}
				}

				.control-button:disabled {
					background-color: #555;
					cursor: not-allowed;
				}

				.control-button.stop {
					background-color: #dc2626;
				}

				@media (hover: hover) {
					.control-button.stop:hover {
						background-color: #b91c1c;
					}
				}

				.control-button.exit {
					background-color: #6b7280;
				}

				@media (hover: hover) {
					.control-button.exit:hover {
						background-color: #4b5563;
					}
				}

				.fps-display {
					color: #22c55e;
					font-size: 18px;
					font-weight: bold;
					font-family: monospace;
					min-width: 120px;
				}

				.info-display {
					color: #888;
					font-size: 14px;
					font-family: monospace;
					margin-left: auto;
				}

				.canvas-container {
					flex: 1;
					position: relative;
					overflow: hidden;
				}

				.benchmark-canvas {
					position: absolute;
					top: 0;
					left: 0;
					width: 100%;
					height: 100%;
				}
			</style>
			""";
		#endregion
		#region Rendering
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(0, BenchmarkStyles);

			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "benchmark-page");

			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "controls-row");

			// Renderer selection
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "control-group");
			builder.AddMarkupContent(7, "<span class=\"control-label\">Renderer:</span>");
			builder.OpenElement(8, "select");
			builder.AddAttribute(9, "class", "control-select");
			// When _isRunning is false the disabled attribute is left out entirely, so both
			// settings can only change between runs.
			builder.AddAttribute(10, "disabled", _isRunning);
			builder.AddAttribute(11, "value", BindConverter.FormatValue(_selectedRenderer));
			// The binder writes the posted string into the field on change.
			// SetUpdatesAttributeName tells the renderer that the browser already updated value
			// itself.
			builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _selectedRenderer = value, _selectedRenderer));
			builder.SetUpdatesAttributeName("value");
			builder.OpenElement(13, "option");
			builder.AddAttribute(14, "value", "canvas2d");
			builder.AddContent(15, "Canvas 2D");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			// Curve count selection
			builder.OpenElement(20, "div");
			builder.AddAttribute(21, "class", "control-group");
			builder.AddMarkupContent(22, "<span class=\"control-label\">Curves:</span>");
			builder.OpenElement(23, "select");
			builder.AddAttribute(24, "class", "control-select");
			builder.AddAttribute(25, "disabled", _isRunning);
			builder.AddAttribute(26, "value", BindConverter.FormatValue(_selectedCurveCount));
			// Int binder: choosing "5,000" posts "5000", which is parsed to 5000 and stored in
			// _selectedCurveCount.
			builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _selectedCurveCount = value, _selectedCurveCount));
			builder.SetUpdatesAttributeName("value");
			foreach (var option in CurveCountOptions)
			{
				builder.OpenElement(28, "option");
				builder.AddAttribute(29, "value", option.Value);
				builder.AddContent(30, option.Label);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			// Start / Stop
			if (_isRunning)
			{
				builder.OpenElement(40, "button");
				builder.AddAttribute(41, "class", "control-button stop");
				builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopBenchmark));
				builder.AddContent(43, "Stop");
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(44, "button");
				builder.AddAttribute(45, "class", "control-button");
				builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartBenchmark));
				builder.AddContent(47, "Start");
				builder.CloseElement();
			}

			// Exit
			builder.OpenElement(48, "button");
			builder.AddAttribute(49, "class", "control-button exit");
			builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitBenchmarkAsync));
			builder.AddContent(51, "Exit");
			builder.CloseElement();

			// The module fills these elements, finding them by the ids passed to initialize. They
			// start as "FPS: 0" and empty.
			builder.AddMarkupContent(52, "<div id=\"fps-display\" class=\"fps-display\">FPS: 0</div><div id=\"renderer-info\" class=\"info-display\"></div>");
			builder.CloseElement();

			// The canvas id "benchmark-canvas" is the first argument to initialize; the
			// container's flex: 1 gives the canvas the height left below the controls row.
			builder.AddMarkupContent(53, "<div class=\"canvas-container\"><canvas id=\"benchmark-canvas\" class=\"benchmark-canvas\"></canvas></div>");
			builder.CloseElement();
		}
		#endregion
		#region Lifecycle Event Handlers Section
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
			{
				// Runs only on the first render; until this import completes, clicking Start or
				// Stop returns at once.
				_benchmarkModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import",
					"./_content/VulcanShared/js/dist/graphicsBenchmark.js");
			}
		}
		#endregion
		#region Private Methods
		private async Task StartBenchmark()
		{
			if (_benchmarkModule == null) return;

			// Setting the flag and re-rendering before the await disables the selects and shows
			// Stop while initialization is in progress.
			_isRunning = true;
			StateHasChanged();

			var success = await _benchmarkModule.InvokeAsync<bool>(
				"graphicsBenchmark.initialize",
				"benchmark-canvas",
				_selectedRenderer,
				_selectedCurveCount,
				"fps-display",
				"renderer-info"
			);

			// _isRunning is checked again because Stop may have been clicked during initialize and
			// cleared it, in which case the run is not started. A false result, or such a stop,
			// leaves the page in the stopped state.
			if (success && _isRunning)
			{
				await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.start");
			}
			else
			{
				_isRunning = false;
				StateHasChanged();
			}
		}

		private async Task StopBenchmark()
		{
			if (_benchmarkModule == null) return;

			// The module is told to stop before the flag clears, so the Start button reappears
			// only after the stop call returns.
			await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.stop");
			_isRunning = false;
			StateHasChanged();
		}

		private async Task ExitBenchmarkAsync()
		{
			// Stops an active run first, so the module's stop runs before the page navigates away.
			if (_isRunning)
			{
				await StopBenchmark();
			}
			// Updates the window's tabs for the root route first; the NavigateTo call below then
			// sets the actual location.
			await WindowTabManager.NavigateAndUpdateTabsAsync("/");
			// No container on this page follows the tab change, so the page goes to the brains list itself.
			NavigationManager.NavigateTo("/brains");
		}

		public async ValueTask DisposeAsync()
		{
			if (_benchmarkModule != null)
			{
				// destroy must run before the reference is disposed, because an IJSObjectReference
				// cannot be invoked after DisposeAsync. Nothing happens if the import never
				// completed.
				await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.destroy");
				await _benchmarkModule.DisposeAsync();
			}
		}
		#endregion
	}
}
