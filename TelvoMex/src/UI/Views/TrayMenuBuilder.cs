using Avalonia.Controls;
using TelvoMex.UI.Modes;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Views;

/// <summary>
/// Builds the tray icon's menu: bring the main window forward (on its current page or on a
/// chosen one), stop all background work, and exit through the window's normal close path.
/// </summary>
public static class TrayMenuBuilder
{
    public static NativeMenu Build(MainWindowViewModel viewModel, Window mainWindow)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(mainWindow);

        var menu = new NativeMenu();

        var show = new NativeMenuItem("Show TelvoMex");
        show.Click += (_, _) => Activate(mainWindow);
        menu.Add(show);

        var home = new NativeMenuItem("Home (Trace)");
        home.Click += (_, _) => ShowMode(viewModel, mainWindow, AppMode.Trace);
        menu.Add(home);

        var pages = new NativeMenuItem("Go to") { Menu = new NativeMenu() };
        foreach (var entry in viewModel.Modes)
        {
            var item = new NativeMenuItem(entry.Title);
            var mode = entry.Mode;
            item.Click += (_, _) => ShowMode(viewModel, mainWindow, mode);
            pages.Menu.Add(item);
        }
        menu.Add(pages);

        menu.Add(new NativeMenuItemSeparator());

        var stop = new NativeMenuItem("Stop all activity");
        stop.Click += (_, _) =>
        {
            var stopped = viewModel.StopAllBackgroundActivity();
            if (stopped.Count == 0) viewModel.StatusText = "Nothing was running";
        };
        menu.Add(stop);

        menu.Add(new NativeMenuItemSeparator());

        // Closing the main window ends the application (ShutdownMode.OnMainWindowClose), so the
        // exit teardown and the final auto-save run exactly as for a window close.
        var exit = new NativeMenuItem("Exit");
        exit.Click += (_, _) => mainWindow.Close();
        menu.Add(exit);

        return menu;
    }

    private static void ShowMode(MainWindowViewModel viewModel, Window mainWindow, AppMode mode)
    {
        viewModel.SetMode(mode);
        Activate(mainWindow);
    }

    private static void Activate(Window mainWindow)
    {
        mainWindow.Show();
        if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
        mainWindow.Activate();
    }
}
