/*
 * Worker activity states and worker kinds; implicit values continue after 0 (Idle 1, Ingress 2).
 */
namespace WelreLio.Cloud.Core
{
    public enum TaskWorkerState
    {
        Undefined = 0,
        Idle,
        Working,
    }

    public enum TaskWorkerType
    {
        Undefined = 0,
        Egress,
        Ingress,
    }
}
