/*
 * Hands out ActivityDbContext instances through a single factory method.
 */
namespace VulcanShared.Model.ActivityLogging;

public interface IActivityDbContextFactory
{
    ActivityDbContext GetDbContext();
}
