using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TelvoMex.App;
using TelvoMex.Core.Settings;
using TelvoMex.UI.Modes;
using TelvoMex.UI.ViewModels;
using TelvoMex.UI.Views;

namespace TelvoMex.Tests;

/// <summary>
/// The main window as the program opens it (App, AppCompositionRoot.Build, MainWindowViewModel),
/// on Avalonia's headless platform: every mode shows its own page view, and a View toggle is
/// written to the settings file. The settings file lives under a private XDG_CONFIG_HOME.
/// </summary>
public sealed class MainWindowHeadlessTests
{
    private static readonly Dictionary<AppMode, Type> PageViews = new()
    {
        [AppMode.Monitor] = typeof(DashboardView),
        [AppMode.IPerf] = typeof(IPerfView),
        [AppMode.Snmp] = typeof(SnmpView),
        [AppMode.OuiLookup] = typeof(OuiLookupView),
        [AppMode.Multicast] = typeof(MulticastView),
        [AppMode.L2Inspector] = typeof(CdpLldpView),
        [AppMode.RoutingAnalyzer] = typeof(RoutingAnalyzerView),
        [AppMode.Subnet] = typeof(SubnetVisualizerView),
        [AppMode.SystemContext] = typeof(SystemContextView),
    };

    [Fact]
    public void ViewLocatorLeavesAvaloniasOwnViewModelsToAvalonia()
    {
        Assert.False(new ViewLocator().Match(new Avalonia.Dialogs.Internal.ManagedFileChooserFilterViewModel(new("CSV"))));
        Assert.True(new ViewLocator().Match(new SettingsViewModel()));
    }

    [Fact]
    public async Task EveryModeShowsItsPageAndViewTogglesPersist()
    {
        var configHome = Directory.CreateTempSubdirectory("telvomex-mainwindow-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // JsonSettingsStore resolves ApplicationData, i.e. $XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        try
        {
            using var session = HeadlessUnitTestSession.StartNew(typeof(TelvoMex.App.App));
            await session.Dispatch(() =>
            {
                var provider = AppCompositionRoot.Build();
                var settings = provider.GetRequiredService<ISettingsStore>();
                Assert.StartsWith(configHome, settings.ActiveFilePath);

                var vm = provider.GetRequiredService<MainWindowViewModel>();
                var window = new MainWindow { DataContext = vm };
                window.Show();
                var host = window.FindControl<ContentControl>("PageHost")!;
                var tracePage = window.FindControl<Grid>("TracePage")!;

                foreach (var mode in Enum.GetValues<AppMode>().Distinct())
                {
                    vm.SetMode(mode);
                    window.UpdateLayout();
                    Assert.Equal(mode, vm.SelectedModeEntry.Mode);
                    if (mode == AppMode.Trace)
                    {
                        Assert.True(tracePage.IsVisible);
                        Assert.False(host.IsVisible);
                        Assert.NotEmpty(window.GetVisualDescendants().OfType<TraceTabView>());
                        continue;
                    }
                    Assert.False(tracePage.IsVisible);
                    Assert.True(host.IsVisible, $"{mode}: page host hidden");
                    var shown = host.Presenter?.Child;
                    Assert.True(shown?.GetType() == PageViews[mode], $"{mode} shows {shown?.GetType().Name ?? "nothing"}");
                    Assert.Same(vm.CurrentPage, shown!.DataContext);
                }

                // Choosing an entry in the mode switcher switches the page too.
                window.FindControl<ListBox>("ModeSwitcher")!.SelectedItem = vm.Modes.First(m => m.Mode == AppMode.Snmp);
                Assert.Equal(AppMode.Snmp, vm.CurrentMode);

                var swimLanes = vm.ShowSwimLanes;
                vm.ToggleSwimLanesCommand.Execute(null);
                Assert.Equal(!swimLanes, settings.Current.Display.ShowSwimLanes);
                var reread = new JsonSettingsStore(settings.ActiveFilePath);
                Assert.Equal(!swimLanes, reread.Current.Display.ShowSwimLanes);

                window.Close();
            }, CancellationToken.None);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            try { Directory.Delete(configHome, recursive: true); } catch (IOException) { }
        }
    }
}
