/*
 * Carries one queued import's parameters from the queueing call to the worker that runs it.
 */
using WelreLio.Client;
using WelreLio.Core.Model;

namespace VulcanShared.Model;

public class ImportSettings
{
    public ImportType ImportType { get; set; }
    public Guid ClientId { get; set; }
    public Guid UserId { get; set; }
    public string Path { get; set; }
    public Guid Id { get; private set; }
    public BrainContext? ExistingBrainContext { get; set; }
    public Func<string, string>? ResolveSymbolicLink { get; set; }
    public bool CreateThoughtsForFiles { get; set; }

    public ImportSettings()
    {
        // Each instance gets a fresh Id, which the importer uses as the id of its client
        // notifications.
        Id = Guid.NewGuid();
    }
}
