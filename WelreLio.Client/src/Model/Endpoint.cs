using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model;

/// <summary>
/// A server the client can sign in to; Value is its base URL. The addresses below stand in for the
/// product's cloud servers, which this build does not reach.
/// </summary>
[Table("Endpoints")]
public class Endpoint : ClientEntityBase
{
    public static readonly Guid ENDPOINT_DEAULT_CLOUD = new Guid("00000000-0000-0000-0000-00000000c10d");

    public const string PRODUCTION_URL = "https://api.vendor.example/";
    public const string OLD_PRODUCTION_URL = "https://api-old.vendor.example/";
    public const string INTERNAL_URL = "https://api-internal.vendor.example/";
    public const string DEFAULT_FRONTEND_BASE_URL = "https://app.vendor.example";

    /// <summary>An endpoint found by configuration discovery; it is listed but never stored.</summary>
    public static Endpoint? DiscoveredEndpoint { get; private set; }

    /// <summary>Set by configuration discovery to turn off the default cloud endpoint.</summary>
    public static bool IsDefaultDisabled { get; set; }

    public string? Name { get; set; }
    public string? Value { get; set; }

    public static Endpoint Create(string name, string value)
    {
        return new Endpoint { Id = Guid.NewGuid(), Name = name, Value = value };
    }

    public static void SetDiscoveredEndpoint(string name, string url)
    {
        DiscoveredEndpoint = new Endpoint { Id = WelreLio.Sys.GuidUtility.Create(ENDPOINT_DEAULT_CLOUD, url), Name = name, Value = url };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        BuildModel(isSqlite, modelBuilder.Entity<Endpoint>());
    }
}
