using System.IO;

namespace TelvoMex.App.CommandLine;

/// <summary>
/// The console verbs' texts: --help, --version, --about and the usage errors. Every flag comes from
/// <see cref="CliFlagTable"/> and every library from <see cref="AppTechnologyStack"/>; nothing here
/// restates either.
/// </summary>
internal static class CliBanner
{
    private static readonly (CliCategory Category, string Title)[] HelpSections =
    {
        (CliCategory.ModeLaunchers, "Mode launchers"),
        (CliCategory.ProbeModifiers, "Probe modifiers"),
        (CliCategory.BulkSession, "Bulk / session sources"),
        (CliCategory.Application, "Application"),
        (CliCategory.LaunchModes, "Launch modes"),
        (CliCategory.Information, "Information"),
        (CliCategory.DiagnosticLogging, "Diagnostic logging"),
    };

    /// <summary>Prints the usage screen. Reserved flags are recognised but not listed.</summary>
    public static void PrintHelp(string exeName, TextWriter output)
    {
        output.WriteLine($"TelvoMex {BuildInfo.BuildId} — network path and device diagnostics");
        output.WriteLine();
        output.WriteLine("Usage:");
        output.WriteLine($"  {exeName} [target...] [options]");
        output.WriteLine($"  {exeName} --monitor <target>... [options]");
        output.WriteLine();
        output.WriteLine("Bare targets open one trace tab each.");

        foreach (var (category, title) in HelpSections)
        {
            output.WriteLine();
            output.WriteLine(title + ":");
            foreach (var flag in CliFlagTable.InCategory(category))
            {
                output.WriteLine("  " + flag.HelpSignature);
                foreach (var line in flag.HelpLines)
                    output.WriteLine("      " + line);
            }
        }
    }

    /// <summary>Prints the build identity and the versions of the loaded libraries.</summary>
    public static void PrintVersion(TextWriter output)
    {
        output.WriteLine($"TelvoMex {BuildInfo.BuildId} (file version {BuildInfo.FileVersion})");
        output.WriteLine($"  Informational: {BuildInfo.Version}");
        output.WriteLine($"  Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
    }

    /// <summary>Prints the product line and the attribution of every shipped library.</summary>
    public static void PrintAbout(TextWriter output)
    {
        PrintVersion(output);
        output.WriteLine();
        output.WriteLine("Built with:");
        foreach (var library in AppTechnologyStack.Instance.Libraries)
            output.WriteLine($"  {library.Name} {library.Version}");
    }

    /// <summary>Reports an option no flag of the table presents.</summary>
    public static void PrintUnknownOption(string flag, string exeName, TextWriter error)
    {
        error.WriteLine($"{exeName}: unknown option '{flag}'.");
        error.WriteLine($"Run '{exeName} --help' for the list of options.");
    }

    /// <summary>Reports a known option used wrongly, such as a missing value.</summary>
    public static void PrintUsageError(string message, string exeName, TextWriter error)
    {
        error.WriteLine($"{exeName}: {message}");
        error.WriteLine($"Run '{exeName} --help' for the list of options.");
    }
}
