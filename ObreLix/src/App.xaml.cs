using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObreLix.Services;
using ObreLix.ViewModels;
using ObreLix.ViewModels.Tables;
using ObreLix.Views;
using VelteVan.Core.BLE;
using Wpf.Ui;

namespace ObreLix;

/// <summary>
/// Builds the service container, shows the main window on the Connect page and drives the link's
/// keep-alive. Started with --sim, the program talks to the ECU simulator instead of Bluetooth.
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;
    private DispatcherTimer? _keepalive;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();
        if (e.Args.Contains("--sim"))
            services.AddSingleton<IBleService, SimBleService>();
        else
            services.AddSingleton<IBleService, BleManager>();
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<ISnackbarService, SnackbarService>();

        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<ConnectViewModel>();
        services.AddSingleton<DiagnosticsViewModel>();
        services.AddSingleton<TuningTablesViewModel>();
        services.AddSingleton<OneDimTablesViewModel>();
        services.AddSingleton<MiscValuesViewModel>();

        services.AddSingleton<ConnectView>();
        services.AddSingleton<DiagnosticsView>();
        services.AddSingleton<TuningTablesView>();
        services.AddSingleton<OneDimTablesView>();
        services.AddSingleton<MiscValuesView>();
        services.AddSingleton<MainWindow>();
        _services = services.BuildServiceProvider();

        // Dialogs take the main window as their owner, so it is set before any page loads.
        MainWindow = _services.GetRequiredService<MainWindow>();
        MainWindow.Show();
        _services.GetRequiredService<MainWindowViewModel>().NavigateTo("Connect");

        var ble = _services.GetRequiredService<IBleService>();
        _keepalive = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _keepalive.Tick += (_, _) => ble.OnKeepaliveTimer();
        _keepalive.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _keepalive?.Stop();
        _services?.Dispose();
        base.OnExit(e);
    }
}
