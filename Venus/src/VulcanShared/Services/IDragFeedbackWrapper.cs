/*
 * Contract for drag feedback drawn from an image path: start it, stop it synchronously or
 * asynchronously, and query its state, the cursor position and a dragged object's image path,
 * which may be null.
 */
using System.Threading.Tasks;

namespace VulcanShared.Services
{
    public interface IDragFeedbackWrapper
    {
        Task StartDragFeedbackAsync(string imageSourcePath);
        void StopDragFeedback();
        Task StopDragFeedbackAsync();
        bool IsActive { get; }
        Task<(double X, double Y)> GetCursorPositionAsync();
        Task<string?> GetImagePathAsync(object draggedObjectInfo);
    }
}
