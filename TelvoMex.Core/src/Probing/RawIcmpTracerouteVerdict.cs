using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// What a real ICMP traceroute is worth on this computer. It does not stop at whether a raw ICMP
/// socket opens; it checks whether an ICMP Time Exceeded provoked by a probe from that socket
/// actually arrives on it.
/// </summary>
/// <remarks>
/// This class deliberately does not try to classify the cause of any silence. It only reports,
/// faithfully, what this device's raw-socket path actually delivered.
/// </remarks>
public sealed class RawIcmpTracerouteVerdict
{
	/// <summary>
	/// Every verdict goes through this constructor; only Refused passes a headline shorter than its
	/// summary.
	/// </summary>
	private RawIcmpTracerouteVerdict(RawIcmpTracerouteOutcome outcome, string summary,
		RawIcmpTracerouteEvidence? evidence, string? headline = null)
	{
		Outcome = outcome;
		Summary = summary;
		Evidence = evidence;
		Headline = headline ?? summary;
	}

	/// <summary>What the measurement found — <c>Confirmed</c>, <c>Refused</c>, <c>Unconfirmed</c> or <c>Unmeasured</c>.</summary>
	public RawIcmpTracerouteOutcome Outcome { get; }
	public string Summary { get; }

	/// <summary>
	/// Short statement of this verdict, for any surface that does not show the full summary.
	/// </summary>
	public string Headline { get; }
	/// <summary>
	/// Null for every verdict except Confirmed and Refused, which only a completed measurement
	/// builds.
	/// </summary>
	public RawIcmpTracerouteEvidence? Evidence { get; }

	public static RawIcmpTracerouteVerdict Unconfirmed(string reason) => new(
		RawIcmpTracerouteOutcome.Unconfirmed,
		$"the raw-socket probe path could not be measured on this computer: {reason}",
		evidence: null);

	/// <summary>
	/// For when the measurement never ran at all — as opposed to <see cref="Unconfirmed"/>, which
	/// means it ran and couldn't reach a conclusion.
	/// </summary>
	public static RawIcmpTracerouteVerdict NotAttempted(string reason) => new(
		RawIcmpTracerouteOutcome.Unmeasured,
		$"the raw-socket probe path has not been measured on this computer yet — {reason}, and TelvoMex measures it when a trace starts",
		evidence: null);

	/// <summary>
	/// Built only from a completed run; any Time Exceeded on the raw socket settles it, whatever
	/// the reference or loopback control saw.
	/// </summary>
	private static RawIcmpTracerouteVerdict Confirmed(RawIcmpTracerouteEvidence evidence) => new(
		RawIcmpTracerouteOutcome.Confirmed,
		$"a raw ICMP socket received an ICMP Time Exceeded on this computer ({evidence.Counters})",
		evidence);

	/// <summary>
	/// Needs all three: zero Time Exceeded on the raw socket, a reference responder, and an
	/// answered loopback control.
	/// </summary>
	private static RawIcmpTracerouteVerdict Refused(RawIcmpTracerouteEvidence evidence) => new(
		RawIcmpTracerouteOutcome.Refused,
		$"a raw ICMP socket on this computer is not given ICMP Time Exceeded messages: " +
		$"{evidence.ProbesSent} TTL-limited probes received none, while the operating system's own " +
		$"ICMP path received one from {evidence.ReferenceTtlExpiredResponder} in the same moment " +
		$"and the socket's loopback control answered ({evidence.Counters})",
		evidence,
		headline: "a raw ICMP socket on this computer is not given ICMP Time Exceeded messages");

	/// <summary>The shared starting point before anything has measured the raw path.</summary>
	public static RawIcmpTracerouteVerdict Unmeasured { get; } = new(
		RawIcmpTracerouteOutcome.Unmeasured,
		"the raw-socket probe path has not been measured on this computer yet — TelvoMex measures it when a trace starts",
		evidence: null);

	public static class Probe
	{
		/// <summary>Loopback is the host's own network stack — it can only fail to answer if the socket itself is dead.</summary>
		public const string LoopbackControlTarget = "127.0.0.1";

		/// <summary>
		/// Three probes, so a full run sends 3, carrying IDs 0x8901, 0x8902 and 0x8903.
		/// </summary>
		public static readonly int[] TtlLadder = new[] { 1, 2, 3 };
		public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(3);

		// Well above the ladder, so the loopback control is not cut short by a TTL left over from it.
		private const int LoopbackControlTtl = 64;

		// Payload size of every probe sent here, raw and reference alike.
		private const int ControlPayloadSize = 32;

		/// <summary>
		/// Lies outside the 0x8901–0x8903 range the ladder's probes use.
		/// </summary>
		private const ushort LoopbackId = 0x89FF;

