using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using TelvoMex.Core.Multicast;
using TelvoMex.Core.Snmp;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace TelvoMex.App;

public static partial class SelfTest
{
    private static string Ts() => DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Decides whether a build's geo-IP key guardrail passes, as a string of evidence, or throws
    /// with it. A version containing '-' is a non-stable build; a stable build must carry the key.
    /// </summary>
    internal static string EvaluateGeoIpKeyGuardrail(string semVer, bool hasKey)
    {
        // Any '-' makes a version non-stable, e.g. "2.1.0-rc.1" is non-stable and "2.1.0" is
        // stable.
        var isStable = !semVer.Contains('-');
        if (isStable && !hasKey)
        {
            throw new InvalidOperationException(
                $"Stable build {semVer} carries no ip-api.com Pro key — ARGUS_IP_API_KEY was " +
                $"not injected at publish time (issue #231)");
        }

        // A non-stable build never throws, with or without the key; only a stable build without
        // the key fails.
        return isStable
            ? $"stable {semVer}: Pro key present"
            : $"non-stable build {semVer}: guardrail skipped (key {(hasKey ? "present" : "absent — free tier expected")})";
    }

    /// <summary>
    /// The SNMPv3 path's verdict given what the probe saw. Null means the probe was answered and
    /// there is nothing to classify; an unknown user name is skipped as the environment, and every
    /// other outcome fails.
    /// </summary>
    internal static PhaseOutcome? ClassifyV3Probe(SnmpDiscoveryResult v3Probe, string? v2cSysName, int timeoutMs)
    {
        // A responsive probe returns null before any refusal or error is looked at, so an answer
        // wins even if those are set.
        if (v3Probe.IsResponsive)
        {
            return null;
        }

        // The unknown-user case is tested before the general refusal case, so it is the only
        // refusal that skips rather than fails.
        if (v3Probe.UsmRefusal == SnmpUsmRefusal.UnknownUserName)
        {
            return Skip(
                $"the local SNMP agent answered SNMPv2c (sysName={v2cSysName}) and has no SNMPv3 user " +
                $"'{SnmpV3UserName}' — it refused with: {v3Probe.Error}. The SHA-1 + AES-128 authPriv exchange is " +
                "unverified on this host. The Linux CI lane creates the user before snmpd starts (ci.yml, Configure snmpd): " +
                "sudo net-snmp-create-v3-user -ro -A testauth123 -a SHA -X testpriv123 -x AES telvomex");
        }

        if (v3Probe.UsmRefusal is { } refusal)
        {
            return Fail(
                $"the local SNMP agent refused our SNMPv3 authPriv message ({refusal}): {v3Probe.Error}. " +
                $"Only an unknown user name is the environment; the credentials are ours on both sides " +
                $"(SelfTest's SnmpV3* constants and ci.yml's net-snmp-create-v3-user line), so this is our " +
                $"SHA-1 digest, our AES-128 privacy, the v3 exchange, or the provisioning drifting from the constants");
        }

        // Reached only when there was no REPORT refusal, so the error came from the exchange
        // itself.
        if (v3Probe.Error is { } v3Error)
        {
            return Fail(
                $"the SNMPv3 probe failed without a REPORT: {v3Error} — the agent answered SNMPv2c " +
                $"(sysName={v2cSysName}) over the same loopback a moment ago, so this is the v3 path");
        }

        // No answer, no refusal and no error is taken to mean the message was dropped silently
        // until the timeout.
        return Fail(
            $"the local SNMP agent answered SNMPv2c (sysName={v2cSysName}) and then sent nothing for " +
            $"{timeoutMs} ms in reply to our SNMPv3 GET — net-snmp answers a v3 message it will not accept with a " +
            $"REPORT, so a message dropped without one is ours to explain (an agent that speaks only v1/v2c would drop it the same way)");
    }

