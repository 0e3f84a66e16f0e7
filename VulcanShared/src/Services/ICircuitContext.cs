/*
 * Exposes the context's window id and whether it is initialized.
 */
namespace VulcanShared.Services;

public interface ICircuitContext
{
    int WindowId { get; }
    bool IsInitialized { get; }
}
