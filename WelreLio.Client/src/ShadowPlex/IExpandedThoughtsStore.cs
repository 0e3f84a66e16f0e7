namespace WelreLio.Client.ShadowPlex;

public interface IExpandedThoughtsStore {
	Task InitializeAsync();
	/// <summary>
	/// The result is nullable, so callers must handle a failed claim. preferredSlotId may be
	/// omitted. A claimed slot is given back with ReleaseAsync.
	/// </summary>
	Task<ExpandedThoughtsClaim?> ClaimAsync(Guid brainId, int? preferredSlotId = null);

	/// <summary>
	/// Creates a new slot with the given initial expanded thought IDs claimed, avoiding a race condition where
	/// another client could claim the empty slot before we could add our thoughts to it.
	/// </summary>
	Task<ExpandedThoughtsClaim?> CreateSlotAsync(Guid brainId, HashSet<Guid> initialExpandedThoughtIds);
	/// <summary>
	/// Peek takes a slotId but no claim, so it is for reading a slot without holding it.
	/// </summary>
	Task<HashSet<Guid>> PeekAsync(Guid brainId, int slotId);
	Task SaveAsync(Guid brainId, int slotId, HashSet<Guid> expandedThoughtIds);
	Task ReleaseAsync(Guid brainId, int slotId);
}