    /// <summary>
    /// The protocol phase's verdict on the well-known multicast group database: the IGMP and mDNS
    /// groups must resolve to their protocols, and SSDP must be identified from its group row.
    /// </summary>
    internal static PhaseOutcome JudgeMulticastGroupDatabase(
        Func<string, MulticastGroupInfo?> lookup,
        Func<string, int, string> identifyProtocol)
    {
        var expected = new[] { (Group: "224.0.0.1", Protocol: "IGMP"), (Group: "224.0.0.251", Protocol: "mDNS") };

        // Room for the two expected groups plus the SSDP entry; the list holds the evidence for a
        // pass despite its name.
        var confirmed = new List<string>(capacity: expected.Length + 1);

        foreach (var (group, protocol) in expected)
        {
            var hit = lookup(group);

            // The first mismatching group returns at once, so later groups are not checked in that
            // run.
            if (hit is null)
            {
                return Fail(group + " is not in the well-known multicast group database — Lookup returned null, expected a " + protocol + " row");
            }

            if (hit.Protocol != protocol)
            {
                return Fail(group + " resolved to protocol '" + hit.Protocol + "', expected " + protocol);
            }

            confirmed.Add(group + "=" + hit.Protocol);
        }

        // SSDP must come from the group row; 'SSDP/UPnP' is what the port table would answer.
        var viaGroup = identifyProtocol("239.255.255.250", 1900);

        // An exact comparison: "SSDP/UPnP" and any other answer fail.
        if (viaGroup != "SSDP")
        {
            return Fail($"239.255.255.250:1900 identified as '{viaGroup}', expected SSDP from the group row — 'SSDP/UPnP' is the port table answering where the row should");
        }

        confirmed.Add($"239.255.255.250:1900={viaGroup}");

        return Pass(string.Join(", ", confirmed));
    }

    /// <summary>The short console tag printed for a phase verdict.</summary>
    private static string VerdictLabel(PhaseVerdict verdict) => verdict switch
    {
        PhaseVerdict.Passed => "PASS",
        PhaseVerdict.Failed => "FAIL",
        PhaseVerdict.Skipped => "SKIP",
        _ => "????",
    };

    /// <summary>
    /// Walks a pcapng file's bytes as its chain of blocks and returns each block's type and total
    /// length. Throws <see cref="InvalidDataException"/> where the chain's framing does not hold.
    /// </summary>
    private static List<(uint Type, int Total)> WalkPcapngBlocks(byte[] bytes)
    {
        // pcapng is a length-prefixed chain: uint32 type, uint32 total-length, body, total-length.
        var blocks = new List<(uint Type, int Total)>();
        var offset = 0;

        while (offset < bytes.Length)
        {
            // Twelve bytes are the smallest block: type, length and trailing length.
            if (offset + 12 > bytes.Length)
            {
                throw new InvalidDataException($"pcapng chain breaks at offset {offset}: {bytes.Length - offset} trailing byte(s) cannot hold a block");
            }

            var type = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
            var total = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4));

            // A block is at least its 12 bytes of framing, a multiple of 32 bits, and must fit in
            // what is left of the file.
            if (total < 12 || total % 4 != 0 || total > (ulong)(bytes.Length - offset))
            {
                throw new InvalidDataException($"pcapng block at offset {offset} declares a length of {total} with {bytes.Length - offset} byte(s) remaining");
            }

