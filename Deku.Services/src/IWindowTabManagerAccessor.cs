/*
 * A nullable holder for one window tab manager, set through SetWindowTabManager.
 */
namespace Deku.Services;

public interface IWindowTabManagerAccessor
{
    IWindowTabManager? WindowTabManager { get; }
    void SetWindowTabManager(IWindowTabManager windowTabManager);
}
