namespace Venus.CommandManager;

/// <summary>
/// Modifier state reported by the keyboard script's getAllModifierStates.
/// </summary>
public class ModifierKeyState
{
    public bool IsOnlyShiftPressed { get; set; }
    public bool IsOnlyAltPressed { get; set; }
}
