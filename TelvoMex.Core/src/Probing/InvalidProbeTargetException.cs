using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Caller passed anything that isn't an IP address — a hostname, most often.
/// </summary>
public sealed class InvalidProbeTargetException : ArgumentException
{
    /// <summary>The string that was passed: a hostname, most often; <c>null</c> if nothing was passed at all.</summary>
    public string? Target { get; }

    /// <summary>
    /// A null target shows as "&lt;null&gt;" in the message, while Target itself keeps the null.
    /// </summary>
    public InvalidProbeTargetException(string? target, string paramName)
        : base(
            $"'{target ?? "<null>"}' is not an IP address. IProbeExecutor.SendProbeAsync " +
            "takes a resolved destination address — hostnames are resolved by the caller, before the " +
            "probe path, so that the broadcast/multicast screen sees the address the packet will go to.",
            paramName)
    {
        Target = target;
    }
}