            // The trailer repeats the length at the block's end; a mismatch means the chain's
            // framing is out of step.
            var trailer = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + (int)total - 4));

            if (trailer != total)
            {
                throw new InvalidDataException($"pcapng block at offset {offset}: the header says {total} bytes and the trailer says {trailer}");
            }

            blocks.Add((type, (int)total));
            // The length is a nonzero multiple of four, so the walk always moves forward and ends
            // exactly at the file's end or throws.
            offset += (int)total;
        }

        return blocks;
    }

    private static (LinkLayers Link, List<(ulong Epoch, ulong Micro, byte[] Data)> Packets) ReadPcapngWithLibpcap(string path)
    {
        var packets = new List<(ulong Epoch, ulong Micro, byte[] Data)>();

        using var device = new CaptureFileReaderDevice(path);
        device.Open(new DeviceConfiguration());
        var link = device.LinkType;

        // Reading stops at the first status other than PacketRead, whether the file ended or a
        // read failed.
        while (device.GetNextPacket(out var capture) == GetPacketStatus.PacketRead)
        {
            var packet = capture.GetPacket();

            packets.Add((packet.Timeval.Seconds, packet.Timeval.MicroSeconds, packet.Data));
        }

        return (link, packets);
    }

    private static Task<TestResult> RunTestAsync(string name, Func<Task<PhaseOutcome>> test)
        => RunTestAsync(name, deadline: null, test);

    /// <summary>
    /// <paramref name="deadline"/> overrides <see cref="DefaultPhaseDeadline"/> for a phase that
    /// needs longer.
    /// </summary>
    internal static async Task<TestResult> RunTestAsync(string name, TimeSpan? deadline, Func<Task<PhaseOutcome>> test)
    {
        // Before the work, not after it, so a killed run shows which phase it stopped on.
        Console.WriteLine($"{Ts()}  [----] {name} — starting");
        Console.Out.Flush();

        var bound = deadline ?? DefaultPhaseDeadline;
        var sw = Stopwatch.StartNew();

        try
        {
            // Calling test() is inside the try, so a phase that throws synchronously is reported
            // as failed like one that faults later.
            var phaseTask = test();

            // Only the wait for the phase is bounded; a phase that never returns is reported as
            // failed so the remaining phases still run.
            var finished = await Task.WhenAny(phaseTask, Task.Delay(bound));

            // WhenAny returns the task that finished first; anything other than the phase task
            // means the delay won.
            if (!ReferenceEquals(finished, phaseTask))
            {
                sw.Stop();

                // The timed-out task is left running; this observes its eventual failure.
                _ = phaseTask.ContinueWith(
                    static t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);

                var deadlineDetail = $"phase still running after the {bound.TotalSeconds:F0}s harness deadline — " +
                                     "abandoned so the remaining phases can report (a phase that can wedge past its bound is a harness bug regardless of the environment)";
                var deadlinedResult = new TestResult(name, PhaseVerdict.Failed, deadlineDetail, sw.ElapsedMilliseconds);
                Console.WriteLine($"{Ts()}  [{VerdictLabel(PhaseVerdict.Failed)}] {name} ({sw.ElapsedMilliseconds}ms) — {deadlineDetail}");
                return deadlinedResult;
            }

            // The phase has already finished here, so this await does not wait; it unwraps the
            // outcome or rethrows its exception into the catch.
            var outcome = await phaseTask;
            sw.Stop();
            var result = new TestResult(name, outcome.Verdict, outcome.Detail, sw.ElapsedMilliseconds);
            Console.WriteLine($"{Ts()}  [{VerdictLabel(outcome.Verdict)}] {name} ({sw.ElapsedMilliseconds}ms) — {outcome.Detail}");
            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();
            var detail = ex.GetType().Name + ": " + ex.Message;
            var failed = new TestResult(name, PhaseVerdict.Failed, detail, sw.ElapsedMilliseconds);
            Console.WriteLine($"{Ts()}  [{VerdictLabel(PhaseVerdict.Failed)}] {name} ({sw.ElapsedMilliseconds}ms) — {detail}");
            return failed;
        }
    }

    /// <summary>
    /// How many phase registrations the harness makes, counted from the calls to
    /// <c>RunTestAsync</c> in <c>RunAllPhasesAsync</c>'s own IL. Computed once and cached.
    /// </summary>
    internal static int RegisteredPhaseCount => _registeredPhaseCount ??= CountRegisteredPhases();

    /// <summary>
    /// The registered-phase count, or null with the reason it cannot be produced — for callers
    /// that must not fail over it.
    /// </summary>
    internal static int? TryReadRegisteredPhaseCount(out string? error)
    {
        try
        {
            // The out parameter is assigned before the read so it is defined on both paths.
            error = null;
            return RegisteredPhaseCount;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    private static string DescribeRegisteredPhaseCount()
    {
        return TryReadRegisteredPhaseCount(out var error) is { } count
            ? count.ToString(CultureInfo.InvariantCulture)
            : "unreadable — " + error;
    }

    /// <summary>
    /// Counts call sites, not executions; a RunTestAsync call in a loop or a branch counts once.
    /// </summary>
    private static int CountRegisteredPhases() => CountCallsTo(RegistrationBody(), typeof(SelfTest), nameof(RunTestAsync));

    /// <summary>
    /// The emitted <c>MoveNext</c> of <c>RunAllPhasesAsync</c>, where the phase registrations live.
    /// </summary>
    internal static MethodInfo RegistrationBody()
    {
        // The lookup depends on RunAllPhasesAsync staying private and static; otherwise GetMethod
        // returns null and the count becomes unreadable rather than wrong.
        var implementation = typeof(SelfTest).GetMethod(nameof(RunAllPhasesAsync), BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new InvalidOperationException($"{nameof(RunAllPhasesAsync)} is no longer a private static method of {nameof(SelfTest)}");

        return AsyncBodyOf(implementation);
    }

    /// <summary>The <c>MoveNext</c> method of the state machine a compiler emitted for an <c>async</c> method.</summary>
    internal static MethodInfo AsyncBodyOf(MethodInfo asyncMethod)
    {
        // Only an async method carries this attribute; its body is compiled into the state
        // machine's MoveNext, which is where the calls to RunTestAsync end up.
        var stateMachine = asyncMethod.GetCustomAttribute<AsyncStateMachineAttribute>()?.StateMachineType
            ?? throw new InvalidOperationException($"{asyncMethod.Name} is not async — its body is not in a state machine, so it is not where this reader looks");

        return stateMachine
            .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(m => m.Name is "MoveNext" || m.Name.EndsWith(".MoveNext", StringComparison.Ordinal));
    }

    /// <summary>How many IL call instructions in <paramref name="method"/> resolve to <c>declaringType.name</c> — by decoded metadata token, never by the instruction's own name, so a string the method merely names cannot count as a call to it.</summary>
    internal static int CountCallsTo(MethodBase method, Type declaringType, string name)
    {
        var count = 0;

        foreach (var (opCode, operand) in DecodeInstructions(method))
        {
            // Only call and callvirt with a method token count; newobj, ldftn and the like also
            // carry InlineMethod but are not calls to the method.
            if (opCode.OperandType != OperandType.InlineMethod || opCode != OpCodes.Call && opCode != OpCodes.Callvirt)
            {
                continue;
            }

            // ResolveMethod turns the token into the method it names in the module, so a string
            // literal holding the name can never match.
            if (method.Module.ResolveMethod(operand) is { } target && target.DeclaringType == declaringType && string.Equals(target.Name, name, StringComparison.Ordinal))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The names of the phases <c>RunAllPhasesAsync</c> registers, in order — read from its emitted IL.
    /// </summary>
    internal static IReadOnlyList<string> RegisteredPhaseNames()
        => RegisteredPhases().Select(p => p.Name).ToList();

    /// <summary>
    /// The phases <c>RunAllPhasesAsync</c> registers, in order. Each registration takes the last
    /// string literal loaded before its <c>RunTestAsync</c> call as its name; a string composed
    /// after that literal marks the name as not a plain literal.
    /// </summary>
    internal static IReadOnlyList<RegisteredPhase> RegisteredPhases()
    {
        var body = RegistrationBody();
        var phases = new List<RegisteredPhase>();

        string? pending = null;
        var pendingIsDynamic = false;

        foreach (var (opCode, operand) in DecodeInstructions(body))
        {
            // Each literal replaces the last one, so a phase is named by the literal loaded
            // closest before its RunTestAsync call; literals loaded earlier are forgotten.
            if (opCode == OpCodes.Ldstr)
            {
                pending = body.Module.ResolveString(operand);
                pendingIsDynamic = false;
                continue;
            }

            if (opCode.OperandType != OperandType.InlineMethod || opCode != OpCodes.Call && opCode != OpCodes.Callvirt)
            {
                continue;
            }

            if (body.Module.ResolveMethod(operand) is not { } target)
            {
                continue;
            }

            // A Concat, Format or ToStringAndClear after the literal means the name passed is
            // built at run time, so the phase is marked as not a plain literal.
            if (IsStringComposition(target))
            {
                pendingIsDynamic = true;
                continue;
            }

            if (target.DeclaringType != typeof(SelfTest) || !string.Equals(target.Name, nameof(RunTestAsync), StringComparison.Ordinal))
            {
                continue;
            }

            // A RunTestAsync call with no literal since the last registration cannot be named, so
            // the whole read throws instead of guessing.
            phases.Add(new RegisteredPhase(
                pending ?? throw new InvalidOperationException($"a {nameof(RunTestAsync)} call in {body.Name} has no preceding ldstr — its name is not a literal this reader can see"),
                !pendingIsDynamic));

            // Clearing after each registration keeps one phase's name from carrying over to the
            // next call.
            pending = null;
            pendingIsDynamic = false;
        }

        return phases;
    }

    private static bool IsStringComposition(MethodBase target)
    {
        if (target.DeclaringType == typeof(string))
        {
            // `string.Format` and `string.Concat` compose a string from the literal loaded before them.
            return target.Name is "Concat" or "Format";
        }

        // An interpolated string with holes ends in DefaultInterpolatedStringHandler.ToStringAndClear.
        var declaringType = target.DeclaringType?.FullName;

        // Interpolated strings without holes compile to a plain literal and do not reach this
        // handler, so they still count as literal names.
        return declaringType == "System.Runtime.CompilerServices.DefaultInterpolatedStringHandler"
            ? target.Name == "ToStringAndClear"
            : false;
    }

    /// <summary>
    /// Every string literal the harness's own IL loads — <see cref="SelfTest"/> and its nested
    /// types, walked deep, including methods and constructors.
    /// </summary>
    internal static IReadOnlyCollection<string> HarnessStringLiterals()
    {
        var literals = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<Type>();
        pending.Push(typeof(SelfTest));

        while (pending.Count > 0)
        {
            var type = pending.Pop();

            // Nested types include compiler-generated ones such as async state machines and
            // closures, so their literals are also collected.
            foreach (var nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                pending.Push(nested);
            }

            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Cast<MethodBase>()
                .Concat(type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
            {
                // Abstract and extern methods have no IL body and are skipped here, because
                // DecodeInstructions would throw on them.
                if (method.GetMethodBody() is null)
                {
                    continue;
                }

                foreach (var (opCode, operand) in DecodeInstructions(method))
                {
                    if (opCode == OpCodes.Ldstr)
                    {
                        literals.Add(method.Module.ResolveString(operand));
                    }
                }
            }
        }

        return literals;
    }

    private static IEnumerable<(OpCode OpCode, int Operand)> DecodeInstructions(MethodBase method)
    {
        // GetMethodBody can be null for abstract, extern or runtime-implemented methods; those
        // cannot be walked, so the reader throws rather than yielding nothing.
        var il = method.GetMethodBody()?.GetILAsByteArray()
            ?? throw new InvalidOperationException($"{method.Name} has no IL body to read");

        var offset = 0;

        while (offset < il.Length)
        {
            // Most opcodes are one byte; 0xFE is the prefix of the two-byte forms, whose table key
            // is the prefix shifted left with the second byte, e.g. 0xFE then 0x01 gives 0xFE01.
            short value = il[offset++];

            if (value == 0xFE)
            {
                value = (short)((value << 8) | il[offset++]);
            }

            // An unknown opcode means the walk has lost its place in the byte stream, so it stops
            // instead of reading operands at the wrong offsets.
            if (!OpCodeTable.TryGetValue(value, out var opCode))
            {
                throw new InvalidOperationException($"unknown IL opcode 0x{value:X4} at offset {offset - 1} of {method.Name}");
            }

            // Only token operands are kept; every other operand is skipped by its width so the
            // next opcode starts at the right offset, and is reported as zero.
            var operand = 0;

            switch (opCode.OperandType)
            {
                case OperandType.InlineField or OperandType.InlineMethod or OperandType.InlineSig
                    or OperandType.InlineString or OperandType.InlineTok or OperandType.InlineType:
                    operand = BitConverter.ToInt32(il, offset);
                    offset += 4;
                    break;

                case OperandType.InlineSwitch:
                    // A switch carries a 32-bit count and then that many 32-bit targets, e.g. a
                    // count of 3 skips 4 + 12 = 16 bytes.
                    var count = BitConverter.ToInt32(il, offset);
                    offset += 4 + (4 * count);
                    break;

                case OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar:
                    offset += 1;
                    break;

                case OperandType.InlineVar:
                    offset += 2;
                    break;

                case OperandType.InlineI8 or OperandType.InlineR:
                    offset += 8;
                    break;

                case OperandType.InlineNone:
                    break;

                // The remaining forms, such as InlineI, InlineBrTarget and ShortInlineR, are taken
                // as four-byte operands.
                default:
                    offset += 4;
                    break;
            }

            yield return (opCode, operand);
        }
    }

    /// <summary>
    /// The report payload as it is written to the JSON artifact.
    ///
    /// Exactly one of <paramref name="registeredPhases"/> and
    /// <paramref name="registeredPhasesError"/> is non-null — a report states the count or the reason
    /// it cannot.
    /// </summary>
    internal static object BuildReportPayload(
        IReadOnlyList<TestResult> results,
        TimeSpan elapsed,
        int? registeredPhases,
        string? registeredPhasesError)
    {
        // Rejects both-set and neither-set: having a value must match the error being null, so the
        // JSON report always holds exactly one of the two.
        if (!registeredPhases.HasValue == (registeredPhasesError is null))
        {
            throw new ArgumentException("a report states the registered phase set or the reason it cannot — exactly one of the two", nameof(registeredPhasesError));
        }

        return new
        {
            GeneratedUtc = DateTimeOffset.UtcNow,
            BuildId = BuildInfo.BuildId,
            OsDescription = RuntimeInformation.OSDescription,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            Framework = RuntimeInformation.FrameworkDescription,
            ElapsedMs = elapsed.TotalMilliseconds,
            RegisteredPhases = registeredPhases,
            RegisteredPhasesError = registeredPhasesError,
            PassCount = results.Count(r => r.Verdict == PhaseVerdict.Passed),
            FailCount = results.Count(r => r.Verdict == PhaseVerdict.Failed),
            SkippedCount = results.Count(r => r.Verdict == PhaseVerdict.Skipped),
            // Results that match a known selftest flake.
            FlakeRetryCount = results.Count(r => SelfTestFlakeRegistry.Match(r) is not null),
            Results = results.Select(r => new
            {
                Name = r.Name,
                Verdict = r.Verdict.ToString(),
                // Derived from the verdict for readers that expect a boolean.
                Passed = r.Verdict == PhaseVerdict.Passed,
                Detail = r.Detail,
                ElapsedMs = r.ElapsedMs,
                KnownFlake = DescribeKnownFlake(r),
            })
        };
    }

    /// <summary>
    /// The known flake a result matched, with the rerun policy for its status, or null.
    /// </summary>
    private static object? DescribeKnownFlake(TestResult result)
    {
        var flake = SelfTestFlakeRegistry.Match(result);

        return flake is null
            ? null
            : new { FlakeId = flake.Id, flake.TrackingIssue, Status = flake.Status.ToString(), RerunPolicy = FlakeRerunPolicy.Describe(flake.Status) };
    }

    internal static void PrintResults(List<TestResult> results, TimeSpan elapsed, string artifactPath, TextWriter? output = null)
    {
        // The report goes to the given writer, or to the console when none is given.
        var writer = output ?? Console.Out;

        var passed = results.Count(r => r.Verdict == PhaseVerdict.Passed);
        var failed = results.Count(r => r.Verdict == PhaseVerdict.Failed);
        var skipped = results.Count(r => r.Verdict == PhaseVerdict.Skipped);

        writer.WriteLine(new string('=', 60));

        var finished = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);
        writer.WriteLine($"[{finished}] Self-Test Complete: {passed} passed, {failed} failed, {skipped} skipped ({elapsed.TotalSeconds:F1}s)");

        if (failed > 0)
        {
            writer.WriteLine("\nFailed tests:");

            foreach (var failedTest in results.Where(r => r.Verdict == PhaseVerdict.Failed))
            {
                writer.WriteLine($"  ✗ {failedTest.Name}: {failedTest.Detail}");

                // Each failure names the known flake it matched, and its rerun policy.
                var flake = SelfTestFlakeRegistry.Match(failedTest);
                writer.WriteLine(flake is null
                    ? $"      ↳ {FlakeRerunPolicy.Describe(null)}"
                    : $"      ↳ known selftest flake '{flake.Id}' ({flake.TrackingIssue}, {flake.Status}) — {FlakeRerunPolicy.Describe(flake.Status)}");
            }
        }

        if (skipped > 0)
        {
            writer.WriteLine("\nSkipped tests (not exercised on this machine):");

            foreach (var skippedTest in results.Where(r => r.Verdict == PhaseVerdict.Skipped))
            {
                writer.WriteLine($"  – {skippedTest.Name}: {skippedTest.Detail}");
            }
        }

        // Degrades rather than throws, so the artifact is still written when the count cannot be read.
        var registered = TryReadRegisteredPhaseCount(out var registeredError);

        // A local function, so each attempt rebuilds the payload and its GeneratedUtc reflects
        // when that write happened.
        object Payload() => BuildReportPayload(results, elapsed, registered, registeredError);

        string? writtenTo = null;

        try
        {
            // GetDirectoryName returns null for a root path, and an empty string for a bare file
            // name, which CreateDirectory rejects; either way the fallback below is used.
            Directory.CreateDirectory(Path.GetDirectoryName(artifactPath)!);
            var artifactJson = JsonSerializer.Serialize(Payload(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(artifactPath, artifactJson);
            writtenTo = artifactPath;
        }
        catch (Exception ex)
        {
            writer.WriteLine($"\n[WARN] Could not write report to {artifactPath}: {ex.Message}");

            // Fall back to a timestamped file in the current directory. If this write also fails
            // there is nowhere left to record it; the warning above already names the first failure.
            try
            {
                // The millisecond timestamp keeps separate runs in the same directory from
                // overwriting each other's fallback reports.
                var fallbackPath = Path.Combine(Directory.GetCurrentDirectory(), $"selftest_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
                var fallbackJson = JsonSerializer.Serialize(Payload(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(fallbackPath, fallbackJson);
                writtenTo = fallbackPath;
            }
            catch
            {
            }
        }

        // A null writtenTo means both the main write and the fallback write failed.
        var pathLine = writtenTo is not null
            ? $" — report: {writtenTo}"
            : " — report: (write failed)";

        // The skipped count appears only when it is nonzero, while the pass and fail counts are
        // always shown.
        var skippedSuffix = skipped > 0 ? $", {skipped} skipped" : "";
        writer.WriteLine($"\n--- {passed}/{results.Count} pass, {failed} fail{skippedSuffix}{pathLine} ---");
    }

    /// <summary>
    /// Starts the iperf self-test server as a child process on a freshly drawn port and returns,
    /// for the client phases, the server, its port and the reason when it did not start.
    /// </summary>
    internal static async Task<(Process Server, int Port, string Reason)> StartIperfServerProcessAsync(SelfInvocation self)
    {
        var port = DrawProvenIperfPort();

        var (server, reason) = await SpawnIperfServerProcessAsync(self, port).ConfigureAwait(false);
        return (server, port, reason);
    }
}
