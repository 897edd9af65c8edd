/*
 * Turns diagnostics frames from the BLE service into display strings for a strip of six gauge
 * slots. DiagChannelExtensions maps each channel to a label, a unit and a formatted value taken
 * from a DiagnosticsFrame. The view model starts diagnostics on the service, subscribes to its
 * frame stream and, for each frame, has every slot update itself on the WPF dispatcher thread.
 * Stopping drops the subscription before stopping the service and resets every slot to a dash, and
 * IsRunning makes a repeated start or stop do nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Diagnostics;
using VelteVan.Core.BLE;
using VelteVan.Core.Models;
using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace ObreLix.ViewModels;

/// <summary>Extension helpers so DiagChannel can produce label/unit/value strings.</summary>
public static class DiagChannelExtensions
{
    /// <summary>
    /// Channels without a case fall back to the enum member's own name.
    /// </summary>
    public static string GetLabel(this DiagChannel c) => c switch
    {
        DiagChannel.TPS => "TPS",
        DiagChannel.RPM => "RPM",
        DiagChannel.EngineTemp => "Engine Temp",
        DiagChannel.MAP => "MAP",
        DiagChannel.SparkAngle1 => "Spark Angle 1",
        DiagChannel.SparkAngle2 => "Spark Angle 2",
        DiagChannel.Load => "Load",
        DiagChannel.IAT => "IAT",
        DiagChannel.VBAT => "Battery",
        DiagChannel.AFR => "AFR",
        DiagChannel.FuelPulseWidth => "Fuel PW",
        DiagChannel.FuelStartAngle1 => "Fuel St. Angle",
        DiagChannel.FuelEndAngle => "Fuel End Angle",
        DiagChannel.CrankState => "Crank State",
        DiagChannel.ThrottleState => "Throttle State",
        DiagChannel.RPMState => "RPM State",
        DiagChannel.UMState => "UM State",
        DiagChannel.MeterSpeed => "Speed",
        DiagChannel.MapLoAvg => "MAP Lo Avg",
        DiagChannel.BaroDynamic => "Baro Dynamic",
        _ => c.ToString()
    };

    /// <summary>
    /// Channels without a physical unit, such as the angle and state channels, get an empty string.
    /// </summary>
    public static string GetUnit(this DiagChannel c) => c switch
    {
        DiagChannel.RPM => "rpm",
        DiagChannel.EngineTemp => "°C",
        DiagChannel.MAP => "kPa",
        DiagChannel.IAT => "°C",
        DiagChannel.VBAT => "V",
        DiagChannel.AFR => "λ",
        DiagChannel.TPS => "%",
        DiagChannel.MeterSpeed => "kph",
        DiagChannel.MapLoAvg => "kPa",
        DiagChannel.BaroDynamic => "kPa",
        _ => string.Empty
    };

    /// <summary>
    /// Formats with the current culture; RPM 12345 with "N0" gives "12,345" in an English culture,
    /// and VBAT 12.64 with "F1" gives "12.6". Any channel without a case shows the same dash used
    /// as the idle placeholder.
    /// </summary>
    public static string GetValue(this DiagChannel c, DiagnosticsFrame frame) => c switch
    {
        DiagChannel.TPS => frame.TPS_Percent.ToString(),
        DiagChannel.RPM => frame.RPM.ToString("N0"),
        DiagChannel.EngineTemp => frame.ETEMP_DegC.ToString(),
        DiagChannel.MAP => frame.MAP_kPa.ToString(),
        DiagChannel.SparkAngle1 => frame.SparkAngle1.ToString(),
        DiagChannel.SparkAngle2 => frame.SparkAngle2.ToString(),
        DiagChannel.Load => frame.Load.ToString(),
        DiagChannel.IAT => frame.IAT_DegC.ToString(),
        DiagChannel.VBAT => frame.VBAT_Volts.ToString("F1"),
        DiagChannel.AFR => frame.O2_AFR.ToString("F1"),
        DiagChannel.FuelPulseWidth => frame.FuelPulseWidth1.ToString(),
        DiagChannel.FuelStartAngle1 => frame.FuelStartAngle1_Deg.ToString(),
        DiagChannel.FuelEndAngle => frame.FuelEndAngle.ToString(),
        DiagChannel.CrankState => frame.CrankState.ToString(),
        DiagChannel.ThrottleState => frame.ThrottleState.ToString(),
        DiagChannel.RPMState => frame.RPMState.ToString(),
        DiagChannel.UMState => frame.UMState.ToString(),
        DiagChannel.MeterSpeed => frame.MeterSpeed.ToString(),
        DiagChannel.MapLoAvg => frame.MAP_Lo_Avg.ToString(),
        DiagChannel.BaroDynamic => frame.Baro_Dynamic.ToString(),
        _ => "—"
    };
}

// ---------------------------------------------------------------------------
// DiagnosticsStripViewModel
// ---------------------------------------------------------------------------

public partial class DiagnosticsStripViewModel : ObservableObject, IDisposable
{
    private readonly IBleService _ble;
    /// <summary>
    /// Holds the live frame subscription while running; null when stopped or never started.
    /// </summary>
    private IDisposable? _diagSub;

    /// <summary>
    /// Generated IsRunning property; it lets the start and stop methods ignore repeated calls.
    /// </summary>
    [ObservableProperty] private bool _isRunning;

    /// <summary>
    /// Yields every defined DiagChannel value, including any that the switches above only cover
    /// through their fallback arms.
    /// </summary>
    public static IEnumerable<DiagChannel> AllChannels =>
        Enum.GetValues<DiagChannel>();

    // Fixed set of 6 gauge slots
    public ObservableCollection<GaugeSlotViewModel> Slots { get; } = new()
    {
        new GaugeSlotViewModel(DiagChannel.TPS),
        new GaugeSlotViewModel(DiagChannel.RPM),
        new GaugeSlotViewModel(DiagChannel.EngineTemp),
        new GaugeSlotViewModel(DiagChannel.MAP),
        new GaugeSlotViewModel(DiagChannel.SparkAngle1),
        new GaugeSlotViewModel(DiagChannel.SparkAngle2),
    };

    /// <summary>
    /// The stream is not subscribed here; frames flow only after StartAsync.
    /// </summary>
    public DiagnosticsStripViewModel(IBleService ble) => _ble = ble;

    [RelayCommand]
    public async Task StartAsync()
    {
        // IsRunning is set only after the service call completes, so if StartDiagnosticsAsync
        // throws, the strip stays stopped with no subscription.
        if (IsRunning) return;
        await _ble.StartDiagnosticsAsync();
        IsRunning = true;
        _diagSub = _ble.DiagnosticsFrames.Subscribe(OnFrame);
    }

    [RelayCommand]
    public async Task StopAsync()
    {
        if (!IsRunning) return;
        // The subscription is disposed before the service stops, so OnFrame is not wired up while
        // the stream winds down.
        _diagSub?.Dispose();
        _diagSub = null;
        await _ble.StopDiagnosticsAsync();
        IsRunning = false;

        // Reset all values to placeholder
        foreach (var slot in Slots)
            slot.Value = "—";
    }

    [RelayCommand]
    public async Task ToggleAsync()
    {
        // Chooses by IsRunning; the called method checks it again.
        if (IsRunning)
            await StopAsync();
        else
            await StartAsync();
    }

    /// <summary>
    /// Assign a channel to a specific slot index.
    /// </summary>
    public void AssignSlot(int slotIndex, DiagChannel channel)
    {
        // An out-of-range index is silently ignored; with six slots, index 6 or -1 does nothing.
        if (slotIndex < 0 || slotIndex >= Slots.Count) return;
        Slots[slotIndex].AssignChannel(channel);
    }

    private void OnFrame(DiagnosticsFrame frame)
    {
        // Logs RPM only, before marshalling to the UI thread.
        Debug.WriteLine($"[STRIP] Frame received RPM={frame.RPM}");

        // Invoke blocks the frame-delivering thread until every slot is updated, because the slots
        // are bound UI state.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var slot in Slots)
            {
                slot.UpdateFromFrame(frame);
            }
        });
    }

    /// <summary>
    /// Releases the frame subscription only; the null check covers the never-started and
    /// already-stopped cases.
    /// </summary>
    public void Dispose() => _diagSub?.Dispose();
}
