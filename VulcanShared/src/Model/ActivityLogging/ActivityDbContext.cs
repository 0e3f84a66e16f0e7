using Microsoft.EntityFrameworkCore;
using WelreLio.Client.Model.ActivityLogging;

namespace VulcanShared.Model.ActivityLogging
{
    /// <summary>
    /// Represents the db context for the activity logging.
    /// </summary>
    public class ActivityDbContext : DbContext
    {
        /// <summary>
        /// Gets or sets the activities.
        /// </summary>
        public DbSet<Activity> Activities { get; set; }
    }
}
