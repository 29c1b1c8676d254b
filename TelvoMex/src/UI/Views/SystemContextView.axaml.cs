using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Views;

/// <summary>The SystemContext page; its DataContext is a <see cref="SystemContextViewModel"/>.</summary>
public partial class SystemContextView : UserControl
{
    public SystemContextView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
