/*
 * Runs the device connection workflow for the UI: scanning for BLE devices, connecting, reading
 * ECU info, unlocking, starting a session and loading every table set. Scan results and
 * connection-state events come from observables and are passed through the WPF dispatcher before
 * they touch bound properties. ConnectAsync takes its steps in a fixed order, and each failure
 * sets a status message and stops. All user-facing progress goes through SetStatus, and Dispose
 * releases both subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteVan.Core.BLE;
using ObreLix.Services;
using ObreLix.ViewModels.Tables;
using Wpf.Ui;

namespace ObreLix.ViewModels;

public partial class ConnectViewModel : ObservableObject, IDisposable
{
    private readonly IBleService _ble;
    private readonly MainWindowViewModel _mainVm;
    private readonly IAuthService _auth;
    private readonly ISessionService _session;
    private readonly TuningTablesViewModel _tablesVm;
    private readonly OneDimTablesViewModel _oneDimVm;
    private readonly MiscValuesViewModel _miscVm;
    private readonly ISnackbarService _snackbar;
    /// <summary>
    /// Holds the active scan subscription; it is replaced on each StartScan and disposed when the
    /// scan is toggled off or on Dispose.
    /// </summary>
    private IDisposable? _scanSub;
    private IDisposable? _connSub;
    /// <summary>
    /// Holds the last ECU info read during connect; ClearEcuInfo clears only the display strings,
    /// not this field.
    /// </summary>
    private VelteVan.Core.Models.EcuInfo? _ecuInfo;

    [ObservableProperty] private bool   _isScanning;
    [ObservableProperty] private bool   _isConnecting;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private bool _isConnected;
    [ObservableProperty] private string _scanButtonText = "Scan";
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool   _hasStatusMessage;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private BleDeviceInfo? _selectedDevice;

    // ECU info
    [ObservableProperty] private string _ecuUsername  = string.Empty;
    [ObservableProperty] private string _ecuFwVersion = string.Empty;
    [ObservableProperty] private string _ecuHwVersion = string.Empty;
    [ObservableProperty] private string _ecuRpmLimit  = string.Empty;
    [ObservableProperty] private string _ecuFlashWrites = string.Empty;
    [ObservableProperty] private string _ecuUniqueId  = string.Empty;

    public ObservableCollection<BleDeviceInfo> Devices { get; } = new();
    /// <summary>
    /// Serves as ConnectCommand's CanExecute. SelectedDevice and IsConnected raise the change
    /// through NotifyCanExecuteChangedFor, while IsConnecting is raised by hand in ConnectAsync.
    /// </summary>
    public bool CanConnect => SelectedDevice != null && !IsConnecting && !IsConnected;

    public ConnectViewModel(
        IBleService ble,
        MainWindowViewModel mainVm,
        IAuthService auth,
        ISessionService session,
        TuningTablesViewModel tablesVm,
        OneDimTablesViewModel oneDimVm,
        MiscValuesViewModel miscVm,
        ISnackbarService snackbar)
    {
        _ble      = ble;
        _mainVm   = mainVm;
        _auth     = auth;
        _session  = session;
        _tablesVm = tablesVm;
        _oneDimVm = oneDimVm;
        _miscVm   = miscVm;
        _snackbar = snackbar;

        // State events may arrive off the UI thread, so the handler runs through
        // Dispatcher.Invoke. Any state other than Connected clears IsConnected, but only
        // Disconnected notifies the main view model.
        _connSub = ble.ConnectionStateChanged.Subscribe(state =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IsConnected = state == BleConnectionState.Connected;
                if (state == BleConnectionState.Disconnected)
                {
                    _mainVm.OnDeviceDisconnected();
                    SetStatus("Disconnected");
                }
            });
        });
    }

    [RelayCommand]
    public void StartScan()
    {
        // Without this guard a second call would overwrite _scanSub while the earlier subscription
        // is still live.
        if (IsScanning) return;
        Devices.Clear();
        IsScanning    = true;
        ScanButtonText = "Stop";

        _scanSub = _ble.StartScan()
            .Subscribe(device =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Devices are keyed by Address, so a repeated advertisement replaces the entry
                    // at its index and the list order stays stable.
                    var existing = Devices.FirstOrDefault(d => d.Address == device.Address);
                    if (existing != null) Devices[Devices.IndexOf(existing)] = device;
                    else Devices.Add(device);
                });
            });
    }

    [RelayCommand]
    public void ToggleScan()
    {
        if (IsScanning)
        {
            _ble.StopScan();
            _scanSub?.Dispose();
            IsScanning     = false;
            ScanButtonText = "Scan";
        }
        else
        {
            StartScan();
        }
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    public async Task ConnectAsync()
    {
        if (SelectedDevice == null) return;
        // ToggleScan stops the BLE scan and disposes the scan subscription before the link is
        // opened.
        if (IsScanning) ToggleScan();

        IsConnecting  = true;
        SetStatus($"Connecting to {SelectedDevice.Name}…");

        try
        {
            var ok = await _ble.ConnectAsync(SelectedDevice);
            // The early returns still pass through finally, so IsConnecting is always reset.
            if (!ok) { SetStatus("Connection failed."); return; }

            SetStatus("Reading device info…");
            _ecuInfo = await _ble.ReadEcuInfoAsync();
            if (_ecuInfo == null) { SetStatus("Could not read device info."); return; }

            SetStatus("Checking device lock status…");
            var unlockResult = await _auth.EnsureUnlockedAsync(_ecuInfo.Username);
            if (!unlockResult.Success)
            {
                SetStatus($"Unlock failed: {unlockResult.ErrorMessage}");
                // The link opened above is closed again, and the state subscription then clears
                // IsConnected.
                await _ble.DisconnectAsync();
                return;
            }

            // Display ECU info
            EcuUsername   = _ecuInfo.Username;
            EcuFwVersion  = $"v{_ecuInfo.FwVersion}  FW2: {_ecuInfo.FwVersion2}.{_ecuInfo.FwSubVersion2}";
            EcuHwVersion  = $"HW {_ecuInfo.HwVersion}  Comp {_ecuInfo.HwComponentVersion}";
            // N0 gives group separators and no decimals, so 12000 becomes "12,000 RPM" under en-US
            // culture.
            EcuRpmLimit   = $"{_ecuInfo.RpmLimit:N0} RPM";
            EcuFlashWrites = _ecuInfo.FlashWriteCount.ToString("N0");
            EcuUniqueId   = _ecuInfo.UniqueId;

            // The session is established before the main view model is told, and tables load only
            // after both.
            var variant = EcuVariantResolver.Resolve(_ecuInfo);
            _session.Establish(_ecuInfo, variant);
            _mainVm.OnDeviceConnected(SelectedDevice, _ecuInfo);

            await LoadAllTablesAsync();
            SetStatus($"Connected · {_ecuInfo.Username}");
        }
        catch (Exception ex)
        {
            // Any exception from the steps above becomes a status message, and the link is left as
            // it is.
            SetStatus($"Error: {ex.Message}");
        }
        finally
        {
            IsConnecting = false;
            // CanConnect also depends on IsConnecting, which does not raise the command's
            // CanExecuteChanged itself, so it is raised here.
            ConnectCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task LoadAllTablesAsync()
    {
        // Both navigation trees are rebuilt before any table values are loaded.
        _tablesVm.RebuildNavTree();
        _oneDimVm.RebuildNavTree();

        var owner = System.Windows.Application.Current.MainWindow;
        var dialog = new Views.ProgressDialog();
        // When there is no main window, the dialog shows without an owner and no window is
        // disabled.
        if (owner != null)
        {
            dialog.Owner = owner;
            // Disabling the owner blocks input while the non-modal dialog is open.
            owner.IsEnabled = false;
        }
        // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // dialog and status updates are safe to apply.
        var progress = new Progress<string>(msg => { dialog.Report(msg); SetStatus(msg); });
        dialog.Show();   // non-modal so the async ops can still run

        try
        {
            dialog.SetHeader("Loading tuning tables…");
            // The three sets load one after another, and an exception skips the rest and reaches
            // ConnectAsync's catch.
            await _tablesVm.InitializeAllAsync(progress);

            dialog.SetHeader("Loading 1D tables…");
            await _oneDimVm.InitializeAllAsync(progress);

            dialog.SetHeader("Loading misc values…");
            await _miscVm.InitializeAllAsync(progress);
        }
        finally
        {
            // Runs even on failure, so the dialog always closes and the window is re-enabled.
            dialog.Close();
            if (owner != null) owner.IsEnabled = true;
        }
    }

    [RelayCommand]
    public async Task DisconnectAsync()
    {
        SetStatus("Disconnecting…");
        await _ble.DisconnectAsync();
        // IsConnected is not set here; it changes through the connection-state subscription.
        ClearEcuInfo();
        SetStatus("Disconnected");
    }

    private void SetStatus(string msg)
    {
        StatusMessage    = msg;
        // Null or empty text hides the status area.
        HasStatusMessage = !string.IsNullOrEmpty(msg);
    }

    private void ClearEcuInfo()
    {
        // The chained assignment sets all six display fields to empty.
        EcuUsername    = EcuFwVersion = EcuHwVersion = EcuRpmLimit = EcuFlashWrites = EcuUniqueId = string.Empty;
    }

    public void Dispose()
    {
        // Only the subscriptions are released; no StopScan or disconnect call is made.
        _scanSub?.Dispose();
        _connSub?.Dispose();
    }
}
