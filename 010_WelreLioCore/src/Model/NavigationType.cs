namespace WelreLio.Core.Model
{
    public enum NavigationType
    {
        /// <summary>
        /// Zero is not a member, so a default NavigationType holds no named value.
        /// </summary>
        Plex = 1,

        Cards = 2,

        Canvas = 3,

        Tree = 4,

        /// <summary>The lens view of other editions (not made by this code base; declared so code that tests for it compiles).</summary>
        Lens = 5,
    }
}
