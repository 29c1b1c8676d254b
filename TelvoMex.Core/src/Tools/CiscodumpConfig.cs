namespace TelvoMex.Core.Tools;

/// <summary>
/// Settings for one capture on a Cisco device over SSH. Printing it masks the passwords.
/// </summary>
public sealed record CiscodumpConfig
{
    public required string Host { get; init; }
    public int Port { get; init; } = 22;
    public required string Username { get; init; }
    public required string Password { get; init; }

    /// <summary>Sent when the device prompts for a password after `enable`.</summary>
    public string? EnablePassword { get; init; }
    public string? Interface { get; init; }
    public string CaptureFilter { get; init; } = "";
    public int DurationSeconds { get; init; } = 30;
    public int PollIntervalMs { get; init; } = 2_000;
    public required string OutputDirectory { get; init; }

    /// <summary>
    /// IOS capture buffer size in MB — see CiscoCapturePolicy for the arithmetic.
    /// </summary>
    public int BufferMb { get; init; } = CiscoCapturePolicy.DefaultBufferMb;

    /// <summary>
    /// Retrieve the capture over SCP when the device offers it.
    /// </summary>
    public bool UseScpWhenAvailable { get; init; }

    /// <summary>
    /// The record's ToString calls this member list, so passwords print as *** wherever the config
    /// is logged. Returning true tells ToString that members were written.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"Host = {Host}, Port = {Port}, Username = {Username}, Password = ***, ");
        // Only null prints "(none)"; any other value, even an empty string, prints ***.
        builder.Append($"EnablePassword = {(EnablePassword is null ? "(none)" : "***")}, ");
        builder.Append($"Interface = {Interface}, CaptureFilter = {CaptureFilter}, ");
        builder.Append($"DurationSeconds = {DurationSeconds}, OutputDirectory = {OutputDirectory}, ");
        builder.Append($"BufferMb = {BufferMb}, UseScpWhenAvailable = {UseScpWhenAvailable}");
        return true;
    }
}
