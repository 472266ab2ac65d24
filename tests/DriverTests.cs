/*
 * Tests the Infinite Helium driver as built by the module's driver registry. It covers refusal
 * before connection, the monitor view model's text, the settings' default interface and copy, and
 * navigation to the settings tab. MakeDriver loads the module into a new container on each call,
 * so every test gets its own driver with default settings. RecordingPane and
 * RecordingRegionManager replace the host's UI pieces and only record what the code under test
 * sets, so the assertions read those values back.
 */
using System;
using System.Globalization;
using System.Linq;
using HostStandIns;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using Prism.Ioc;
using Prism.Regions;
using Xunit;

public class DriverTests
{
    /// <summary>
    /// A monitor pane that records what the view model shows in it.
    /// </summary>
    private class RecordingPane : IMonitorPaneTemplate
    {
        /// <summary>
        /// The refresh timer only ticks when Raise is called, and no test here raises it. The pane
        /// changes checked below therefore follow directly from channel updates.
        /// </summary>
        public ITimer RefreshTimer { get; } = new SimulatorTests.ManualTimer();
        public string Header { get; set; }
        public object EmbeddedView { get; set; }
        public bool ValueVisible { get; set; }
        public bool StatusVisible { get; set; }
        public bool ConnectionSwitchEnabled { get; set; }
        public string Status { get; set; }
        public string Value { get; set; }
        public IDialogService DialogService => null;
        public object Owner => null;
        public UserPreferences UserPreferences { get; } = new UserPreferences();
        /// <summary>
        /// Subscriptions are dropped, so TemplateClosing never reaches the view model.
        /// </summary>
        public event EventHandler TemplateClosing { add { } remove { } }
        /// <summary>
        /// SetFault stores the text and ClearFault resets it to null, so null means no fault is
        /// shown.
        /// </summary>
        public string Fault { get; private set; }
        public void SetFault(string fault) => Fault = fault;
        public void ClearFault() => Fault = null;
    }

