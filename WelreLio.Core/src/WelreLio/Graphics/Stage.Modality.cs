namespace WelreLio.Graphics
{
	/// <summary>
	/// I think Provenance is a "what physical input device" and Modality is a "what UI semantic interaction is requested".
	/// </summary>
	public enum Modality
	{
		/// <summary>
		/// Zero is Any, the default modality.
		/// </summary>
		Any = 0,
		Hover = 1,
		Poke = 2,
		Toggle = 3,
		Inspect = 4,
		Alter = 5,
		ShiftedPoke = 6,
		Scroll = 7,
		Magnify = 8,
		DragDrop = 9,
		HoverExit = 10,
	}
}
