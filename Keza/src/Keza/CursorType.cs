namespace Keza
{
	public enum CursorType
	{
		/// <summary>
		/// A mouse cursor style that is independent of the platform.
		/// </summary>
		Arrow = 0, // Mouse pointing arrow cursor style
		IBeam = 1, // Mouse text selection cursor style
		PointingHand = 2, // Mouse linking finger style
	}
}