    private class RecordingRegionManager : IRegionManager
    {
        public string Request { get; private set; }
        public NavigationParameters Parameters { get; private set; }

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            // The request is recorded as region and source joined by "/", along with the
            // parameters; the callback is never invoked.
            Request = regionName + "/" + source;
            Parameters = navigationParameters;
        }
    }

    private static LsInfiniteHeDriver MakeDriver()
    {
        // The registry is resolved from the freshly loaded module, and the driver is created by
        // its registered name.
        var drivers = (DriverRegistry)ModuleTests.LoadModule().Resolve<IDriverRegistry>();
        return (LsInfiniteHeDriver)drivers.CreateDriver(LsInfiniteHeDriverSettings.DriverName, new LsInfiniteHeDriverSettings());
    }

    [Fact]
    public void ADriverThatIsNotConnectedRefusesReadingsAndCommands()
    {
        var driver = MakeDriver();

        // Both a reading and a command throw before connection, while CancelLongRunningProcesses
        // is expected to return without throwing.
        Assert.Throws<InvalidOperationException>(() => driver.State);
        Assert.Throws<InvalidOperationException>(() => driver.SupplyGas());
        driver.CancelLongRunningProcesses();
    }

    [Fact]
    public void TheMonitorShowsChannelValuesFaultsAndDisconnection()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture keeps the expected strings below, such as "50.00 K" and "1.01E+05 Pa",
        // free of locale separators.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var driver = MakeDriver();
            var names = new[]
            {
                LsInfiniteHeDriver.StateChannelName, LsInfiniteHeDriver.FirstStageTemperatureChannelName,
                LsInfiniteHeDriver.SecondStageTemperatureChannelName, LsInfiniteHeDriver.ReturnPressureChannelName,
                LsInfiniteHeDriver.DumpPressureChannelName, LsInfiniteHeDriver.PumpSpeedChannelName, LsInfiniteHeDriver.NeedleValveChannelName
            };
            foreach (var name in names)
                driver.DataChannels.Add(name, new DataChannel(driver.Name, name, name, DataType.Double, 500));
            var pane = new RecordingPane();
            var monitor = new LsInfiniteHeDriverMonitorViewModel(driver, pane);
            string[] Shown() => new[] { monitor.State, monitor.FirstStageTemperature, monitor.SecondStageTemperature, monitor.ReturnPressure, monitor.DumpPressure, monitor.PumpSpeed, monitor.NeedleValvePosition };

            // Only the state channel has been given a value, and that value is null; every field
            // shows the placeholder "--".
            driver.DataChannels[LsInfiniteHeDriver.StateChannelName].UpdateCurrentValue(null);
            Assert.All(Shown(), value => Assert.Equal("--", value));

            // The values are listed in the same order as names, so index i fills channel names[i].
            var values = new object[] { InfiniteHeState.SupplyLiquid, Temperature.Kelvin(50), Temperature.Kelvin(3.7), 101325.0, 80000.0, 59.5, 55.0 };
            for (int i = 0; i < names.Length; i++)
                driver.DataChannels[names[i]].UpdateCurrentValue(values[i]);
            // Traced values: pressures get three significant digits in exponent form (101325 gives
            // "1.01E+05", 80000 gives "8E+04"). Temperatures and pump speed get two decimals, and
            // 55 shows as "55°". The pane shows the state as its status and the second-stage
            // temperature as its value.
            Assert.Equal(new[] { "Supply Liquid", "50.00 K", "3.70 K", "1.01E+05 Pa", "8E+04 Pa", "59.50 Hz", "55°" }, Shown());
            Assert.Equal("Supply Liquid", pane.Status);
            Assert.Equal("3.70 K", pane.Value);

            // Either fault state puts its display text into the pane's fault, and a non-fault
            // state clears it again.
            driver.DataChannels[LsInfiniteHeDriver.StateChannelName].UpdateCurrentValue(InfiniteHeState.FaultStay);
            Assert.Equal("Fault - Stay", pane.Fault);
            driver.DataChannels[LsInfiniteHeDriver.StateChannelName].UpdateCurrentValue(InfiniteHeState.FaultOff);
            Assert.Equal("Fault - Off", pane.Fault);
            driver.DataChannels[LsInfiniteHeDriver.StateChannelName].UpdateCurrentValue(InfiniteHeState.SupplyGas);
            Assert.Null(pane.Fault);

            // Disconnecting resets every field to "--" and sets the status to "Not connected".
            driver.Connected = false;
            Assert.All(Shown(), value => Assert.Equal("--", value));
            Assert.Equal("Not connected", pane.Status);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void SettingsDefaultToTheNativeSocketAndCopyTheSimulatorState()
    {
        var settings = new LsInfiniteHeDriverSettings { SimulatorInitialState = InfiniteHeState.Manual };

        // Exactly one supported interface must carry the current interface's name, and it must be
        // the native TCP/IP socket settings.
        Assert.IsType<NativeTcpipSocketSettings>(settings.SupportedInterfaces.Single(i => i.Name == settings.CurrentInterface));
        // Copy must return a new settings object that keeps the non-default SimulatorInitialState
        // set above.
        var copy = Assert.IsType<LsInfiniteHeDriverSettings>(settings.Copy());
        Assert.NotSame(settings, copy);
        Assert.Equal(InfiniteHeState.Manual, copy.SimulatorInitialState);
    }

    [Fact]
    public void ShowPropertiesNavigatesTheSettingsTabToTheSettings()
    {
        // Loading the module also sets ContainerLocator.Container for this test.
        ModuleTests.LoadModule();
        var settings = new LsInfiniteHeDriverSettings();
        var regionManager = new RecordingRegionManager();

        settings.ShowProperties(regionManager, settings);

        // The source is the view's type name, which is the name RegisterForNavigation uses when
        // none is given.
        Assert.Equal("DeviceSettingsTabRegion/" + nameof(LsInfiniteHeSettingsView), regionManager.Request);
        var tab = new LsInfiniteHeSettingsViewModel(null, null);
        // The recorded parameters go to a new tab view model, which must find the very same
        // settings object in them.
        tab.OnNavigatedTo(new NavigationContext(regionManager.Parameters));
        Assert.Same(settings, tab.DeviceSettings);
    }
}
