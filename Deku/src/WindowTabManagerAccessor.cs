/*
 * Holds the window's WindowTabManager; any IWindowTabManager of another type passed to
 * SetWindowTabManager is stored as null.
 */
using Deku.Services;

namespace Deku;

public class WindowTabManagerAccessor: IWindowTabManagerAccessor
{
    public WindowTabManager WindowTabManager { get; private set; }
 
    IWindowTabManager IWindowTabManagerAccessor.WindowTabManager => WindowTabManager;

    public void SetWindowTabManager(IWindowTabManager windowTabManager)
    {
        WindowTabManager = windowTabManager as WindowTabManager;
    }
}
