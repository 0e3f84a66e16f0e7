/*
 * Outcomes of changing the brains directory: success, or the check or step that stopped it.
 */
namespace WelreLio.Client
{
    public enum ChangeBrainsDirectoryResult
    {
        Success,
        PathTooLong,
        NetworkPath,
        CannotMergeExistingBrains,
        DestinationNotEmptyNoExistingBrains,
        DestinationNotEmptyWithLocalBrains,
        MoveOperationFailed,
        RestoreOperationFailed
    }
}
