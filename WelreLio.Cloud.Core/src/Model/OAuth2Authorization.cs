using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// A user's grant at an OAuth2 provider (e.g. Google calendar access), with its tokens and state.
/// </summary>
public sealed class OAuth2Authorization : EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<OAuth2Authorization>();
        BuildModel(isSqlite, entity);
        entity.ToTable("OAuth2Authorizations");
        entity.HasIndex(m => m.UserId);
    }

    public Guid UserId { get; set; }
    public OAuth2ProviderType ProviderType { get; set; }
    public OAuth2AuthorizationState AuthorizationState { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public DateTime CreationDateTime { get; set; }
}
