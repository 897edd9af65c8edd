/*
 * Drives the main window by tracking the BLE link state, showing device and ECU details, and
 * swapping the page in the content area. Connection-state events from the BLE service flow through
 * OnConnectionStateChanged. It updates the connection flags and status text on the UI dispatcher,
 * and stops the diagnostics strip once the link reaches Disconnected. OnDeviceConnected fills the
 * device, firmware, bike and flash-count texts, and OnDeviceDisconnected clears them. The
 * disconnect command resets things in order: the link, the session, the shown details, then
 * navigation back to the Connect page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteVan.Core.BLE;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using VelteVan.Core.Models;
using ObreLix.Views;

namespace ObreLix.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly IBleService               _ble;
    private readonly IServiceProvider          _services;
    private readonly Services.ISessionService  _session;
    /// <summary>
    /// Subscription to ConnectionStateChanged, kept so Dispose can end it; while it lives, the
    /// service keeps calling into this instance.
    /// </summary>
    private readonly IDisposable               _connSub;

    [ObservableProperty] private bool   _isConnected;
    [ObservableProperty] private string _connectionStatusText = "Not connected";
    [ObservableProperty] private string _deviceName           = string.Empty;
    [ObservableProperty] private string _firmwareInfo         = string.Empty;
    [ObservableProperty] private string _bikeInfo             = string.Empty;
    [ObservableProperty] private string _statusLeft           = "Ready";
    [ObservableProperty] private string _statusRight          = string.Empty;
    [ObservableProperty] private object? _currentPage;

    /// <summary>
    /// Derived from IsConnected, so it raises no change notice by itself; OnConnectionStateChanged
    /// raises one by hand right after setting IsConnected.
    /// </summary>
    public bool IsNotConnected => !IsConnected;

    /// <summary>Always-on diagnostics panel. It is stopped once the link
    /// is fully disconnected.</summary>
    public DiagnosticsStripViewModel Strip { get; }

    public MainWindowViewModel(IBleService ble, IServiceProvider services, Services.ISessionService session)
    {
        _ble      = ble;
        _services = services;
        _session  = session;
        Strip     = new DiagnosticsStripViewModel(ble);

        // Connection-state changes may arrive off the UI thread; the handler
        // marshals them onto the dispatcher before touching bound properties.
        _connSub = ble.ConnectionStateChanged.Subscribe(OnConnectionStateChanged);
    }

    /// <summary>
    /// Any page name not listed, including a mistyped one, falls back to the Connect view.
    /// </summary>
    public void NavigateTo(string page)
    {
        // Resolve the page's view from the service provider.
        CurrentPage = page switch
        {
            "Connect"                  => _services.GetService(typeof(ConnectView))!,
            "Diagnostics"              => _services.GetService(typeof(DiagnosticsView))!,
            "TuningTables"             => _services.GetService(typeof(Views.TuningTablesView))!,
            "OneDimTables"             => _services.GetService(typeof(Views.OneDimTablesView))!,
            "MiscValues"               => _services.GetService(typeof(Views.MiscValuesView))!,
            _                          => _services.GetService(typeof(ConnectView))!,
        };
    }

    private void OnConnectionStateChanged(BleConnectionState state)
    {
        // Invoke runs the update synchronously on the UI thread, so the code raising the event
        // waits until the bound properties are set.
        Application.Current.Dispatcher.Invoke(() =>
        {
            IsConnected = state == BleConnectionState.Connected;
            OnPropertyChanged(nameof(IsNotConnected));
            // Any state not listed here, including Disconnected, reads as "Not connected".
            ConnectionStatusText = state switch
            {
                BleConnectionState.Connected     => "Connected",
                BleConnectionState.Connecting    => "Connecting…",
                BleConnectionState.Disconnecting => "Disconnecting…",
                _                                => "Not connected",
            };
            // The left status text mirrors the connection text on every state change.
            StatusLeft = ConnectionStatusText;
            // Stop the strip when fully disconnected.
            if (state == BleConnectionState.Disconnected && Strip.IsRunning)
                Strip.StopAsync();
        });
    }

    /// <summary>
    /// For example, FwVersion 3 and HwVersion 2 show as "FW 3  HW 2".
    /// </summary>
    public void OnDeviceConnected(BleDeviceInfo device, EcuInfo info)
    {
        DeviceName   = device.Name;
        FirmwareInfo = $"FW {info.FwVersion}  HW {info.HwVersion}";
        BikeInfo     = BikeRegistry.GetDisplayName(info.BikeManufacturer, info.BikeModel);
        StatusRight  = $"Flash writes: {info.FlashWriteCount}";
    }

    public void OnDeviceDisconnected()
    {
        // The chained assignment empties all four texts in one statement; IsConnected and the
        // status texts are left to the connection-state handler.
        DeviceName   = FirmwareInfo = BikeInfo = StatusRight = string.Empty;
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // The disconnect is awaited first, so the session and page are reset only after the BLE
        // service finishes; if it throws, none of the reset steps run.
        await _ble.DisconnectAsync();
        _session.Clear();              // drop any block model bound to the old ECU
        OnDeviceDisconnected();
        NavigateTo("Connect");
    }

    public void Dispose()
    {
        // Ends the subscription first so no late state change reaches the strip after it is
        // disposed.
        _connSub.Dispose();
        Strip.Dispose();
    }
}
