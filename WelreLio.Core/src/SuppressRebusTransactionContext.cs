using Rebus.Transport;
using System;

namespace WelreLio.Core
{
    /// <summary>
    /// Bracket code with this to disable the ambient Rebus transaction context
    /// while it runs; the previous context is restored on dispose.
    /// </summary>
    public class SuppressRebusTransactionContext : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the prior context is captured
        /// before it is cleared.
        /// </summary>
        private readonly ITransactionContext _previousContext = AmbientTransactionContext.Current;

        public SuppressRebusTransactionContext()
        {
            AmbientTransactionContext.SetCurrent(null);
        }

        /// <summary>
        /// Dispose restores the captured context. Nested uses have to be disposed in reverse order,
        /// or an outer context gets overwritten.
        /// </summary>
        public void Dispose()
        {
            AmbientTransactionContext.SetCurrent(_previousContext);
        }
    }
}
