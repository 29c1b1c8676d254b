/*
 * Four health levels for a service, with Unknown kept apart from the graded three.
 */
namespace TelvoMex.Core.Probing
{
    public enum ServiceHealth
    {
        Healthy = 0,
        Warning = 1,
        Error = 2,
        Unknown = 3
    }
}
