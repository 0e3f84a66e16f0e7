namespace WelreLio.Core
{
    /// <summary>
    /// Event args for the Sales Database Changed event handler.
    /// </summary>
    public class SalesDbChangedEventArgs
    {
        /// <summary>
        /// Id of the user affected by the sales db change 
        /// </summary>
        public Guid UserId { get; private set; }

        /// <summary>
        /// UserId is fixed at construction and cannot be changed later.
        /// </summary>
        public SalesDbChangedEventArgs(Guid userId)
        {
            UserId = userId;
        }
    }
}
