namespace WelreLio.Core.Model
{
	public enum LinkKind
	{
		/// <summary>
		/// Zero is not a member, so a default LinkKind holds no named value.
		/// </summary>
		Normal = 1,
		Type = 2,
		/// <summary>A jump of other editions (not made by this code base; declared so code that tests for it compiles).</summary>
		Jump = 3
	}
}
