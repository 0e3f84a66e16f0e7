using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// <para>Used for (un)registration challanges.</para>
/// </summary>
public sealed class VerificationCode : EntityBase
{
    /// <summary>
    /// <para>Registers the schema definition in the pocket database schema.</para>
    /// </summary>
    /// <param name="isSqlite">Driver type.</param>
    /// <param name="modelBuilder">Injected.</param>
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        // Maps VerificationCodes. On SQLite the user Guid is stored as text and the creation time
        // as ticks.
        EntityTypeBuilder<VerificationCode> entity = modelBuilder.Entity<VerificationCode>();
        // Shared EntityBase mapping applies first.
        BuildModel(isSqlite, entity);
        entity.ToTable("VerificationCodes");

        // Only CreationDateTime and UserId are converted; EmailAddress keeps the default mapping.
        if (isSqlite)
        {
            //DateTime
            entity.Property(m => m.CreationDateTime).HasConversion<long>(new DateTimeToTicksConverter());

            //GUID
            entity.Property(m => m.UserId).HasConversion<string>();
        }
    }

    //Factory
    public static VerificationCode Create(Guid userId, string emailAddress)
    {
        // The code's Id is a fresh Guid. CreationDateTime is UTC so that expiry checks can compare
        // it with UtcNow.
        VerificationCode result = new VerificationCode();
        result.Id = Guid.NewGuid();

        //Time Limited Creation
        result.CreationDateTime = DateTime.UtcNow;

        // The email address is stored as given, and no user-to-address consistency is checked
        // here.
        result.UserId = userId;
        result.EmailAddress = emailAddress;

        return result;
    }

    /// <summary>
    /// <para>Utc time when this verification was created.</para>
    /// </summary>
    public DateTime CreationDateTime { get; set; }

    /// <summary>
    /// <para>To whom this verification is assigned.</para>
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// <para>To what email address this verification is assigned.</para>
    /// </summary>
    public string EmailAddress { get; set; }
}
