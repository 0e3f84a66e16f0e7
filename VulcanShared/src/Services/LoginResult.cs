using WelreLio.Core.Response;

namespace VulcanShared.Services;

/// <summary>Outcome of a user name and password sign-in, before a second factor is asked for.</summary>
public class LoginResult
{
    public bool Success { get; set; }

    /// <summary>Signed in, but the account still needs its two-factor code.</summary>
    public bool RequiresTwoFactor { get; set; }

    public LoginResponse LoginResponse { get; set; }
}

/// <summary>A thought found by the end-to-end test service's search.</summary>
public class E2ESearchResult
{
    public Guid SourceId { get; set; }

    public string? Name { get; set; }

    public string? EntityType { get; set; }
}
