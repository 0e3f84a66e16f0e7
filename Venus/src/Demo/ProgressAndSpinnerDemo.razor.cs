/*
 * Sets a busy flag, then a one-shot timer clears it and re-renders.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Sys;

namespace Venus.Demo;

public partial class ProgressAndSpinnerDemo : ComponentBase {
	bool _isBusy;

	void GetBusy() {
		_isBusy = true;

		Utils.SetOneShotTimer(() => {
			_isBusy = false;
			// InvokeAsync runs the re-render on the component's dispatcher, not the timer's
			// thread.
			InvokeAsync(StateHasChanged);
		}, 2000);
	}
}
