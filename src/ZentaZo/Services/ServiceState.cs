/*
 * States a service can report: stopped, starting, running or failed.
 */
namespace ZentaZo.Services;

public enum ServiceState
{
    Stopped,
    Starting,
    Running,
    Error,
}
