using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelvoMex.UI.Diagnostics;

/// <summary>
/// Static logger access for controls that are created by XAML rather than by the
/// container (custom controls, converters). <see cref="Initialize"/> is called once by
/// the composition root; before that every logger handed out is a no-op logger.
/// </summary>
public static class UiLog
{
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    /// <summary>The factory loggers are created from; the null factory until initialized.</summary>
    public static ILoggerFactory Factory => _factory;

    /// <summary>Installs the application's logger factory. Later calls replace the earlier one.</summary>
    public static void Initialize(ILoggerFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factory = factory;
    }

    /// <summary>Creates a logger whose category is <typeparamref name="T"/>'s full name.</summary>
    public static ILogger CreateLogger<T>() => _factory.CreateLogger<T>();

    /// <summary>Creates a logger for a named category.</summary>
    public static ILogger CreateLogger(string category) => _factory.CreateLogger(category);
}
