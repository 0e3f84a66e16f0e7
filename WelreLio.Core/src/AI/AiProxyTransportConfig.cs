/*
 * Holds optional proxy address, port, username and password, with the port kept as text rather
 * than a number.
 */
using System.Diagnostics.CodeAnalysis;

namespace WelreLio.Core.AI;

#pragma warning disable CS8618
public class AiProxyTransportConfig
{
    public string? ProxyAddress { get; set; }
    public string? ProxyPort { get; set; }
    public string? ProxyUsername { get; set; }
    public string? ProxyPassword { get; set; }
}
