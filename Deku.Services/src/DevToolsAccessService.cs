using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Deku.Services;

/// <summary>
/// Singleton service that manages DevTools access with time-limited activation
/// </summary>
public class DevToolsAccessService : IDisposable
{
    private DateTime? _accessGrantedUntil = null;
    private Timer? _expirationTimer = null;
    private const int ACCESS_DURATION_MINUTES = 30;

    /// <summary>
    /// Event fired when DevTools access state changes
    /// </summary>
    public event Action? AccessStateChanged;

    /// <summary>
    /// Gets whether DevTools are currently enabled
    /// </summary>
    public bool IsDevToolsEnabled
    {
        get
        {
            // Access lapses as soon as the stored deadline passes, even if the timer has not fired
            // yet.
            return _accessGrantedUntil.HasValue && DateTime.UtcNow < _accessGrantedUntil.Value;
        }
    }

    /// <summary>
    /// Gets the time remaining until DevTools access expires
    /// </summary>
    public string? TimeRemaining
    {
        get
        {
            if (!IsDevToolsEnabled)
                return null;
            
            // Safe to dereference because IsDevToolsEnabled has just confirmed a value in the
            // future.
            var remaining = _accessGrantedUntil!.Value - DateTime.UtcNow;
            // Under one minute the text switches to seconds, e.g. 90 s shows "1m remaining" and 45
            // s shows "45s remaining".
            if (remaining.TotalMinutes >= 1)
                return $"{(int)remaining.TotalMinutes}m remaining";
            else
                return $"{(int)remaining.TotalSeconds}s remaining";
        }
    }

    /// <summary>
    /// Attempts to enable DevTools with the provided password
    /// </summary>
    /// <param name="userEmail">User's email address</param>
    /// <param name="enteredPassword">The password entered by the user</param>
    /// <returns>True if DevTools were successfully enabled, false otherwise</returns>
    public bool TryEnableDevTools(string userEmail, string? enteredPassword)
    {
        // Blank input never matches, because GeneratePassword returns an empty string for a blank
        // email.
        if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(enteredPassword))
            return false;

        // The expected value changes at UTC midnight, so a password works only on the UTC day it
        // was generated.
        var expectedPassword = GeneratePassword(userEmail);
        
        // Handle potential whitespace issues in the entered password
        if (string.Equals(enteredPassword.Trim(), expectedPassword, StringComparison.OrdinalIgnoreCase))
        {
            _accessGrantedUntil = DateTime.UtcNow.AddMinutes(ACCESS_DURATION_MINUTES);
            
            // Set up automatic expiration timer
            _expirationTimer?.Dispose();
            // The timer only raises the change event; the state itself is already expired by the
            // UtcNow check in IsDevToolsEnabled.
            _expirationTimer = new Timer(_ =>
            {
                _expirationTimer?.Dispose();
                _expirationTimer = null;
                AccessStateChanged?.Invoke();
            }, null, TimeSpan.FromMinutes(ACCESS_DURATION_MINUTES), Timeout.InfiniteTimeSpan);
            
            AccessStateChanged?.Invoke();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Immediately disables DevTools access
    /// </summary>
    public void DisableDevTools()
    {
        _expirationTimer?.Dispose();
        _expirationTimer = null;
        // Clearing the deadline disables access at once rather than waiting for the timer.
        _accessGrantedUntil = null;
        AccessStateChanged?.Invoke();
    }

    /// <summary>
    /// Disposes the service and cleans up resources
    /// </summary>
    public void Dispose()
    {
        _expirationTimer?.Dispose();
        _expirationTimer = null;
    }

    /// <summary>
    /// Generates a daily-rotating password based on user email and current date (UTC)
    /// </summary>
    /// <param name="userEmail">User's email address</param>
    /// <returns>Generated password for today</returns>
    public static string GeneratePassword(string userEmail)
    {
        if (string.IsNullOrWhiteSpace(userEmail))
            return string.Empty;

        // The date uses UTC, so users in other time zones see the rollover at UTC midnight.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // The email is lower-cased and trimmed so case and padding in the address do not change
        // the result.
        var saltedInput = userEmail.ToLowerInvariant().Trim() + ":" + today + ":DEVTOOLS_SALT_PLACEHOLDER";
        
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(saltedInput));
        // A 32-byte hash gives 44 Base64 characters, so at least 8 remain after stripping '+', '/'
        // and '='.
        var base64Hash = Convert.ToBase64String(hashBytes);
        
        // Remove non-alphanumeric characters and take first 8 characters
        return base64Hash
            .Replace("+", "")
            .Replace("/", "")
            .Replace("=", "")
            .Substring(0, 8)
            .ToUpperInvariant();
    }
}
