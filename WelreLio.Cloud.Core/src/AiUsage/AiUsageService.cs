using WelreLio.Core.AI;

namespace WelreLio.Cloud.Core.AiUsage
{
    /// <summary>
    /// The cloud's AI usage accounting, as the server host provides it: a user's quota windows
    /// and whether AI use is allowed now. Nothing in this code base registers one, so clients ask
    /// the server connector instead.
    /// </summary>
    public abstract class AiUsageService
    {
        public abstract Task<AiQuotaStatus> CheckQuotaAsync(Guid userId);
    }
}
