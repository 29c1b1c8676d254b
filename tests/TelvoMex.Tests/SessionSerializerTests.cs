using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Session;

namespace TelvoMex.Tests;

/// <summary>
/// The session file (<see cref="XmlSessionSerializer"/>, <c>.ipv.xml.gz</c>), the auto-saver's
/// file budget, and the dashboard presets, each against a scratch directory.
/// </summary>
public sealed class SessionSerializerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "telvomex-session-tests-" + Guid.NewGuid().ToString("N"));
    private readonly XmlSessionSerializer _serializer = new(NullLogger<XmlSessionSerializer>.Instance);

    public SessionSerializerTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static SessionDocument Sample() => new()
    {
        Mode = SessionMode.Dashboard,
        TraceSessions =
        {
            new TraceSessionData
            {
                Target = "127.0.0.1",
                Hops = { new HopSnapshotData { Ttl = 1, IpAddress = "127.0.0.1", AvgRttMs = 0.25, LinkLossPercent = 12.5, TotalSent = 40, TotalReceived = 35 } },
            },
        },
        Dashboard = new DashboardSessionData
        {
            PresetName = "Lab, night",
            Targets =
            {
                new TargetListEntry { Target = "127.0.0.1", Label = "lo \"one\"", Group = "A", Mode = "ICMP" },
                new TargetListEntry { Target = "127.0.0.2", Label = "", Group = "B, C", Mode = "TCP:8443" },
                new TargetListEntry { Target = "127.0.0.3", Label = "dns", Group = "B, C", Mode = "UDP:53" },
            },
        },
    };

    [Fact]
    public void SavedSessionLoadsBackWithTargetsPresetAndHops()
    {
        var path = Path.Combine(_dir, "s.ipv.xml.gz");
        _serializer.Save(Sample(), path);

        var loaded = _serializer.Load(path);

        Assert.NotNull(loaded);
        Assert.Equal(SessionMode.Dashboard, loaded.Mode);
        Assert.Equal("Lab, night", loaded.Dashboard!.PresetName);
        Assert.Equal(Sample().Dashboard!.Targets, loaded.Dashboard.Targets);
        var hop = Assert.Single(Assert.Single(loaded.TraceSessions).Hops);
        Assert.Equal(12.5, hop.LinkLossPercent);
        Assert.Null(hop.NodeLossPercent);
        Assert.Equal(35, hop.TotalReceived);
    }

    [Fact]
    public void TruncatedOrGarbageFileIsReportedAsNullNotThrown()
    {
        var path = Path.Combine(_dir, "cut.ipv.xml.gz");
        _serializer.Save(Sample(), path);
        var bytes = File.ReadAllBytes(path);
        File.WriteAllBytes(path, bytes[..(bytes.Length / 2)]);

        var garbage = Path.Combine(_dir, "garbage.ipv.xml");
        File.WriteAllText(garbage, "<TelvoMexSession version=\"1.0\"><Dashboard><Targets><TargetListEntry>");

        Assert.Null(_serializer.Load(path));
        Assert.Null(_serializer.Load(garbage));
        // The library skips them rather than failing the listing.
        var library = new SessionLibrary(_dir, Path.Combine(_dir, "none"), _serializer, NullLogger<SessionLibrary>.Instance);
        Assert.Empty(library.GetEntries());
    }

    [Fact]
    public void AutoSaverKeepsOnlyTheNewestMaxFiles()
    {
        var autoDir = Path.Combine(_dir, "AutoSave");
        using var saver = new SessionAutoSaver(autoDir, _serializer, NullLogger<SessionAutoSaver>.Instance,
            interval: TimeSpan.FromMinutes(1), retention: TimeSpan.Zero, maxFiles: 3)
        {
            GetCurrentSession = Sample,
        };

        var written = new List<string>();
        for (var i = 0; i < 5; i++)
        {
            Assert.True(saver.SaveNow());
            written.Add(Directory.GetFiles(autoDir, "autosave_*").Select(Path.GetFileName).Except(written).Single()!);
            Thread.Sleep(5); // distinct millisecond stamps
        }

        var kept = Directory.GetFiles(autoDir, "autosave_*").Select(Path.GetFileName).Order(StringComparer.Ordinal).ToList();
        Assert.Equal(written.Skip(2).Order(StringComparer.Ordinal), kept);
        Assert.NotNull(_serializer.Load(Path.Combine(autoDir, kept[^1]!)));
    }

    [Fact]
    public async Task AutoSavedTraceKeepsItsProbeModeIntervalDscpAndStartTime()
    {
        using var services = new ProgramServices();
        var vm = services.Get<TelvoMex.UI.ViewModels.MainWindowViewModel>();
        var tab = vm.OpenNewTabWithTarget("127.0.0.1", startTrace: false);
        tab.SelectedProbeMode = TelvoMex.UI.ViewModels.TraceTabViewModel.UdpMode;
        tab.SelectedInterval = "5s";
        tab.SelectedDscp = "EF (46)";
        var before = DateTimeOffset.UtcNow;
        await tab.StartCommand.ExecuteAsync(null);
        tab.SelectedProbeMode = TelvoMex.UI.ViewModels.TraceTabViewModel.IcmpMode; // not applied to the running trace
        await tab.StopCommand.ExecuteAsync(null);

        using var saver = new SessionAutoSaver(_dir, _serializer, NullLogger<SessionAutoSaver>.Instance,
            interval: TimeSpan.FromMinutes(1), retention: TimeSpan.Zero, maxFiles: 3) { GetCurrentSession = vm.BuildSessionSnapshot };
        Assert.True(saver.SaveNow());
        var trace = Assert.Single(_serializer.Load(Directory.GetFiles(_dir, "autosave_*").Single())!.TraceSessions);

        Assert.Equal("Udp", trace.ProbeMode);
        Assert.Equal(5, trace.IntervalSeconds);
        Assert.Equal(46, trace.DscpValue);
        Assert.InRange(trace.StartedAt, before, DateTimeOffset.UtcNow);
    }

    [Fact]
    public void PresetSavedLoadsBackAndDeletes()
    {
        var store = new DashboardPresetStore(Path.Combine(_dir, "Presets"), NullLogger<DashboardPresetStore>.Instance);
        var targets = Sample().Dashboard!.Targets;

        store.SavePreset("Night: lab/1", targets, manualOrder: true);

        Assert.Equal(["Night: lab/1"], store.ListPresets());
        var loaded = store.LoadPreset("Night: lab/1");
        Assert.NotNull(loaded);
        Assert.Equal(targets, loaded.Targets);
        Assert.True(loaded.ManualOrder);
        Assert.Null(store.LoadPreset("missing"));
        Assert.True(store.DeletePreset("Night: lab/1"));
        Assert.Empty(store.ListPresets());
    }
}
