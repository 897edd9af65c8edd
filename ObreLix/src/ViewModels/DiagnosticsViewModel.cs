/*
 * Turns each diagnostics frame pushed by the BLE service into display-ready properties for a
 * diagnostics view. The constructor subscribes to the service's frame stream, OnFrame applies each
 * frame on the WPF dispatcher thread, and Dispose ends the subscription. Numeric readings become
 * strings with units, enum states become text, and error statuses are copied one to one. Until the
 * first frame arrives, text fields show a dash, error statuses are Clear and the crank state is
 * -1.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Reactive.Linq;
using VelteVan.Core.BLE;
using VelteVan.Core.Models;

namespace ObreLix.ViewModels;

public partial class DiagnosticsViewModel : ObservableObject, IDisposable
{
    private readonly IBleService _ble;
    /// <summary>
    /// Holds the stream subscription so Dispose can end it; while it is live, every emitted frame
    /// calls OnFrame on this instance.
    /// </summary>
    private IDisposable? _diagSub;

    /// <summary>
    /// Each [ObservableProperty] field generates a public property, such as StayTuned, that raises
    /// change notifications for bindings.
    /// </summary>
    [ObservableProperty] private bool _stayTuned;
    [ObservableProperty] private bool _fuelPWLimit;
    [ObservableProperty] private bool _modeSelected;
    [ObservableProperty] private bool _hasActiveError;

    [ObservableProperty] private string _load = "—";
    [ObservableProperty] private string _iatDisplay = "—";
    [ObservableProperty] private string _vbatDisplay = "—";
    [ObservableProperty] private string _afrDisplay = "—";

    // Fuel / Ignition
    [ObservableProperty] private string _fuelPW = "—";
    [ObservableProperty] private string _fuelStartAngle = "—";
    [ObservableProperty] private string _fuelEndAngle = "—";
    [ObservableProperty] private string _sparkAngle1 = "—";
    [ObservableProperty] private string _sparkAngle2 = "—";

    // Sensors
    [ObservableProperty] private string _baro = "—";
    [ObservableProperty] private string _baroDynamic = "—";
    [ObservableProperty] private string _mapLoAvg = "—";
    [ObservableProperty] private string _meterSpeed = "—";

    // Engine state
    [ObservableProperty] private string _crankSyncLost = "—";
    /// <summary>
    /// -1 marks that no frame has arrived yet; the first frame overwrites it with the reported
    /// state.
    /// </summary>
    [ObservableProperty] private int _crankState = -1;
    [ObservableProperty] private string _crankStateText = "—";
    [ObservableProperty] private int _tcMode = 0;
    [ObservableProperty] private string _umState = "—";
    [ObservableProperty] private int _gearRatio = 0;
    [ObservableProperty] private string _throttleStateText = "—";
    [ObservableProperty] private string _rpmState = "—";

    // Error states
    [ObservableProperty] private ErrorStatus _errTPS = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errMAP = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errIAT = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errVehicleDown = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errETemp = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errO2 = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errVBAT = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errAux = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errInjector1 = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errInjector2 = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errFuelPump = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errRadFan = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errSpark1 = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errSpark2 = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errPSU5V = ErrorStatus.Clear;
    [ObservableProperty] private ErrorStatus _errO2Heater = ErrorStatus.Clear;

    public DiagnosticsViewModel(IBleService ble)
    {
        _ble = ble;
        // The subscription starts in the constructor, so frames can arrive as soon as the object
        // exists; no error or completion handler is passed.
        _diagSub = _ble.DiagnosticsFrames.Subscribe(OnFrame);
    }

    /// <summary>
    /// Runs on whatever thread the stream emits on, so the updates are marshalled to the UI
    /// dispatcher. Invoke is synchronous, so the emitting thread waits until all properties are
    /// set.
    /// </summary>
    private void OnFrame(DiagnosticsFrame frame)
    {
        // UI update on the dispatcher thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            Load = frame.Load.ToString();
            IatDisplay = $"{frame.IAT_DegC} °C";
            // F1 rounds to one decimal place, so 12.46 volts shows as "12.5 V".
            VbatDisplay = $"{frame.VBAT_Volts:F1} V";
            AfrDisplay = $"{frame.O2_AFR:F1}";

            FuelPW = frame.FuelPulseWidth1.ToString();
            FuelStartAngle = $"{frame.FuelStartAngle1_Deg}°";
            // Unlike the start angle, the end angle gets no degree sign.
            FuelEndAngle = frame.FuelEndAngle.ToString();
            SparkAngle1 = $"{frame.SparkAngle1}°";
            SparkAngle2 = $"{frame.SparkAngle2}°";

            Baro = $"{frame.Baro_kPa} kPa";
            BaroDynamic = $"{frame.Baro_Dynamic} kPa";
            MapLoAvg = $"{frame.MAP_Lo_Avg} kPa";
            MeterSpeed = $"{frame.MeterSpeed} kph";

            CrankSyncLost = frame.CrankSyncLostCounter.ToString();
            CrankState = frame.CrankState;
            // Only states 5 and 6 have names; any other value, such as 3, shows as "SEARCHING
            // (3)".
            CrankStateText = frame.CrankState switch
            {
                5 => "NEAR SYNC",
                6 => "RUNNING",
                _ => $"SEARCHING ({frame.CrankState})",
            };
            TcMode = frame.TC_Mode;
            // Underscores in the enum member name become spaces for display.
            UmState = frame.UMState.ToString().Replace("_", " ");
            GearRatio = frame.GearRatio;
            ThrottleStateText = frame.ThrottleState.ToString();
            RpmState = frame.RPMState.ToString();

            StayTuned = frame.StayTunedRunning;
            FuelPWLimit = frame.FuelPW_LimitActive;
            ModeSelected = frame.ModeSelected;

            // HasActiveError is taken from the frame rather than derived from the individual
            // statuses here.
            var e = frame.Errors;
            ErrTPS = e.TPS;
            ErrMAP = e.MAP;
            ErrIAT = e.IAT;
            ErrVehicleDown = e.VehicleDown;
            ErrETemp = e.ETemp;
            ErrO2 = e.OxygenSensor;
            ErrVBAT = e.BattVoltage;
            ErrAux = e.Aux;
            ErrInjector1 = e.Injector1;
            ErrInjector2 = e.Injector2_IdleSol;
            ErrFuelPump = e.FuelPump;
            ErrRadFan = e.RadiatorFan;
            ErrSpark1 = e.SparkIgnition1;
            ErrSpark2 = e.SparkIgnition2;
            ErrPSU5V = e.PSU_5V;
            ErrO2Heater = e.O2Heater;
            HasActiveError = e.HasActiveError;
        });
    }

    /// <summary>
    /// Ends the subscription so later frames no longer reach OnFrame; the null-conditional skips
    /// the call when no subscription is held.
    /// </summary>
    public void Dispose() => _diagSub?.Dispose();
}
