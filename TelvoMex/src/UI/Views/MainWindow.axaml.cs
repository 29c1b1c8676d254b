using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TelvoMex.UI.Views;

/// <summary>
/// The main window: menu, mode switcher, trace tabs and the page host. Its DataContext is the
/// <see cref="TelvoMex.UI.ViewModels.MainWindowViewModel"/>; all state lives there.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnExitClick(object? sender, RoutedEventArgs e) => Close();
}
