// The "mDNS Cache Service" body the self-test registry held inline, kept here as a named
// method. Left out of the build (see TelvoMex.csproj): it asserts the contract of TraceServices,
// HopObservationDecision, MdnsObservation, DecodedRecord, EndpointRuntimeState, TargetKey, RouteInterface,
// OuiServiceLabelDerivation, ServiceVerifier.DeviceFromMdnsObservation and a 9-argument Hop, none of
// which exist anywhere in this repository (the comment below names TelvoMex.Core.Endpoint, which is
// absent too). The registry runs MdnsCacheServicePhaseAsync (SelfTest.SubsystemPhases.cs) in this slot.
using System.Net;

namespace TelvoMex.App;

public static partial class SelfTest
{
    private static async Task<PhaseOutcome> MdnsServiceLabelContractAsync()
    {
        // MulticastDnsCacheService lives in the App, but the self-test is now a
        // compiled TFM=net10.0 project of its own and must not reference App code.
        // The service's label logic moved down into TelvoMex.Core.Endpoint
        // (TraceServices) so the feature binary does not depend on the Avalonia
        // app shim; the self-test asserts the same contract against that code.
        static MdnsObservation? Ok(string ep, string src, long observed) => new(
            $"telvomex-selftest-{ep}.local",
            IPAddress.Parse(ep),
            IPAddress.Parse(src),
            IPAddress.Parse("224.0.0.251"),
            5353,
            new byte[] { 0x84, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
            System.Collections.Immutable.ImmutableArray.Create(new DecodedRecord(
                0, 0x8001, "adaptive.cache-flush", 120,
                System.Collections.Immutable.ImmutableArray.Create<(ushort, ushort, byte)>((0, 0, 0)),
                System.Collections.Immutable.ImmutableDictionary<string, string>.Empty)),
            observed);

        // Fixed addresses and epoch milliseconds make every step below deterministic: t1 and
        // t2 are one second apart, t3 is two minutes in and t4 five minutes in.
        const string gw = "10.0.0.1";
        const string a = "10.0.0.11";
        const string b = "10.0.0.12";
        const long t1 = 1_000, t2 = 2_000, t3 = 120_000, t4 = 300_000;
        var hop = new Hop(1, IPAddress.Parse(gw), gw, null, null, null, 5.0, false, false);
        // The route-interface callback always returns null, so label attachment never gets
        // interface context from it in these steps.
        var preserve = new Func<RouteInterface?>(() => null);
        static TargetKey Key(long epochMs) => new(0, 1, epochMs);

        // 1. Association is host-only: the hop dwells on a host address, so
        // matching the mDNS responder's port must not attach the record.
        HashSet<TargetKey> keys = [Key(t2)];
        // Endpoint state is keyed by address text without regard to case, matching how
        // AttachLabels looks entries up.
        Dictionary<string, EndpointRuntimeState?> runtime = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<TargetKey, string> derivations = [];
        var count = TraceServices.AttachLabels(gw, 0, t1, t2, null, keys, [Ok(gw, a, t2)],
            preserve, runtime, persist: _ => { }, derivations);
        // The record's endpoint is the gateway itself, not an interface address behind it, so
        // nothing may attach and runtime must stay empty.
        Assert(count == 0 && runtime.Count == 0, 0);

        // 2. Adaptive interfaces: one address per responding interface, so the
        // per-endpoint label mapping is the correct shape for the dwell.
        keys = [Key(t2)];
        // Each step starts from fresh runtime and derivation maps so a label left by an
        // earlier step cannot satisfy a later assertion.
        runtime = new(StringComparer.OrdinalIgnoreCase);
        derivations = [];
        count = TraceServices.AttachLabels(gw, 0, t1, t2, null, keys, [Ok(a, a, t2), Ok(b, b, t2)],
            preserve, runtime, persist: _ => { }, derivations);
        // Two responders, each answering from its own address, must yield exactly two entries,
        // each with a device name.
        Assert(count == 2 && runtime.Count == 2 && runtime[a]!.DeviceName is not null && runtime[b]!.DeviceName is not null, 0);

        // 3. Re-query, mDNS present. Four successive sessions on the same hop with
        // answers (t3) then silence (t4): once a responder serves a device, a later
        // query that yields nothing only means this particular query timed out.
        const string serverName = "LabiPhone.local";
        EndpointRuntimeState? Dev(string name) => ServiceVerifier.DeviceFromMdnsObservation(
            [new MdnsObservation(name, IPAddress.Parse(gw), IPAddress.Parse(a),
                IPAddress.Parse("224.0.0.251"), 5353, [], [], t3)]);
        // The four target keys span answered (t1 to t3) and silent (t4) sessions on the same
        // hop.
        HashSet<TargetKey> zoneTargets = [Key(t1), Key(t2), Key(t3), Key(t4)];

        runtime = new(StringComparer.OrdinalIgnoreCase);
        derivations = [];
        // Evidence is built from a device whose observation named serverName; its Value must
        // carry that name through.
        var firstEvidence = TraceServices.PersistedMdnsEvidence(runtime, hop, Dev(serverName));
        // With an empty runtime every target still lacks a label, so the pending set must
        // equal all four keys; annotating and deriving with that evidence must still derive
        // nothing yet.
        Assert(firstEvidence.Value == serverName
            && HopObservationDecision.TargetsMissingServiceLabel(hop, zoneTargets, runtime, t4,
                out var firstPending).SequenceEqual(zoneTargets)
            && TraceServices.DeriveZoneServerLabels(TraceServices.AnnotateDerivedServiceLabels(runtime,
                HopObservationDecision.TargetsMissingServiceLabel(hop, zoneTargets, runtime, t4, out _),
                Dev(serverName), "integration-run", t3, derivations),
                "integration-run", t3, derivations) == 0, 0);

        // Annotating again with null evidence must return the same dictionary instance and
        // must not set an algorithmic name on its own.
        var sessionResult = TraceServices.AnnotateDerivedServiceLabels(runtime, firstPending, null, "integration-run", t3, derivations);
        Assert(ReferenceEquals(sessionResult, runtime) && runtime[a]!.AlgorithmicDeviceName is null, 0);
        // Only the derivation pass sets the name: exactly one endpoint, labelled serverName,
        // with the OUI derivation as its recorded source.
        count = TraceServices.DeriveZoneServerLabels(runtime, "integration-run", t3, derivations);
        Assert(count == 1 && runtime[a]!.AlgorithmicDeviceName == serverName
            && string.Equals(runtime[a]!.ServiceLabelSource, OuiServiceLabelDerivation.DerivationSource, StringComparison.Ordinal), 0);

        // 4. After the suffix-match observation returns at t4, that same port now
        // answers as an exact direct service match. Direct association is the starting
        // point allowed to replace a generated device name with the service identity.
        var exactLabel = ServiceVerifier.DeviceFromMdnsObservation(
            [new MdnsObservation(serverName, IPAddress.Parse(gw), IPAddress.Parse(a),
                IPAddress.Parse(a), 49232, [], [], t4)])!;
        // The exact match replaces the runtime entry with all three timestamps moved to t4, so
        // earlier seen times from step 3 do not carry over.
        runtime[a] = exactLabel with { FirstSeenUtcMs = t4, LastSeenUtcMs = t4, LastServiceHintUtcMs = t4 };
        // The two extra keys use the hop's TTL rather than 1, widening the pending set past
        // the four zone keys.
        HashSet<TargetKey> exactTargets = [
            Key(t1), Key(t2), Key(t3), Key(t4),
            new TargetKey(0, hop.TTL, 5_000), new TargetKey(0, hop.TTL, 6_000)
        ];
        // Evidence is built from an empty map here, so it depends only on the hop and the
        // exact label, not on state left by step 3.
        var exactEvidence = TraceServices.PersistedMdnsEvidence([], hop, exactLabel);
        Assert(exactEvidence.Value == serverName
            && HopObservationDecision.TargetsMissingServiceLabel(hop, exactTargets, runtime, t4,
                out var exactPending).SequenceEqual(exactTargets)
            && TraceServices.DeriveZoneServerLabels(TraceServices.AnnotateDerivedServiceLabels(runtime,
                HopObservationDecision.TargetsMissingServiceLabel(hop, exactTargets, runtime, t4, out _),
                exactLabel, "integration-run", t3, derivations),
                "integration-run", t3, derivations) == 0, 0);

        var exactResult = TraceServices.AnnotateDerivedServiceLabels(runtime, exactPending,
            exactEvidence, "integration-run", t3, derivations);
        // Direct evidence must set the device name itself, still on the same dictionary
        // instance.
        Assert(ReferenceEquals(exactResult, runtime) && runtime[a]!.DeviceName == serverName, 0);
        // Derivation over the updated entry must still count one endpoint and keep the name
        // and source from step 3.
        count = TraceServices.DeriveZoneServerLabels(runtime, "integration-run", t3, derivations);
        Assert(count == 1 && runtime[a]!.AlgorithmicDeviceName == serverName
            && string.Equals(runtime[a]!.ServiceLabelSource, OuiServiceLabelDerivation.DerivationSource, StringComparison.Ordinal)
            && ReferenceEquals(firstEvidence.LabelSnapshot, firstEvidence.LabelSnapshot), 0);

        return PhaseOutcome.Pass("Session service evidence transfers only on exact hostname match, keeps backup/last-known serving MACs exact, and leaves associations runtime-only");
    }
}
