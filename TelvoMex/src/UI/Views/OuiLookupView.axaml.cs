using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Views;

/// <summary>The OUI Lookup page; its DataContext is an <see cref="OuiLookupViewModel"/>.</summary>
public partial class OuiLookupView : UserControl
{
    public OuiLookupView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>The embedded registry is loaded when the page is first shown.</summary>
    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (DataContext is OuiLookupViewModel vm)
        {
            try { await vm.InitializeAsync(); }
            catch (Exception ex) { vm.StatusText = "The OUI database could not be loaded: " + ex.Message; }
        }
    }
}
