using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelvoMex.UI.Views;

/// <summary>The iPerf3 page; its DataContext is a <see cref="TelvoMex.UI.ViewModels.IPerfViewModel"/>.</summary>
public partial class IPerfView : UserControl
{
    public IPerfView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
