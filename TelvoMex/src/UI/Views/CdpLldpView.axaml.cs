using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Views;

/// <summary>The L2 Inspector (CDP/LLDP) page; its DataContext is a <see cref="CdpLldpViewModel"/>.</summary>
public partial class CdpLldpView : UserControl
{
    public CdpLldpView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Copy puts the shown rows' transcript on the clipboard; a refusal lands in the page's status.</summary>
    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CdpLldpViewModel vm) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        try
        {
            await clipboard.SetTextAsync(vm.BuildClipboardText());
            vm.StatusText = "Copied " + vm.BuildProjection().Describe();
        }
        catch (Exception ex)
        {
            vm.StatusText = ex.Message;
        }
    }
}
