namespace WelreLio.Graphics
{
	/// <summary>
	/// I think Provenance is a "what physical input device" and Modality is a "what UI semantic interaction is requested".
	/// </summary>
	public enum Provenance
	{
		/// <summary>
		/// Zero is Mouse, the default provenance.
		/// </summary>
		Mouse = 0,
		Finger = 1,
	}
}
