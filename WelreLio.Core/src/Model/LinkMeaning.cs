namespace WelreLio.Core.Model
{
	public enum LinkMeaning
	{
		/// <summary>
		/// Zero is Undefined, the value a default-initialized field holds.
		/// </summary>
		Undefined = 0,

		Normal = 1,

		InstanceOf = 2,

		TypeOf = 3,

		HasEvent = 4,

		HasTag = 5,

		System = 6,

		SubTagOf = 7,
		/// <summary>Jumped-to end of other editions (not made by this code base; declared so code that tests for it compiles).</summary>
		Jumped = 8
	}
}
