using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelvoMex.UI.Views;

/// <summary>The SNMP page; its DataContext is a <see cref="TelvoMex.UI.ViewModels.SnmpViewModel"/>.</summary>
public partial class SnmpView : UserControl
{
    public SnmpView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
