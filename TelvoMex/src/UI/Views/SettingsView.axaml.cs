using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelvoMex.UI.Views;

/// <summary>The Settings page; its DataContext is a <see cref="TelvoMex.UI.ViewModels.SettingsViewModel"/>.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
