using System.Diagnostics;
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Network Monitor notifications on Windows: a toast through the Windows notification platform, posted by
/// a short-lived PowerShell process under PowerShell's own registered app identity.
/// </summary>
/// <remarks>
/// A desktop app without a Start-menu shortcut has no app identity of its own to post toasts under, so
/// the toast is raised through <c>Windows.UI.Notifications</c> from <c>powershell.exe</c>. Title and body
/// travel XML-escaped inside a single-quoted PowerShell string on standard input, never on the command line.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsNotifyService : IPlatformNotify
{
    /// <summary>The AppUserModelID Windows registers for Windows PowerShell.</summary>
    internal const string PowerShellAppId = @"{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\WindowsPowerShell\v1.0\powershell.exe";

    private readonly ILogger<WindowsNotifyService> _logger;

    public WindowsNotifyService(ILogger<WindowsNotifyService>? logger = null)
    {
        _logger = logger ?? NullLogger<WindowsNotifyService>.Instance;
    }

    /// <inheritdoc />
    public bool IsAvailable => File.Exists(PowerShellPath);

    private static string PowerShellPath =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <inheritdoc />
    public async Task ShowNotificationAsync(string title, string body, NotificationSeverity severity = NotificationSeverity.Info)
    {
        var prefix = severity switch
        {
            NotificationSeverity.Critical => "⛔ ",
            NotificationSeverity.Warning => "⚠ ",
            _ => "",
        };
        var xml = "<toast><visual><binding template=\"ToastGeneric\">"
            + $"<text>{SecurityElement.Escape(prefix + title)}</text><text>{SecurityElement.Escape(body)}</text>"
            + "</binding></visual></toast>";
        var script = string.Join("\n",
            "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime] > $null",
            "[Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime] > $null",
            "$doc = New-Object Windows.Data.Xml.Dom.XmlDocument",
            $"$doc.LoadXml({PowerShellLiteral(xml)})",
            $"[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier({PowerShellLiteral(PowerShellAppId)}).Show([Windows.UI.Notifications.ToastNotification]::new($doc))",
            "");

        try
        {
            var psi = new ProcessStartInfo(PowerShellPath, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(psi);
            if (process is null)
            {
                _logger.LogDebug("PowerShell did not start for a notification");
                return;
            }

            await process.StandardInput.WriteAsync(script).ConfigureAwait(false);
            process.StandardInput.Close();
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            if (process.ExitCode != 0 || error.Length > 0)
            {
                _logger.LogDebug("Toast notification failed (exit {Exit}): {Error}", process.ExitCode, error.Trim());
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Toast notification could not be posted");
        }
    }

    /// <summary>
    /// A single-quoted PowerShell literal. PowerShell also closes such a string on the typographic single
    /// quotes, so those go in as XML character references (the text is XML) and the ASCII quote is doubled.
    /// </summary>
    private static string PowerShellLiteral(string text)
    {
        foreach (var quote in "\u2018\u2019\u201A\u201B")
        {
            text = text.Replace(quote.ToString(), $"&#x{(int)quote:X4};", StringComparison.Ordinal);
        }

        return "'" + text.Replace("'", "''") + "'";
    }
}
