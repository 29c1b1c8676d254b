/*
 * How sure a routing-dialect detection is, from certain down to unknown.
 */
namespace TelvoMex.Core.Routing
{
    public enum DialectConfidence
    {
        Certain = 0,
        Probable = 1,
        Ambiguous = 2,
        Unknown = 3
    }
}
