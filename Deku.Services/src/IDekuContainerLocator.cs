/*
 * Holds the current Deku container; shown callers treat Current as possibly null.
 */
namespace Deku.Services;

public interface IDekuContainerLocator
{
    IDekuContainer? Current { get; }
    bool IsAvailable { get; }
    void SetCurrent(IDekuContainer container);
    void Remove(IDekuContainer container);
}
