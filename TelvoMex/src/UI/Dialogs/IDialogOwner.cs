using Avalonia.Controls;

namespace TelvoMex.UI.Dialogs;

/// <summary>
/// The window modal dialogs are shown over. View models hold this instead of a window so
/// they stay constructible without a running UI (self-test, unit tests).
/// </summary>
public interface IDialogOwner
{
    /// <summary>The window dialogs belong to, or null when no window is up (headless runs).</summary>
    Window? OwnerWindow { get; }

    /// <summary>
    /// Shows <paramref name="dialog"/> modally over <see cref="OwnerWindow"/> and completes when
    /// it closes. Returns false without showing anything when there is no owner window.
    /// </summary>
    Task<bool> ShowDialogAsync(Window dialog);
}
