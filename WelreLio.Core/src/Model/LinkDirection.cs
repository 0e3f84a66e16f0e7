namespace WelreLio.Core.Model
{
	/// <summary>
	/// Link direction values 1, 2 and 4 are distinct bits, though the enum has no Flags attribute.
	/// </summary>
	public enum LinkDirection
	{
		OneWay = 4,
		DirectionBA = 2,
		IsDirected = 1
	}
}
