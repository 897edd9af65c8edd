using System.Reactive.Linq;
using ObreLix.Services;
using ObreLix.ViewModels;
using VelteVan.Core.BLE;
using VelteVan.Core.Models;

namespace ObreLix.Tests;

/// <summary>The model side of the connect job, as ConnectViewModel runs it on the simulator.</summary>
public class ConnectFlowTests
{
    [Fact]
    public async Task SimulatorInfoResolvesVariantAndEstablishesSessionUntilCleared()
    {
        using var ble = new SimBleService();
        Assert.True(await ble.ConnectAsync(new BleDeviceInfo(0xAABBCCDDEEFF, "B_SIM-PG1", -42)));
        var info = await ble.ReadEcuInfoAsync();
        var variant = EcuVariantResolver.Resolve(info);
        Assert.Equal(EcuVariant.SingleCylinder, variant);

        var session = new SessionService();
        session.Establish(info, variant);
        Assert.True(session.IsActive);
        Assert.Same(info, session.Info);
        var layout = Assert.IsType<MemoryLayout>(session.Layout);
        // The simulator reports Gen3 firmware 0xC1: moved adjust tables, misc blocks of fw 150+,
        // the single-cylinder extended block and no second bank.
        Assert.Equal(0x0000, layout.Fuel_PulseWidth_Adjust1.Address);
        Assert.True(layout.MiscLaunchFuel.IsAvailable);
        Assert.Equal(41, layout.MiscExtended.Length);
        Assert.False(layout.Fuel_PulseWidth2.IsAvailable);

        session.Clear();
        Assert.False(session.IsActive);
        Assert.Null(session.Layout);
        Assert.Equal(default, session.Variant);
        await ble.DisconnectAsync();
    }

    [Theory]
    [InlineData(0x01, 25, EcuVariant.TwoCylinderR15)]
    [InlineData(0x01, 11, EcuVariant.TwoCylinderR15)]
    [InlineData(0x02, 25, EcuVariant.SingleCylinder)] // same model number under another make
    [InlineData(0x01, 12, EcuVariant.SingleCylinder)]
    public void ResolveMatchesMakeAndModelTogether(byte make, byte model, EcuVariant expected)
        => Assert.Equal(expected, EcuVariantResolver.Resolve(new EcuInfo { BikeManufacturer = make, BikeModel = model }));

    [Fact]
    public void LinkDropReEnablesConnectForTheSelectedDevice()
    {
        // No state is pushed, so the handler that needs the WPF dispatcher never runs; the test
        // sets IsConnected as that handler does.
        var ble = new MiscValuesViewModelTests.RecordingBle { ConnectionStates = Observable.Never<BleConnectionState>() };
        var vm = new ConnectViewModel(ble, null!, null!, null!, null!, null!, null!, null!)
        {
            SelectedDevice = new BleDeviceInfo(0xAABBCCDDEEFF, "B_SIM-PG1", -42),
            IsConnected = true,
        };
        int raised = 0;
        vm.ConnectCommand.CanExecuteChanged += (_, _) => raised++;

        vm.IsConnected = false;

        Assert.Equal(1, raised);
        Assert.True(vm.ConnectCommand.CanExecute(null));
    }
}
