using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelvoMex.UI.Views;

/// <summary>One trace tab's page; its DataContext is a <see cref="TelvoMex.UI.ViewModels.TraceTabViewModel"/>.</summary>
public partial class TraceTabView : UserControl
{
    public TraceTabView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
