using System;
using System.Threading.Tasks;
using WelreLio.Graphics.Imaging;

namespace WelreLio.Graphics
{
	/// <summary>
	/// Controller for a Stage. It holds a redraw callback, reports whether it is active, registers
	/// raw input, relays out asynchronously and steps animation.
	/// </summary>
	public interface IStageController
	{
		Action NeedsRedraw_Raw { get; set; }

		Stage GetStage();

		bool IsActive();

		void RegisterRawInputEvent(StageInputEvent sie, bool noRecurse = false);

		Task RelayoutAsync();

		Task AddToStageIfNeededAsync();

		bool ProcessAnimation();
	}

	/// <summary>
	/// Two interaction steps, start and current, on a target of type T.
	/// </summary>
	public interface Interact<T>
	{
		void StartInteract(T t, StageInputEvent sie);
		void CurInteract(T t, StageInputEvent sie);
	}
}
