namespace TelvoMex.Core.Dashboard;

/// <summary>
/// The estimated memory held as monitor state, stated as a per-target range.
/// </summary>
internal static class MonitorMemoryBudget
{
    internal const int MinKbPerTarget = 200;
    internal const int MaxKbPerTarget = 500;

    /// <summary>
    /// The multiply is done in long so large target counts cannot overflow. E.g. 10 targets give
    /// 2000/1024 → 2 and 5000/1024 → 5, so "2-5 MB".
    /// </summary>
    internal static int Megabytes(int targets, int kbPerTarget) => (int)Math.Round((long)targets * kbPerTarget / 1024d);

    internal static string Describe(int targets) =>
        $"{Megabytes(targets, MinKbPerTarget)}-{Megabytes(targets, MaxKbPerTarget)} MB";
}
