using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// <para><b>Role:</b> Maps an OIDC identity (provider + subject) to a WelreLio user account.</para>
/// <para>If multiple providers are used, the user can log in with any of them.</para>
/// </summary>
public sealed class UserExternalIdentity : EntityBase
{
    /// <summary>
    /// <para>Registers the schema definition in the pocket database schema.</para>
    /// </summary>
    /// <param name="isSqlite">Driver type.</param>
    /// <param name="modelBuilder">Injected.</param>
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        // Maps the link between external identities and users.
        EntityTypeBuilder<UserExternalIdentity> entity = modelBuilder.Entity<UserExternalIdentity>();
        // Shared EntityBase mapping.
        BuildModel(isSqlite, entity);
        entity.ToTable("UserExternalIdentities");

        // Scalar types
        entity.Property(e => e.Provider).IsRequired().HasMaxLength(50);
        // Provider plus Subject form the unique key. The same subject under a different provider
        // is a separate identity.
        entity.Property(e => e.Subject).IsRequired().HasMaxLength(255); // OIDC 'sub' claim
        entity.Property(e => e.EmailAtLinkTime).HasMaxLength(255);
        entity.Property(e => e.Connection).HasMaxLength(100); // e.g. google-oauth2, github, Username-Password-Authentication

        // Unique constraint: one external identity can only be linked to one WelreLio account
        entity.HasIndex(e => new { e.Provider, e.Subject }).IsUnique();
        // A user may have several identities, and this index serves lookups by owner.
        entity.HasIndex(e => e.UserId);

        // On SQLite the user Guid is stored as text and timestamps as ticks.
        if (isSqlite)
        {
            // Guid
            entity.Property(m => m.UserId).HasConversion<string>();

            //DateTime
            entity.Property(m => m.CreationDateTime).HasConversion<long>(new DateTimeToTicksConverter());
            // LastUsedDateTime is non-nullable, so it always holds a value, even when it was never
            // set.
            entity.Property(m => m.LastUsedDateTime).HasConversion<long>(new DateTimeToTicksConverter());
        }
    }

    /// <summary>
    /// <para>Guid of the owner WelreLio user.</para>
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// <para>The provider of this identity. This is the issuer of the OIDC.</para>
    /// </summary>
    public string Provider { get; set; }

    /// <summary>
    /// <para>This is the 'sub' claim from the OIDC, which corresponds to the OIDC identity owner.</para>
    /// </summary>
    public string Subject { get; set; }

    /// <summary>
    /// <para>Backup of email for this provider.</para>
    /// </summary>
    public string EmailAtLinkTime { get; set; }

    /// <summary>
    /// <para>Did provider flag the email as verified?</para>
    /// </summary>
    public bool EmailVerifiedAtLinkTime { get; set; }

    /// <summary>
    /// <para>e.g. google-oauth2, Auth0, Username-Password-Authentication</para>
    /// </summary>
    public string Connection { get; set; }

    /// <summary>
    /// <para>Creation timestamps.</para>
    /// </summary>
    public DateTime CreationDateTime { get; set; }
    /// <summary>
    /// <para>Last use timestamp.</para>
    /// </summary>              
    public DateTime LastUsedDateTime { get; set; }
}
