using System.Runtime.InteropServices;

namespace TelvoMex.App.CommandLine;

/// <summary>
/// Bridges the console verbs to the console that launched the program. A Windows GUI-subsystem
/// build has no console of its own, so it attaches to its parent's; elsewhere the process already
/// writes to the terminal and only the flush is needed.
/// </summary>
internal static class ConsoleAttach
{
    private const int AttachParentProcess = -1;

    private static bool _attachedToParent;

    /// <summary>Attaches to the parent console when the process has none (Windows only).</summary>
    public static void EnsureAttached()
    {
        if (!OperatingSystem.IsWindows() || GetConsoleWindow() != IntPtr.Zero)
            return;

        if (!AttachConsole(AttachParentProcess))
            return;

        _attachedToParent = true;
        // The standard streams were bound before the console existed; rebind them to it.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
    }

    /// <summary>
    /// Flushes both streams. On an attached parent console the shell prompt was already printed
    /// before our output, so a newline puts the user back on a fresh prompt line.
    /// </summary>
    public static void FlushAndNewline()
    {
        if (_attachedToParent)
            Console.Out.WriteLine();
        Console.Out.Flush();
        Console.Error.Flush();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();
}
