using System;

namespace WelreLio.Core.Model.Transient;

/// <summary>
/// OAuth pending link state
/// Save pending link temporarily to allow for easy verification path of email
/// once provider properly verifies email (without a "password")
/// </summary>
public class PendingLinkState
{
    /// <summary>
    /// Pending external link held until the provider's verified email lets it attach to
    /// TargetUserId.
    /// </summary>
    public Guid Id { get; set; }
    public string Subject { get; set; }
    public string Email { get; set; }
    public string Connection { get; set; }
    public bool EmailVerified { get; set; }
    public DateTime AuthTime { get; set; }
    public Guid TargetUserId { get; set; }
    public string ReturnUrl { get; set; }
}
