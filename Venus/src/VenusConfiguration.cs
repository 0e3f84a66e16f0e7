/*
 * Holds the favicon cache path and servlet settings that Startup reads from configuration.
 */
namespace Venus;

public class VenusConfiguration
{
    public string FaviconCachePath { get; set; }
    public string FaviconServlet { get; set; }
}
