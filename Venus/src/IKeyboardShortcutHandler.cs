/*
 * Defines modifier key flags that combine bitwise, for example Ctrl | Shift = 3, and the interface
 * that receives key combos, single key presses, repeats and modifier key state.
 */
using System;
using System.Threading.Tasks;
using Venus.Model;

namespace Venus
{
    [Flags]
    public enum KeyboardKeyModifiers
    {
        None = 0,
        Shift = 1,
        Ctrl = 2,
        Alt = 4,
        Cmd = 8,
        Win = 16
    }

    public interface IKeyboardShortcutHandler
    {
        Task HandleKeyboardShortcutAsync(string keyCombo, bool isEditableElement);

        Task HandleKeyboardSingleKeyPressAsync(string key);

        Task HandleKeyboardShortcutAsyncWithRepeat(string keyCombo, bool isEditableElement, bool isRepeat);

        void UpdateModifierKeyState(bool isOnlyShiftPressed, bool isOnlyAltPressed, bool isCtrlPressed, bool isCmdPressed);
    }
}
