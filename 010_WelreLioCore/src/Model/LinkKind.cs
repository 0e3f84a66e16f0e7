namespace WelreLio.Core.Model
{
	public enum LinkKind
	{
		/// <summary>
		/// Zero is not a member, so a default LinkKind holds no named value.
		/// </summary>
		Normal = 1,
		Type = 2
	}
}
