/*
 * Trims a link name longer than 1024 characters down to its first 1024, saves the link through the
 * run's data connection, registers its id with the evictor, and records an issue that reports how
 * many characters were removed.
 */
namespace WelreLio.Client.DataIntegrity.Tasks;

using WelreLio.Core;
using WelreLio.Core.Model;

using WelreLio.Sys.Logging;

/// <summary>
/// Checks for links with names longer than 1024 characters and trims them
/// </summary>
public sealed class LinkNameDataIntegrityTask : EntityDataIntegrityTask<Link>
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.DataIntegrity.Tasks.LinkNameDataIntegrityTask");
    /// <inheritdoc />
    public override Task ProcessAsync(DataIntegrityRunContext runContext, Link link)
    {
        bool updated = false;
        // The untrimmed name is kept so the issue text can report the cut length: a 1030-character
        // name gives 1030 - 1024 = 6.
        var name = link.Name;
        // Null and whitespace-only names are skipped, even when a whitespace-only name is longer
        // than 1024 characters.
        if (!string.IsNullOrWhiteSpace(link.Name) && link.Name.Length > 1024)
        {
            logger.Warn($"Link name exceeds {1024} characters. Trimming. LinkId: {link.Id}.");
            // Remove(1024) keeps characters 0 to 1023, so the result is exactly 1024 characters
            // long.
            link.Name = link.Name.Remove(1024);
            updated = true;
        }

        if (updated)
        {
            runContext.DataConnection.UpdateSyncable(link);
            runContext.Evictor.WithLinks(link.Id);
        }

        if (updated)
        {
            runContext.Issues.Add(new()
            {
                ShortDescription = Localization.GetText("DataIntegrity.TrimmedLinkNameShortDescription"),
                LongDescription = Localization.GetText("DataIntegrity.TrimmedLinkNameLongDescription", (name.Length - 1024).ToString()),
                Entity = link
            });
        }
        return Task.CompletedTask;
    }
}
