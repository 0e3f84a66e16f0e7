/*
 * Probe lifecycle: not started, running, then completed or failed.
 */
namespace Venus.Model
{
    public enum ProbeState
    {
        NotStarted,
        Running,
        Completed,
        Failed
    }
}
