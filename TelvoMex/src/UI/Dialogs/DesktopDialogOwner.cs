using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace TelvoMex.UI.Dialogs;

/// <summary>
/// <see cref="IDialogOwner"/> for the classic desktop lifetime: the owner is the lifetime's
/// current main window, looked up at each use, because the owner is registered in the
/// container before the main window exists.
/// </summary>
public sealed class DesktopDialogOwner : IDialogOwner
{
    private readonly Func<Window?> _ownerLookup;

    public DesktopDialogOwner(Func<Window?> ownerLookup)
    {
        ArgumentNullException.ThrowIfNull(ownerLookup);
        _ownerLookup = ownerLookup;
    }

    /// <summary>
    /// An owner that resolves to <c>Application.Current</c>'s desktop main window. Outside a
    /// desktop lifetime (self-test, headless) it resolves to null.
    /// </summary>
    public static DesktopDialogOwner FromApplicationLifetime() =>
        new(() => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);

    public Window? OwnerWindow => _ownerLookup();

    public async Task<bool> ShowDialogAsync(Window dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        var owner = OwnerWindow;
        // A hidden owner cannot parent a modal window; the dialog is not shown at all then.
        if (owner is null || !owner.IsVisible) return false;
        await dialog.ShowDialog(owner);
        return true;
    }
}
