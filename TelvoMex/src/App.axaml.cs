using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using TelvoMex.App.CommandLine;
using TelvoMex.Core.Session;
using TelvoMex.Platform.Abstractions;
using TelvoMex.UI.Controls;
using TelvoMex.UI.ViewModels;
using TelvoMex.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NordeRix.Argus;

namespace TelvoMex.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private TelvoMex.Core.Session.SessionAutoSaver? _autoSaver;
    private TelvoMex.UI.Theme.DisplaySettingsApplier? _displaySettings;

    // Settings-store helpers, internal-static so unit tests can lock in
    // the mapping without booting Avalonia.
    internal static TimeSpan ComputeAutoSaveInterval(TelvoMex.Core.Settings.TelvoMexSettings s) =>
        s.Session.AutoSaveIntervalMinutes <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromMinutes(s.Session.AutoSaveIntervalMinutes);

    /// <summary>
    /// Non-positive RetentionDays maps to TimeSpan.Zero, the same way ComputeAutoSaveInterval maps
    /// non-positive minutes. For example, 0 or -3 gives Zero, while 14 gives 14 days.
    /// </summary>
    internal static TimeSpan ComputeAutoSaveRetention(TelvoMex.Core.Settings.TelvoMexSettings s) =>
        s.Session.RetentionDays <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromDays(s.Session.RetentionDays);

    /// <summary>
    /// Startup order matters. Splash, services, settings migration and display settings come first,
    /// then the window and its hand-off listener. The window is assigned as MainWindow before the
    /// auto-saver, tray, update runner and power handlers are added.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        SplashWindow? splash = null;
        try
        {
            // A failure to show the splash is swallowed and splash set to null, so startup
            // continues without it and the later Opened handler is not wired.
            splash = new SplashWindow();
            splash.Show();
            // Pumps pending jobs up to Render priority so the splash paints before the blocking
            // composition-root build below.
            Dispatcher.UIThread.RunJobs(DispatcherPriority.Render);
        }
        catch { splash = null; }

        // Building the provider runs synchronously on the UI thread while the splash is showing.
        var provider = AppCompositionRoot.Build(Program.IsVerbose);
        var logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger<App>();

        // Apply any pending settings migration when the store is the JSON-backed one.
        if (provider.GetRequiredService<TelvoMex.Core.Settings.ISettingsStore>() is TelvoMex.Core.Settings.JsonSettingsStore jsonStore)
            jsonStore.ApplyPendingMigration();

        logger.LogInformation("TelvoMex {BuildId} (file version {FileVersion}) — Avalonia framework initialized",
            BuildInfo.BuildId, BuildInfo.FileVersion);

        // Apply persisted display settings (theme, accent, Hi-DPI toggle).
        _displaySettings = TelvoMex.UI.Theme.DisplaySettingsApplier.FromServices(provider);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The application ends when the main window closes.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // The MainWindow is constructed BEFORE the IPC server starts so
            // the receive callback can capture it as a closure target.
            var viewModel = provider.GetRequiredService<TelvoMex.UI.ViewModels.MainWindowViewModel>();

            // Wire shutdown logging and background-activity teardown before
            // the main window is constructed and assigned.
            desktop.ShutdownRequested += (_, _) =>
                logger.LogInformation("Application shutdown requested");
            // This Exit handler is registered before the auto-saver and update-runner handlers, so
            // background activity is stopped before the final session flush. Exceptions are caught
            // so the later Exit handlers still run.
            desktop.Exit += (_, _) =>
            {
                logger.LogInformation("Application exit confirmed — stopping background activity");
                try
                {
                    var stopped = viewModel.StopAllBackgroundActivity();
                    if (stopped.Count > 0)
                        logger.LogInformation("Exit teardown stopped: {Activities}",
                            string.Join(", ", stopped));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Exit teardown threw — continuing with exit");
                }
            };

            // Stamp the global InfoBar with the build id; visible regardless
            // of which page the user is on.
            viewModel.BuildInfoText = BuildInfo.BuildId.TrimStart('v');
            viewModel.VersionText = $"TelvoMex {BuildInfo.BuildId}";

            // Built after the view model's build text is set, so the first binding pass already
            // shows the build id.
            var mainWindow = new MainWindow { DataContext = viewModel };

            // Close the splash once the main window has opened — Opened fires
            // on the same UI thread and leaves zero-to-one-frame overlap.
            if (splash is not null)
                mainWindow.Opened += (_, _) => { try { splash.Close(); } catch { } };

            // Apply the GUI launch flags once the main window has opened so
            // the first Refresh sees the chosen page / adapter / auto-probe state.
            var cliOptions = Program.Options;
            if (cliOptions is not null && cliOptions.HasGuiIntent)
            {
                // Applied on Opened instead of now, so the intent runs against a shown window. The
                // task is discarded; StartupIntentApplier is relied on to report its own failures.
                mainWindow.Opened += (_, _) =>
                    _ = TelvoMex.App.CommandLine.StartupIntentApplier.ApplyAsync(
                        viewModel,
                        cliOptions,
                        provider.GetRequiredService<ILoggerFactory>().CreateLogger("TelvoMex.Cli"));
            }

            // Primary: open the listener now (CLI hand-off + SHOW receive).
            // Secondary: promote asynchronously so the UI thread never blocks
            // on the previous primary's disposal.
            if (Program.IsPrimaryInstance)
            {
                // The listener takes mainWindow, which is already constructed, so a hand-off
                // arriving right after startup always has a window to show and activate.
                StartCliHandoffListener(mainWindow, viewModel, provider, logger);
            }
            else
            {
                // A secondary instance shows its own window but only starts listening once
                // promotion succeeds. Until then, hand-offs from later launches go to the current
                // primary.
                SingleInstance.SingleInstanceCoordinator.BeginPrimaryPromotion(
                    onPromoted: () =>
                    {
                        // MarkPromotedToPrimary runs before the listener starts, so anything
                        // checking the Program state during the first hand-off already sees this
                        // process as primary.
                        Program.MarkPromotedToPrimary();
                        logger.LogInformation(
                            "Promoted to primary instance — this window now receives CLI hand-offs");
                        StartCliHandoffListener(mainWindow, viewModel, provider, logger);
                    },
                    onError: (message, ex) => logger.LogWarning(ex, "{Message}", message));
            }

            // Build a high-resolution (256px) window icon for the taskbar.
            // Set on MainWindow and give it to any opened window that has no icon.
            try
            {
                var appIcon = IconGenerator.CreateWindowIcon(256);
                mainWindow.Icon = appIcon;
                // The class handler covers every later Window, including dialogs, and only fills
                // in a missing icon, so a window's own icon is kept.
                Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) =>
                {
                    if (w.Icon is null) w.Icon = appIcon;
                }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
            }
            catch { /* best-effort */ }

            desktop.MainWindow = mainWindow;

            var autoSaveSettings = provider.GetRequiredService<TelvoMex.Core.Settings.ISettingsStore>();
            var platform = provider.GetRequiredService<IPlatformSystem>();
            // A zero interval or retention from the helpers is passed through as is; what Zero
            // means is decided by SessionAutoSaver.
            var autoSaver = new TelvoMex.Core.Session.SessionAutoSaver(
                platform.GetAutoSaveDirectoryPath(),
                provider.GetRequiredService<XmlSessionSerializer>(),
                provider.GetRequiredService<ILogger<TelvoMex.Core.Session.SessionAutoSaver>>(),
                ComputeAutoSaveInterval(autoSaveSettings.Current),
                ComputeAutoSaveRetention(autoSaveSettings.Current),
                autoSaveSettings.Current.Session.MaxAutoSaveFiles)
            {
                GetCurrentSession = viewModel.BuildSessionSnapshot
            };
            _autoSaver = autoSaver;

            // Live-apply a Settings → Session change without an app restart.
            autoSaveSettings.Changed += (_, s) =>
                autoSaver.Reconfigure(
                    ComputeAutoSaveInterval(s),
                    ComputeAutoSaveRetention(s),
                    s.Session.MaxAutoSaveFiles);

            autoSaver.Start();
            logger.LogDebug("Auto-save started (dir={Dir}, enabled={Enabled})",
                autoSaver.AutoSaveDirectory, autoSaver.IsEnabled);

            desktop.Exit += (_, _) =>
            {
                // The flush is waited on for at most 3 seconds so a slow disk cannot hang
                // shutdown. After the timeout exit continues and any unfinished write is
                // abandoned. Wait rethrows task faults as AggregateException, which the catch
                // logs.
                // Run off the UI thread: its awaits would otherwise queue on the very thread
                // blocked in this Wait, and the final save would never happen within the timeout.
                try { Task.Run(autoSaver.FlushAndStopAsync).Wait(TimeSpan.FromSeconds(3)); }
                catch (Exception ex) { logger.LogDebug(ex, "Auto-save exit flush failed"); }
            };

            // Verbose-only health monitor, disposed on exit.
            if (Program.IsVerbose)
            {
                var healthMonitor = new AppHealthMonitor(
                    provider.GetRequiredService<ILogger<AppHealthMonitor>>());
                desktop.Exit += (_, _) => healthMonitor.Dispose();
            }

            // System tray item (cross-platform via Avalonia 11.2+)
            // MainWindow is already constructed at startup (CLI hand-off needs an
            // owner for Activate() and dialog ShowDialog). Reuse it here so the
            // tray's Home/Report items activate the same window the user expects.
            logger.LogDebug("Creating system tray icon");

            try
            {
                var trayIcon = new TrayIcon
                {
                    ToolTipText = $"TelvoMex — {BuildInfo.BuildId}",
                    Menu = TrayMenuBuilder.Build(viewModel, mainWindow),
                };
                // Failing to draw the icon is ignored; the tray icon is still registered, only
                // without a custom image.
                try
                {
                    // IP text, white on blue rounded square
                    var pixelSize = new PixelSize(64, 64);
                    var rtb = new RenderTargetBitmap(pixelSize, new Vector(96, 96));
                    using (var ctx = rtb.CreateDrawingContext())
                    {
                        // Scale factor for a 256-unit design drawn onto the 64 px bitmap. The
                        // corner radius is 8 × 0.25 = 2 px and the font size is 36 × 0.25 = 9.
                        double s = 0.25;
                        var bg = new SolidColorBrush(Color.Parse("#1565C0"));
                        ctx.DrawRectangle(bg, null, new Rect(0, 0, 64, 64), 8 * s, 8 * s);
                        var text = new FormattedText(
                            "ip",
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
                            36 * s,
                            Brushes.White);
                        // Centres the text on the 32,32 midpoint of the 64 px square using the
                        // measured text size.
                        ctx.DrawText(text, new Point(32 - text.Width / 2, 32 - text.Height / 2));
                    }
                    using var ms = new System.IO.MemoryStream();
                    // Position is reset to 0 after Save so WindowIcon reads the PNG from the start
                    // and not from the end of the stream.
                    rtb.Save(ms); ms.Position = 0;
                    trayIcon.Icon = new WindowIcon(ms);
                }
                catch { }
                TrayIcon.SetIcons(this, new TrayIcons { trayIcon });
            }
            catch (Exception ex)
            {
                logger.LogTrace(ex, "Tray icon not supported on this platform");
            }

            // Start the background update-check runner.
            try
            {
                var updateRunner = provider.GetRequiredService<UpdateCheckRunner>();
                // Each check's result reaches the window, which offers a newer release.
                provider.GetRequiredService<UpdateCheckService>().CheckCompleted +=
                    (_, result) => Dispatcher.UIThread.Post(() => viewModel.OfferUpdate(result));
                updateRunner.Start();
                desktop.Exit += (_, _) => updateRunner.Stop();
                logger.LogDebug("UpdateCheckRunner started");
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "UpdateCheckRunner failed to start — continuing without update checks");
            }

            desktop.Exit += (_, _) =>
                logger.LogInformation("Application exiting");

            // Register sleep/suspend handler to auto-pause probing and resume updates
            if (OperatingSystem.IsWindows())
            {
                logger.LogDebug("Registering PowerModeChanged handler for sleep/suspend auto-pause");
                RegisterPowerModeHandler(viewModel, logger);
            }

            // Wire the per-platform layout-log path on the canvas before any
            // page renders so the first canvas initialization picks it up.
            if (!string.IsNullOrEmpty(Program.LogFolder))
                TopologyCanvasControl.LayoutLogPath = System.IO.Path.Combine(
                    Program.LogFolder, "canvas_layout.log");

            logger.LogDebug("Application startup complete — build {Build}", BuildInfo.BuildId);
        }

        base.OnFrameworkInitializationCompleted();
    }

    // Static so the async promotion callback can also start it without
    // re-resolving services.
    private static void StartCliHandoffListener(
        Avalonia.Controls.Window mainWindow,
        TelvoMex.UI.ViewModels.MainWindowViewModel viewModel,
        IServiceProvider provider,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // Returns before any server is opened, so on unsupported platforms later launches get no
        // listener to hand off to.
        if (!SingleInstance.SingleInstanceCoordinator.IsSupported)
        {
            logger.LogDebug("CLI hand-off listener not started — unsupported on this platform");
            return;
        }

        var cliLogger = provider.GetRequiredService<ILoggerFactory>().CreateLogger("TelvoMex.Cli");
        SingleInstance.SingleInstanceCoordinator.StartServer(
            onReceive: incomingArgs =>
            {
                // Parse the hand-off argv BEFORE the dispatcher posts so a
                // secondary's `--selftest` / `--iperf-server` / `--check-updates-now` /
                // malformed argv cannot turn into a primary-process action.
                var handedOff = TelvoMex.App.CommandLine.CliParser.Parse(incomingArgs);
                // Usage errors are logged and dropped here, outside the dispatcher post, so a
                // malformed argv never reaches the window or view model. If UsageError is null,
                // the message falls back to naming the unknown flag.
                if (handedOff.HasUsageError)
                {
                    cliLogger.LogWarning(
                        "CLI hand-off rejected — invalid command line: {Error}",
                        handedOff.UsageError ?? $"unknown option '{handedOff.UnknownFlag}'");
                    return;
                }
                // Terminal commands such as self-test or update checks belong to the launching
                // process; accepting them over IPC would run them inside the primary.
                if (handedOff.IsTerminalCommand)
                {
                    cliLogger.LogWarning(
                        "CLI hand-off rejected — process-level flags (--selftest / --iperf-server / " +
                        "--check-updates-now / --help / --version / --about) are not accepted over " +
                        "IPC");
                    return;
                }

                // Posted to the UI thread because this callback arrives from the listener, not the
                // UI thread; window activation and StartupIntentApplier touch controls and the
                // view model. Failures inside the post are logged and swallowed so one bad
                // hand-off never takes down the primary.
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        mainWindow.Show();
                        // Activate alone does not restore a minimized window, so the state is
                        // reset to Normal first.
                        if (mainWindow.WindowState == WindowState.Minimized)
                            mainWindow.WindowState = WindowState.Normal;
                        mainWindow.Activate();
                        // Bring the window to the foreground via its native handle.
                        var handleObj = mainWindow.TryGetPlatformHandle()?.Handle;
                        // TryGetPlatformHandle may return null, for example before the window has
                        // a native peer; the native foreground call is then skipped and Activate
                        // is the only attempt.
                        if (handleObj is { } handle)
                            TelvoMex.App.SingleInstance.NativeForeground.BringToFront(handle);
                        cliLogger.LogInformation(
                            "CLI hand-off accepted: {Args}",
                            string.Join(" ", incomingArgs));
                        await TelvoMex.App.CommandLine.StartupIntentApplier.ApplyAsync(
                            viewModel, handedOff, cliLogger);
                    }
                    catch (Exception ex)
                    {
                        cliLogger.LogWarning(ex, "CLI hand-off application failed");
                    }
                });
            },
            onError: (message, ex) => cliLogger.LogDebug(ex, "{Message}", message));

        logger.LogDebug("CLI hand-off listener started");
    }

    [SupportedOSPlatform("windows")]
    private static void RegisterPowerModeHandler(
        TelvoMex.UI.ViewModels.MainWindowViewModel viewModel,
        ILogger logger)
    {
        try
        {
            // PowerModeChanged is raised off the UI thread, so both branches post their view-model
            // work to the dispatcher. Other power modes, such as StatusChange, are ignored.
            Microsoft.Win32.SystemEvents.PowerModeChanged += (sender, e) =>
            {
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                {
                    logger.LogInformation("System entering sleep/suspend — pausing all probing");
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            viewModel.PauseAllForSleep(DateTime.Now);
                            logger.LogInformation("All probing paused for sleep/suspend");
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "Error pausing probes during sleep");
                        }
                    });
                }
                else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                {
                    logger.LogInformation("System resumed from sleep/suspend");
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            // Takes one timestamp so the value passed to the view model and the
                            // logged time are the same.
                            var now = DateTime.Now;
                            viewModel.ReportResumedFromSleep(now);
                            logger.LogInformation("Status updated for resume at {Time:HH:mm:ss}", now);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "Error updating status on resume");
                        }
                    });
                }
            };
            logger.LogDebug("PowerModeChanged handler registered successfully");
        }
        catch (Exception ex)
        {
            // PowerModeChanged might not be available on some platforms
            logger.LogTrace(ex, "PowerModeChanged registration failed — sleep/suspend auto-pause unavailable");
        }
    }
}
