using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// What every probe executor shares: the target screen that runs once before any transport, the
/// refusal of an address family the executor does not carry, and the rules that turn a socket
/// error before the probe reached the wire into either a refusal of the probe method
/// (<see cref="ProbeExecutorUnavailableException"/>) or an unanswered probe.
/// </summary>
public abstract class ProbeExecutorBase : IProbeExecutor
{
    /// <inheritdoc/>
    public abstract ProbeMode Mode { get; }

    /// <inheritdoc/>
    public abstract bool RequiresElevation { get; }

    /// <inheritdoc/>
    public abstract bool HonorsDscp { get; }

    /// <summary>
    /// Whether this executor can send probes to an address of <paramref name="family"/>.
    /// </summary>
    public abstract bool SupportsAddressFamily(AddressFamily family);

    /// <summary>
    /// The logger refusals and pre-wire failures are reported through.
    /// </summary>
    protected abstract ILogger RefusalLogger { get; }

    /// <summary>
    /// Screens the target, then sends one probe through <see cref="SendProbeCoreAsync"/>.
    /// </summary>
    /// <exception cref="InvalidProbeTargetException"><paramref name="targetIp"/> is not an IP address.</exception>
    /// <exception cref="ArgumentException"><paramref name="targetIp"/> is an address TelvoMex never probes (broadcast, multicast, unspecified, reserved).</exception>
    /// <exception cref="ProbeExecutorUnavailableException">This executor does not carry the target's address family, or the probe was refused before the wire.</exception>
    public async Task<ProbeResult> SendProbeAsync(
        string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Refused here, once, identically for every executor, before any socket exists.
        var refusal = ProbeTargetPolicy.Screen(targetIp, out var address);
        if (refusal == ProbeTargetRefusal.NotAnAddress || address is null)
            throw new InvalidProbeTargetException(targetIp, nameof(targetIp));
        if (refusal != ProbeTargetRefusal.None)
            throw new ArgumentException(
                $"'{targetIp}' is not a destination TelvoMex will probe: {DescribeRefusal(refusal)}.",
                nameof(targetIp));

        if (!SupportsAddressFamily(address.AddressFamily))
        {
            var label = ProbeExecutorUnavailableException.ModeLabel(Mode);
            throw new ProbeExecutorUnavailableException(
                Mode,
                $"this {label} probe path does not carry {FamilyName(address.AddressFamily)} destinations such as {targetIp}",
                "Choose ICMP mode for this destination.",
                $"{label} probes are sent over the address families this probe path supports; ICMP mode traces both IPv4 and IPv6.");
        }

        return await SendProbeCoreAsync(targetIp, ttl, config, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one probe to an already screened IP address at <paramref name="ttl"/>.
    /// </summary>
    protected abstract Task<ProbeResult> SendProbeCoreAsync(
        string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct);

    /// <summary>
    /// Opens a socket through <paramref name="factory"/>, or throws the refusal that explains why
    /// this host will not give one. <paramref name="socketLabel"/> names the socket in messages.
    /// </summary>
    protected IRawSocket OpenSocketOrRefuse(
        IRawSocketFactory factory,
        AddressFamily family,
        SocketType socketType,
        ProtocolType protocol,
        ProbeMode mode,
        string socketLabel,
        string targetIp)
    {
        ArgumentNullException.ThrowIfNull(factory);
        try
        {
            return factory.Create(family, socketType, protocol);
        }
        catch (SocketException ex)
        {
            var code = ex.SocketErrorCode;
            ProbeExecutorUnavailableException refusal;
            if (code is SocketError.AddressFamilyNotSupported)
            {
                refusal = new ProbeExecutorUnavailableException(
                    mode,
                    $"this host has no {FamilyName(family)} stack for a {socketLabel} socket ({code})",
                    null,
                    $"No probe to {targetIp} can be sent from this host over {FamilyName(family)}.",
                    ex);
            }
            else if (ProbeExecutorSelection.IsPrivilegeOrSupportRefusal(code))
            {
                var (sudoRemedy, capRemedy) = ProbeExecutorSelection.RemedyForCurrentHost();
                refusal = new ProbeExecutorUnavailableException(
                    mode,
                    $"this process may not open a {socketLabel} socket ({code})",
                    sudoRemedy,
                    capRemedy,
                    ex);
            }
            else
            {
                refusal = new ProbeExecutorUnavailableException(
                    mode,
                    $"a {socketLabel} socket could not be opened ({code}: {ex.Message})",
                    null,
                    null,
                    ex);
            }

            RefusalLogger.LogWarning(ex,
                "{Socket} socket refused for {Target}: {Code}: {Message}",
                socketLabel, targetIp, code, ex.Message);
            throw refusal;
        }
    }

    /// <summary>
    /// Decides what a socket error at <paramref name="step"/>, before the probe reached the wire,
    /// means. A refusal of the probe method (no route, no permission, the option or port refused)
    /// comes back as the exception to throw; an error that only cost this one probe comes back as
    /// <c>null</c>, and the probe is recorded as unanswered.
    /// </summary>
    /// <param name="factory">Used to ask the system for a route when the error claims there is none.</param>
    /// <param name="step">The pre-wire step that failed.</param>
    /// <param name="label">Names the probe in messages.</param>
    /// <param name="targetIp">The probe's destination.</param>
    /// <param name="ex">The socket error.</param>
    /// <param name="sourcePort">The source port the probe asked for, when it asked for one.</param>
    private protected ProbeExecutorUnavailableException? RefusalBeforeTheWire(
        IRawSocketFactory factory,
        PreWireStep step,
        string label,
        string targetIp,
        SocketException ex,
        int? sourcePort = null)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var code = ex.SocketErrorCode;

        if (ProbeExecutorSelection.IsRoutingFailure(code))
        {
            // A host-unreachable on a send can also be a neighbour that did not answer resolution;
            // only the system's own route choice says whether a route exists at all.
            var answer = IPAddress.TryParse(targetIp, out var target)
                ? ProbeRouteCheck.Ask(factory, target)
                : RouteCheckAnswer.Unknown;
            if (answer == RouteCheckAnswer.RouteExists)
                return null;

            return new ProbeExecutorUnavailableException(
                Mode,
                $"this host has no route to {targetIp} ({code}), so no {label} probe left it",
                "Check the network connection and the routing table for this destination.",
                $"Every {label} probe to {targetIp} is refused before it reaches the wire until a route exists.",
                ex);
        }

        if (code == SocketError.AddressAlreadyInUse && step == PreWireStep.Bind)
        {
            return new ProbeExecutorUnavailableException(
                Mode,
                sourcePort is { } port
                    ? $"source port {port} is already in use on this host, so the {label} probe could not be bound to it"
                    : $"no local port could be bound for the {label} probe ({code})",
                "Choose another source port, or stop the program holding this one.",
                null,
                ex);
        }

        if (code == SocketError.AddressNotAvailable)
        {
            return new ProbeExecutorUnavailableException(
                Mode,
                $"the local address needed for {StepPhrase(step)} the {label} probe to {targetIp} is not available ({code})",
                "Check that the network interface is up and has an address.",
                null,
                ex);
        }

        if (ProbeExecutorSelection.IsPrivilegeOrSupportRefusal(code)
            || (code == SocketError.InvalidArgument && step is PreWireStep.Ttl or PreWireStep.Dscp))
        {
            var (sudoRemedy, capRemedy) = ProbeExecutorSelection.RemedyForCurrentHost();
            return step == PreWireStep.Dscp
                ? new ProbeExecutorUnavailableException(
                    Mode,
                    $"the system refused the DSCP marking on the {label} socket ({code})",
                    "Clear the DSCP value, or run elevated so the marking may be set.",
                    sudoRemedy,
                    ex)
                : new ProbeExecutorUnavailableException(
                    Mode,
                    $"the system refused {StepPhrase(step)} the {label} probe to {targetIp} ({code})",
                    sudoRemedy,
                    capRemedy,
                    ex);
        }

        // Anything else (buffer space, an interrupted call, a timeout) cost this probe only.
        return null;
    }

    /// <summary>
    /// Logs a pre-wire failure that was not a refusal, for a probe recorded as unanswered.
    /// </summary>
    protected void LogUnansweredBeforeTheWire(string label, string targetIp, int ttl, SocketError code)
    {
        RefusalLogger.LogDebug(
            "{Label} probe to {Target} at TTL {Ttl} failed before it reached the wire ({Code}); recorded as unanswered",
            label, targetIp, ttl, code);
    }

    private static string StepPhrase(PreWireStep step) => step switch
    {
        PreWireStep.Bind => "binding",
        PreWireStep.Ttl => "setting the TTL on",
        PreWireStep.Dscp => "setting DSCP on",
        PreWireStep.Send => "sending",
        PreWireStep.Connect => "connecting",
        _ => step.ToString(),
    };

    private static string FamilyName(AddressFamily family) => family switch
    {
        AddressFamily.InterNetwork => "IPv4",
        AddressFamily.InterNetworkV6 => "IPv6",
        _ => family.ToString(),
    };

    private static string DescribeRefusal(ProbeTargetRefusal refusal) => refusal switch
    {
        ProbeTargetRefusal.Unspecified => "the unspecified address names no destination",
        ProbeTargetRefusal.LimitedBroadcast => "the limited broadcast address reaches every host on the link",
        ProbeTargetRefusal.Multicast => "a multicast group reaches every member",
        ProbeTargetRefusal.Reserved => "the address lies in a block reserved from use as a destination",
        _ => refusal.ToString(),
    };
}
