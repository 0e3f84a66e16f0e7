namespace WelreLio.Core;

/// <summary>
/// A country where the AI services may be offered. Two entries are equal when their two-letter
/// codes are (see GeolocationService.IsOpenAiSupportedCountry).
/// </summary>
public class AiSupportedCountry : IEquatable<AiSupportedCountry>
{
    public string Alpha2Code { get; set; }
    public string Name { get; set; }

    public bool Equals(AiSupportedCountry? other) => other != null && string.Equals(Alpha2Code, other.Alpha2Code, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as AiSupportedCountry);
    public override int GetHashCode() => Alpha2Code?.GetHashCode() ?? 0;
}
