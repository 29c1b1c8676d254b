using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelvoMex.UI.Views;

/// <summary>
/// The borderless start-up window shown while the services are built; App closes it once the
/// main window has opened.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        AvaloniaXamlLoader.Load(this);
        var status = this.FindControl<TextBlock>("StatusLine");
        if (status is not null) status.Text = "Starting " + TelvoMex.App.BuildInfo.BuildId + "…";
    }
}
