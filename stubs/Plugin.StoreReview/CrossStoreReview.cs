// Stand-in for the Plugin.StoreReview package (app-store review prompt), which no registry serves here.
// There is no app store on this machine: it answers as a store where nothing was ever paid or reviewed.
// Only a test may swap CrossStoreReview.Current for its own implementation.
namespace Plugin.StoreReview;

/// <summary>The store review prompt the app asks for.</summary>
public interface IStoreReview
{
    /// <summary>Asks the store to show its review prompt; testMode selects the store's test prompt.</summary>
    Task RequestReview(bool testMode);
}

/// <summary>Entry point callers use: CrossStoreReview.Current.</summary>
public static class CrossStoreReview
{
    public static IStoreReview Current { get; set; } = new NoStoreReview();
}

/// <summary>No store: the prompt is never shown and no review is recorded.</summary>
internal sealed class NoStoreReview : IStoreReview
{
    public Task RequestReview(bool testMode) => Task.CompletedTask;
}