		/// <summary>
		/// Measures, across <see cref="TtlLadder"/>, whether a raw ICMP socket on this computer is
		/// given the ICMP Time Exceeded messages a TTL-limited probe from it provokes, and what
		/// the operating system's own ICMP path (via <paramref name="referenceChannel"/>) heard in
		/// the same window for contrast.
		/// </summary>
		/// <param name="socketFactory">Creates the raw ICMP socket that is measured.</param>
		/// <param name="referenceChannel">
		/// The operating system's own ICMP path. What it heard during this window grounds "the network
		/// really sent one" independently of the raw socket. Null is allowed; a silent raw socket then
		/// cannot be reported as refused.
		/// </param>
		public static async Task<RawIcmpTracerouteVerdict> MeasureAsync(
			IRawSocketFactory socketFactory, IProbeExecutor? referenceChannel,
			string targetIp, TimeSpan window, ILogger logger, CancellationToken ct = default)
		{
			ArgumentNullException.ThrowIfNull(socketFactory);
			ArgumentNullException.ThrowIfNull(logger);

			// A refusal or a null address both stop here, before any socket exists.
			if (ProbeTargetPolicy.Screen(targetIp, out var target) != ProbeTargetRefusal.None || target == null)
				return NotAttempted($"'{targetIp}' is not a destination TelvoMex will probe");

			// The ladder is IPv4's own TTL machinery.
			if (target.AddressFamily != AddressFamily.InterNetwork)
				return NotAttempted("the destination is not IPv4, and only the IPv4 raw path is measured");

			// Started before the socket opens, so the recorded duration and the read loop's time
			// check both include setup and sending.
			var sw = Stopwatch.StartNew();
			IRawSocket? socket = null;
			try
			{
				try
				{
					// Only a SocketException becomes a verdict here; anything else the factory
					// throws propagates.
					socket = socketFactory.Create(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
				}
				catch (SocketException ex)
				{
					// This device cannot open a raw ICMP socket at all.
					return Unconfirmed($"a raw ICMP socket could not be opened ({ex.SocketErrorCode})");
				}

				// Requested once, before anything is sent.
				IcmpReceiveBuffer.Request(socket);

				// Milliseconds truncated to int: a window of 2.5009 s becomes 2500.
				socket.ReceiveTimeout = (int)window.TotalMilliseconds;
				socket.SendTimeout = (int)window.TotalMilliseconds;

				// What the OS-managed channel heard during this exact window — the thing distinguishing
				// measured silence from silence nothing even tried to measure.
				var referenceTask = RunReferenceAsync(referenceChannel, targetIp, window, ct);

				// Counts only sends that completed; a SocketException mid-ladder leaves through
				// the catch below instead.
				int sent = 0;
				foreach (int ttl in TtlLadder)
				{
					// Changes only the IP header on the same socket, so every probe below travels
					// this socket's one path.
					socket.SetSocketOption(SocketOptionLevel.IP,
						SocketOptionName.IpTimeToLive, ttl);

					// The same value serves as both identifier and sequence number; TTL 2 gives
					// 0x8902.
					var packet = IcmpPacketHelper.BuildEchoRequest(
						AddressFamily.InterNetwork, ProbeId(ttl), ProbeId(ttl),
						ControlPayloadSize);

					// Port 0, since ICMP has no ports.
					await socket.SendToAsync(packet, SocketFlags.None, new IPEndPoint(target, 0), ct).ConfigureAwait(false);
					sent++;
				}

				// Reset first, then probe loopback — a hop TTL set above would otherwise still apply
				// to the control.
				socket.SetSocketOption(SocketOptionLevel.IP,
					SocketOptionName.IpTimeToLive, LoopbackControlTtl);
				var control = IcmpPacketHelper.BuildEchoRequest(
					AddressFamily.InterNetwork, LoopbackId, LoopbackId,
					ControlPayloadSize);
				await socket.SendToAsync(control, SocketFlags.None, new IPEndPoint(IPAddress.Loopback, 0), ct).ConfigureAwait(false);

				// Read only after every probe and the control are sent, while the reference task
				// runs alongside.
				var (timeExceeded, echoReply, loopbackAnswered) = await ReadAsync(socket, window, sw, ct).ConfigureAwait(false);
				// Awaited after the read, so both channels have covered the same window before any
				// verdict is drawn.
				string? referenceTtlExpiredResponder = await referenceTask.ConfigureAwait(false);

				sw.Stop();
				var evidence = new RawIcmpTracerouteEvidence(targetIp, sent, timeExceeded,
					echoReply, loopbackAnswered, referenceTtlExpiredResponder, sw.Elapsed);
				logger.LogDebug("Raw ICMP traceroute measurement: {Counters}", evidence.Counters);

				if (timeExceeded > 0) return Confirmed(evidence);

				// Only the contrast turns "this socket heard nothing" into a verdict. Without it, silence
				// is also what a path that answered nothing at all looks like.
				if (referenceTtlExpiredResponder == null)
					return Unconfirmed("no ICMP Time Exceeded reached the raw socket, and no other " +
						"channel saw one either — the path answered nothing in this moment, so there " +
						"is nothing to compare against");
				// Silence on the raw socket is only evidence if the socket could hear anything at all.
				if (!loopbackAnswered) return Unconfirmed(
					"no ICMP Time Exceeded reached the raw socket, and the socket's own loopback " +
					"control went unanswered too — the socket received nothing at all, so nothing " +
					"was ruled out");

				// The reference heard a Time Exceeded and the socket heard its own loopback, so
				// its silence on Time Exceeded is measured.
				return Refused(evidence);
			}
			catch (OperationCanceledException)
			{
				// A cancel, not a measurement outcome — let it propagate.
				throw;
			}
			catch (SocketException ex)
			{
				// Covers option setting, sends and receives alike.
				return Unconfirmed($"the measurement failed on the socket ({ex.SocketErrorCode})");
			}
			finally
			{
				// Null when the factory threw; otherwise runs on every return and on cancellation.
				socket?.Dispose();
			}
		}

		/// <summary>
		/// Unchecked so a TTL past 0x76FF wraps around instead of throwing; TTL 1 gives 0x8901.
		/// </summary>
		private static ushort ProbeId(int ttl) => unchecked((ushort)(0x8900 + ttl));

		/// <summary>
		/// Watches for ICMP Time Exceeded (a reply to a TTL-limited probe) and ICMP Echo Reply
		/// (the loopback control arriving back on this same socket) until the window ends.
		/// </summary>
		private static async Task<(int TimeExceeded, int EchoReply, bool LoopbackAnswered)> ReadAsync(
			IRawSocket socket, TimeSpan window, Stopwatch sw, CancellationToken ct)
		{
			// One Ethernet-MTU-sized datagram per receive.
			var buffer = new byte[1500];
			var from = new IPEndPoint(IPAddress.Any, 0);
			int timeExceeded = 0, echoReply = 0;
			bool loopbackAnswered = false;

			// Linked, so either the caller's token or the window deadline ends a pending receive.
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// Counts from here, while the loop test counts from the measurement's start, so a
			// receive already pending can run up to a full window past this point.
			deadline.CancelAfter(window);

			try
			{
				while (sw.Elapsed < window)
				{
					var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, from, deadline.Token).ConfigureAwait(false);
					byte type = IcmpPacketHelper.ParseIcmpTypeCode(buffer, result.ReceivedBytes).Item1;
					var responder = ((IPEndPoint)result.RemoteEndPoint).Address;

					if (type == 11)
					{
						timeExceeded++;
						// The count is therefore only ever 0 or 1, and echo replies after it go
						// unread.
						break; // One Time Exceeded already settles this — nothing more is needed.
					}
					if (type == 0)
					{
						echoReply++;
						// Any echo reply from loopback counts; the ID is not matched.
						if (IPAddress.IsLoopback(responder))
							loopbackAnswered = true;
					}
					await Task.Yield();
				}
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				// Only the window's own deadline ends the loop here — the outer token is still
				// alive, which is what tells the two apart. The counts gathered so far are the answer.
			}

			return (timeExceeded, echoReply, loopbackAnswered);
		}

