namespace TelvoMex.Core.Alerts;

/// <summary>
/// How serious an alert or timeline event is; used for marker styling and for the
/// threshold filter. Members are ordered, so a filter can compare with <c>&gt;=</c>.
/// </summary>
public enum AlertSeverity
{
    Info = 0,
    Warning = 1,
    Critical = 2,
}
