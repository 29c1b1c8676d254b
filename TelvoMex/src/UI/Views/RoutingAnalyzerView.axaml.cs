using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Views;

/// <summary>The RoutingAnalyzer page; its DataContext is a <see cref="RoutingAnalyzerViewModel"/>.</summary>
public partial class RoutingAnalyzerView : UserControl
{
    public RoutingAnalyzerView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
