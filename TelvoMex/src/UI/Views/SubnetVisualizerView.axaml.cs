using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Views;

/// <summary>The SubnetVisualizer page; its DataContext is a <see cref="SubnetVisualizerViewModel"/>.</summary>
public partial class SubnetVisualizerView : UserControl
{
    public SubnetVisualizerView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
