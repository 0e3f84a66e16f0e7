/*
 * Declares calls to enter and leave full-screen mode.
 */
namespace Venus.Services
{
    public interface IFullscreenService
    {
        void EnterFullScreen();
        void ExitFullScreen();
    }
}
