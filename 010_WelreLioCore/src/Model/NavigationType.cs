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
    }
}
