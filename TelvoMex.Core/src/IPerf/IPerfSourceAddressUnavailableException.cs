using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// Thrown when the OPERATING SYSTEM refuses the local Source NIC address bind
/// needed to connect or listen. The stable <see cref="Token"/> prefix is what
/// outcome logs key on; the wording after it carries the actionable cause.
/// </summary>
public sealed class IPerfSourceAddressUnavailableException : IOException {
    /// <summary>
    /// Stable outcome-log token for a Source NIC bind the operating
    /// system refused.
    /// </summary>
    public const string Token = "source-bind:refused";

    internal IPerfSourceAddressUnavailableException(IPAddress sourceAddress, SocketException inner)
        : base(Describe(sourceAddress, inner), inner)
    {
        SourceAddress = sourceAddress;
    }

    /// <summary>The requested Source NIC IP address the OS refused to bind on.</summary>
    public IPAddress SourceAddress { get; }

    /// <summary>
    /// Classifies the bind failure into actionable, stable text.
    /// </summary>
    public static string Describe(IPAddress sourceAddress, SocketException ex) {
        // Both arguments are dereferenced in the text. Because this runs from the base constructor
        // call, a null fails here before the instance exists.
        ArgumentNullException.ThrowIfNull(sourceAddress);
        ArgumentNullException.ThrowIfNull(ex);

        // Token comes first because outcome logs key on this prefix. The OS message loses its
        // trailing period so the parenthesis closes cleanly.
        return $"{Token}: the Source NIC address {sourceAddress} is not one this computer holds " +
               $"({ex.SocketErrorCode}/{ex.NativeErrorCode}: {ex.Message.TrimEnd().TrimEnd('.')}). " +
               "Choose another Source NIC, or Any.";
    }
}
