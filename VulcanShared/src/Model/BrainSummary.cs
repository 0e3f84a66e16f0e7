using WelreLio.Core.Model;

namespace VulcanShared.Model;

/// <summary>A brain the user can open: its id, name and the user's access to it.</summary>
public record BrainSummary(Guid Id, string Name, AccessType AccessType);
