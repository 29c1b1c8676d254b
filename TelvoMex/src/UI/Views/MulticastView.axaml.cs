using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelvoMex.UI.Views;

/// <summary>The Multicast page; its DataContext is a <see cref="TelvoMex.UI.ViewModels.MulticastViewModel"/>.</summary>
public partial class MulticastView : UserControl
{
    public MulticastView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
