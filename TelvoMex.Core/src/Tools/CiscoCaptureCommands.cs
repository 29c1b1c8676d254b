namespace TelvoMex.Core.Tools;

/// <summary>
/// The device commands that stop, retrieve, export and remove a capture.
/// </summary>
public sealed record CiscoCaptureCommands(
    IReadOnlyList<string> Stop,
    IReadOnlyList<string> Retrieve,
    IReadOnlyList<string> Export,
    IReadOnlyList<string> Remove)
{
    /// <summary>No commands.</summary>
    public static readonly CiscoCaptureCommands None = new([], [], [], []);

    public bool IsEmpty => Stop.Count == 0 && Retrieve.Count == 0 && Export.Count == 0 && Remove.Count == 0;

    /// <summary>
    /// The commands an operator runs by hand to clean up: the first stop command, then either
    /// deleting the exported flash file or the first export command when data may remain,
    /// then the remove commands.
    /// </summary>
    public IReadOnlyList<string> ManualCleanup(bool captureRan, string? exportedFlashPath)
    {
        // Only the first stop command is used; when Stop is empty this contributes nothing.
        List<string> commands = [.. Stop.Take(1)];

        // An already exported flash file is deleted rather than exported again. The first export
        // command is offered only when no file path is known and data may remain.
        if (exportedFlashPath is not null)
        {
            commands.Add($"delete {exportedFlashPath}");
        }
        else if (captureRan && Export.Count > 0)
        {
            commands.Add(Export[0]);
        }

        commands.AddRange(Remove);
        return commands;
    }
}
