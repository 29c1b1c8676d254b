using System.Text.Json;
using TelvoMex.App;

namespace TelvoMex.Tests;

/// <summary>
/// The self-test's output: the JSON report PrintResults writes (counts, per-phase verdicts) and the
/// TeeTextWriter that copies the console to the run's .log file.
/// </summary>
public class SelfTestReportTests
{
    [Fact]
    public void PrintResults_WritesJsonReportWithCountsAndVerdicts()
    {
        var dir = Directory.CreateTempSubdirectory("telvomex-selftest-report-").FullName;
        try
        {
            var path = Path.Combine(dir, "selftest_test.json");
            var results = new List<SelfTest.TestResult>
            {
                new("Alpha", SelfTest.PhaseVerdict.Passed, "ok", 5),
                new("Beta", SelfTest.PhaseVerdict.Skipped, "no peer on 127.0.0.1", 1),
                new("Gamma", SelfTest.PhaseVerdict.Failed, "broke", 2),
            };
            var console = new StringWriter();

            SelfTest.PrintResults(results, TimeSpan.FromSeconds(1), path, console);

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            Assert.Equal(1, root.GetProperty("PassCount").GetInt32());
            Assert.Equal(1, root.GetProperty("FailCount").GetInt32());
            Assert.Equal(1, root.GetProperty("SkippedCount").GetInt32());
            // The count of registered phases is read from the registry's IL; a report states it or why not.
            Assert.True(root.GetProperty("RegisteredPhases").ValueKind == JsonValueKind.Number
                        || root.GetProperty("RegisteredPhasesError").ValueKind == JsonValueKind.String);
            var rows = root.GetProperty("Results").EnumerateArray().ToList();
            Assert.Equal(["Alpha", "Beta", "Gamma"], rows.Select(r => r.GetProperty("Name").GetString()));
            Assert.Equal(["Passed", "Skipped", "Failed"], rows.Select(r => r.GetProperty("Verdict").GetString()));
            Assert.Equal("no peer on 127.0.0.1", rows[1].GetProperty("Detail").GetString());
            Assert.Contains("1/3 pass, 1 fail, 1 skipped", console.ToString());
            Assert.Contains("✗ Gamma: broke", console.ToString());
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void BuildReportPayload_RefusesCountAndErrorTogether()
    {
        Assert.Throws<ArgumentException>(() => SelfTest.BuildReportPayload([], TimeSpan.Zero, 3, "unreadable"));
        Assert.Throws<ArgumentException>(() => SelfTest.BuildReportPayload([], TimeSpan.Zero, null, null));
    }

    [Fact]
    public void TeeTextWriter_CopiesEveryWriteToBothAndClosesOnlyTheLog()
    {
        var console = new StringWriter();
        var log = new StringWriter();
        using (var tee = new TeeTextWriter(console, log))
        {
            tee.Write('[');
            tee.Write("PASS");
            tee.WriteLine("] phase");
            tee.Write("x".ToCharArray(), 0, 1);
        }

        Assert.Equal("[PASS] phase" + Environment.NewLine + "x", console.ToString());
        Assert.Equal(console.ToString(), log.ToString());
        console.Write("still open");
        Assert.Throws<ObjectDisposedException>(() => log.Write("closed"));
    }
}
