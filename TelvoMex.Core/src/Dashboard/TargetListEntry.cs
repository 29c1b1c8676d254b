using System.Diagnostics.CodeAnalysis;

namespace TelvoMex.Core.Dashboard
{
    /// <summary>
    /// One row of the Dashboard's saved target list: what to watch and how.
    /// </summary>
    /// <remarks>
    /// <see cref="Mode"/> defaults to <c>ping</c>. Keeping mode per row,
    /// rather than one mode for the whole list, lets you mix targets
    /// watched in different ways in one watch session.
    /// <see cref="TcpPorts"/> holds the ports a row is watched on.
    /// </remarks>
    public record TargetListEntry
    {
        /// <summary>
        /// Target is the only required field. The others default to empty strings rather than null,
        /// so a saved row missing them still reads cleanly.
        /// </summary>
        public required string    Target   { get; init; }
        public          string    Label    { get; init; } = "";
        public          string    Group    { get; init; } = "";
        public          string    Mode     { get; init; } = "ping";
        public          string    TcpPorts { get; init; } = "";
    }
}