		/// <summary>
		/// Records whether the operating system's own ICMP path, through <paramref name="reference"/>,
		/// heard an ICMP Time Exceeded during this window, and from whom.
		/// </summary>
		private static async Task<string?> RunReferenceAsync(
			IProbeExecutor? reference, string targetIp, TimeSpan window, CancellationToken ct)
		{
			// No reference means no responder, so a silent raw socket can never be reported as
			// refused.
			if (reference == null) return null;
			try
			{
				// A single TTL-1 probe, bounded by the same window as the raw-socket run.
				var result = await reference.SendProbeAsync(targetIp, 1, new ProbeSessionConfig
				{
					Target = targetIp, ResolvedIp = targetIp, Mode = ProbeMode.Icmp,
					Timeout = window, PayloadSize = ControlPayloadSize
				}, ct).ConfigureAwait(false);
				// Only type 11 counts; an echo reply or any other type records no responder.
				return result.IcmpType == 11 ? result.ResponderIp : null;
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				// A window timeout — an unanswered window records as no responder.
				return null;
			}
#pragma warning disable CA1031
			catch (Exception)
			{
				// Any other reference-path failure only weakens what Refused can conclude — it never
				// short-circuits the raw-socket measurement this is running alongside.
				return null;
			}
#pragma warning restore CA1031
		}
	}
}
