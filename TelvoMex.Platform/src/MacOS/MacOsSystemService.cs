using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// Host identity, directories and external launches on macOS and on every other non-Windows system
/// (Linux included).
/// </summary>
/// <remarks>
/// The OS is named from the system's own release file: <c>SystemVersion.plist</c> on macOS,
/// <c>/etc/os-release</c> elsewhere. URLs and files are handed to <c>open</c> on macOS and to
/// <c>xdg-open</c> on a freedesktop system.
/// </remarks>
public sealed class MacOsSystemService : PlatformSystemBase
{
    internal const string MacSystemVersionPlist = "/System/Library/CoreServices/SystemVersion.plist";
    internal const string OsReleasePath = "/etc/os-release";

    private readonly Lazy<string> _osDescription = new(ReadOsDescription);

    /// <inheritdoc />
    public override string GetHostName() => System.Net.Dns.GetHostName();

    /// <inheritdoc />
    public override string GetOsDescription() => _osDescription.Value;

    /// <inheritdoc />
    public override bool IsWindows => false;

    /// <inheritdoc />
    public override bool IsMacOS => OperatingSystem.IsMacOS();

    /// <summary>
    /// <c>~/Library/Application Support/TelvoMex</c> on macOS, <c>$XDG_CONFIG_HOME/TelvoMex</c> (or
    /// <c>~/.config/TelvoMex</c>) elsewhere — the folder the settings store uses.
    /// </summary>
    public override string GetSettingsDirectoryPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TelvoMex");

    /// <inheritdoc />
    public override string GetAutoSaveDirectoryPath() => Path.Combine(GetSettingsDirectoryPath(), "AutoSave");

    /// <inheritdoc />
    public override string GetHostsFilePath() => "/etc/hosts";

    /// <inheritdoc />
    public override Task<NewInstanceResult> LaunchNewInstanceAsync(IReadOnlyList<string> arguments) =>
        SelfLaunch.StartNewInstanceAsync(arguments);

    /// <inheritdoc />
    protected override async Task<bool> OpenAcceptedUrlAsync(Uri url) =>
        await HandToOpenerAsync(url.AbsoluteUri).ConfigureAwait(false);

    /// <inheritdoc />
    protected override Task OpenExistingPathAsync(string path) => HandToOpenerAsync(path);

    /// <summary>The desktop's opener: <c>open</c> on macOS, <c>xdg-open</c> elsewhere.</summary>
    internal static string Opener => OperatingSystem.IsMacOS() ? "open" : "xdg-open";

    /// <summary>Hands <paramref name="target"/> to the opener and reports whether it accepted it (exit 0).</summary>
    private static async Task<bool> HandToOpenerAsync(string target)
    {
        try
        {
            var psi = new ProcessStartInfo(Opener) { UseShellExecute = false };
            psi.ArgumentList.Add(target);
            using var opener = Process.Start(psi);
            if (opener is null)
            {
                return false;
            }

            // Both openers return once the handler has the target; a hung one is not waited on forever.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await opener.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            return opener.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            // Still running after the wait: it started and holds the target.
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    private static string ReadOsDescription()
    {
        try
        {
            if (OperatingSystem.IsMacOS() && File.Exists(MacSystemVersionPlist))
            {
                var values = ReadPlistStrings(File.ReadAllText(MacSystemVersionPlist));
                if (values.TryGetValue("ProductName", out var name) && values.TryGetValue("ProductVersion", out var version))
                {
                    return $"{name} {version}";
                }
            }
            else if (File.Exists(OsReleasePath))
            {
                var pretty = ParseOsReleasePrettyName(File.ReadAllText(OsReleasePath));
                if (!string.IsNullOrWhiteSpace(pretty))
                {
                    return pretty;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // The runtime's own description below still names the OS.
        }

        return RuntimeInformation.OSDescription;
    }

    /// <summary><c>PRETTY_NAME</c> of an os-release file, unquoted; else <c>NAME VERSION</c>; else null.</summary>
    internal static string? ParseOsReleasePrettyName(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            if (eq <= 0 || line.StartsWith('#'))
            {
                continue;
            }

            fields[line[..eq]] = line[(eq + 1)..].Trim().Trim('"', '\'');
        }

        if (fields.TryGetValue("PRETTY_NAME", out var pretty) && pretty.Length > 0)
        {
            return pretty;
        }

        return fields.TryGetValue("NAME", out var name)
            ? (fields.TryGetValue("VERSION", out var version) ? $"{name} {version}" : name)
            : null;
    }

    /// <summary>The string values of a flat XML property list, keyed by their &lt;key&gt;.</summary>
    private static Dictionary<string, string> ReadPlistStrings(string xml)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var dict = XDocument.Parse(xml).Root?.Element("dict");
        if (dict is null)
        {
            return result;
        }

        XElement? key = null;
        foreach (var element in dict.Elements())
        {
            if (element.Name == "key")
            {
                key = element;
            }
            else if (key is not null)
            {
                if (element.Name == "string")
                {
                    result[key.Value] = element.Value;
                }

                key = null;
            }
        }

        return result;
    }
}
