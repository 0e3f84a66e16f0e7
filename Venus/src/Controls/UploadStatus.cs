/*
 * Upload states, from Unknown and Pending through Complete, Cancelled, Rejected.
 */
namespace Venus.Controls
{
    public enum UploadStatus
    {
        Unknown,
        Pending,
        Transferring,
        Complete,
        Cancelled,
        Rejected
    }
}
