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

        // Kinds of other editions too (declared so code that tests for them compiles).
        OutLinks = 6,
        InLinks = 7,
        Tour = 8,
        PlaceInLoadingQueue = 9,
    }
}
