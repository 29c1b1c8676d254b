/*
 * Whether a route uses one path, equal-cost or unequal-cost paths, or is unknown.
 */
namespace TelvoMex.Core.Routing
{
    public enum PathSharing
    {
        Single = 0,
        EqualCost = 1,
        UnequalCost = 2,
        Unknown = 3
    }
}
