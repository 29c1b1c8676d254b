namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The answer of <see cref="IPlatformElevation.IsElevatedAsync"/>: the elevation state, or the error that
/// kept it from being read.
/// </summary>
/// <param name="IsSuccess">Whether the state was read.</param>
/// <param name="Value">Whether the process is elevated; meaningful only when <paramref name="IsSuccess"/>.</param>
/// <param name="Error">Why the state could not be read; null on success.</param>
public readonly record struct ElevationCheckResult(bool IsSuccess, bool Value, string? Error)
{
    public static ElevationCheckResult Succeeded(bool isElevated) => new(true, isElevated, null);

    public static ElevationCheckResult Failed(string error) => new(false, false, error);
}
