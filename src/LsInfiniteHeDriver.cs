using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Settings;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using System;
using System.Reflection;
using System.Threading;

namespace PrisaDex
{
    /// <summary>
    /// Provides monitoring and control of the PrisaDex Infinite Helium cooling system.
    /// </summary>
    [Scriptable]
    public sealed class LsInfiniteHeDriver : InstrumentDriverBase
    {
        #region Constants

        /// <summary>
        /// These channel names are the keys in DataChannels. They are public so other code can look
        /// channels up.
        /// </summary>
        public const string StateChannelName = "State";
        public const string FirstStageTemperatureChannelName = "FirstStageTemperature";
        public const string SecondStageTemperatureChannelName = "SecondStageTemperature";
        public const string ReturnPressureChannelName = "ReturnPressure";
        public const string DumpPressureChannelName = "DumpPressure";
        public const string PumpSpeedChannelName = "PumpSpeed";
        public const string NeedleValveChannelName = "NeedleValve";

        /// <summary>
        /// The interval in milliseconds which the driver is refreshed with incoming data.
        /// </summary>
        private const int RefreshIntervalInMs = 500;

        /// <summary>
        /// Read a temperature (1: first stage, 2: second stage).
        /// </summary>
        private const string TemperatureReadingQuery = "KRDG?";

        /// <summary>
        /// Gets the needle valve position.
        /// </summary>
        private const string NeedleValveQuery = "NEEDLE?";

        /// <summary>
        /// Gets the pressure (1: return, 2: dump).
        /// </summary>
        private const string PressureQuery = "PR?";

        /// <summary>
        /// Gets the state that the system is in. The first number is the state, the second number is the oper state, the third number is the error state.
        /// </summary>
        private const string StateQuery = "STATE?";

        /// <summary>
        /// Gets the set state of the pump frequency control.
        /// </summary>
        private const string PumpSpeedQuery = "PSPEED?";

        /// <summary>
        /// Starts supplying ultra-low temperature gas.
        /// </summary>
        private const string SupplyGasCmd = "SUPPLYGAS";

        /// <summary>
        /// Starts supplying liquid from the ULT cryostat.
        /// </summary>
        private const string SupplyLiquidCmd = "SUPPLYLIQ";

        /// <summary>
        /// Starts the system warming up.
        /// </summary>
        private const string WarmupCmd = "WARMUP";

        /// <summary>
        /// Rezeroes the needle valve position.
        /// </summary>
        private const string RezeroNeedleValveCmd = "REZERO";

        /// <summary>
        /// Initiates sample exchange procedure.
        /// </summary>
        private const string SampleExchangeCmd = "SAMPLEEXCHANGE";

        #endregion

        #region Fields

        /// <summary>
        /// Channels are registered with the data feed engine when the driver is added to the
        /// monitor pane.
        /// </summary>
        private readonly IDataFeedEngine dataFeedEngine;
        private readonly Func<LsInfiniteHeDriverSettings> settingsFactory;
        private readonly Func<LsInfiniteHeSimulator> simulatorFactory;
        private readonly IWaiter stateChangeWaiter;
        private readonly ILoggerFacade logger;
        /// <summary>
        /// Set only while WaitForState runs, so that CancelLongRunningProcesses can stop the wait.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private IMonitorPaneTemplate monitorPaneTemplate;
        private int disconnectCallbackKey;
        /// <summary>
        /// Guards against re-entrant refresh ticks while a slow instrument query is still running.
        /// </summary>
        private bool inRefreshTick;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="communicator">Interface to be used to communicate with the physical instrument.</param>
        /// <param name="dataFeedEngine">The data feed engine.</param>
        /// <param name="settingsFactory">A factory function for creating the instrument settings.</param>
        /// <param name="simulatorFactory">A factory function for creating the instrument simulator.</param>
        /// <param name="waiter">Interface to a waiter used to facilitate waiting in tests.</param>
        /// <param name="logger">Interface to a logging mechanism.</param>
        public LsInfiniteHeDriver(ICommunicator communicator, IDataFeedEngine dataFeedEngine, Func<LsInfiniteHeDriverSettings> settingsFactory, Func<LsInfiniteHeSimulator> simulatorFactory, IWaiter waiter, ILoggerFacade logger)
            : base(communicator)
        {
            this.dataFeedEngine = dataFeedEngine;
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            stateChangeWaiter = waiter;
            this.logger = logger;

            DriverName = LsInfiniteHeDriverSettings.DriverName;
            Description = "Monitor and control the PrisaDex Infinite Helium cooling system.";
            // Reports the driver assembly's version, or null if it cannot be read.
            Version = Assembly.GetAssembly(GetType())?.GetName().Version?.ToString();

            cancellationTokenSource = null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The name of the instrument driver.
        /// </summary>
        public override string DriverName { get; }

        /// <summary>
        /// The friendly name of the instrument driver.
        /// </summary>
        public override string FriendlyName => LsInfiniteHeDriverSettings.DriverDisplayName;

        /// <summary>
        /// The PrisaDex Infinite Helium simulator object used when the driver is running in simulation mode.
        /// </summary>
        public LsInfiniteHeSimulator Simulator { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the instrument driver is connected to its
        /// associated instrument.
        /// </summary>
        public override bool Connected
        {
            get { return base.Connected; }
            set
            {
                base.Connected = value;
                if (value)
                {
                    // Post-connection work runs only on a true value. Disconnect cleanup is
                    // handled by the callback registered in Initialize.
                    OnConnectedComplete();
                }
            }
        }

        /// <summary>
        /// The state the PrisaDex Infinite Helium is in.
        /// </summary>
        [Scriptable]
        public InfiniteHeState State
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.State;
                }
                else
                {
                    // The state response is a comma list: state, oper state, error state. Only the
                    // first field, the state, is mapped onto InfiniteHeState.
                    string response = Query(StateQuery);
                    string[] splitStates = response.Split(',');
                    return (InfiniteHeState)ScpiUtilities.ScpiConvert<int>(splitStates[0]);
                }
            }
        }

        /// <summary>
        /// The temperature of the PrisaDex Infinite Helium first stage.
        /// </summary>
        [Scriptable]
        public Temperature FirstStageTemperature
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.FirstStageTemperature;
                }
                else
                {
                    // Channel 1 is the first stage. TemperatureReadingQuery documents the channel
                    // numbers.
                    string response = Query($"{TemperatureReadingQuery} 1");
                    return ParseTemperature(response);
                }
            }
        }

        /// <summary>
        /// The temperature of the PrisaDex Infinite Helium second stage.
        /// </summary>
        [Scriptable]
        public Temperature SecondStageTemperature
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.SecondStageTemperature;
                }
                else
                {
                    string response = Query($"{TemperatureReadingQuery} 2");
                    return ParseTemperature(response);
                }
            }
        }

        /// <summary>
        /// The PrisaDex Infinite Helium return pressure in Pa.
        /// </summary>
        [Scriptable]
        public double ReturnPressureInPa
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.ReturnPressure;
                }
                else
                {
                    // Pressure channel 1 is return and channel 2 is dump, as PressureQuery
                    // documents.
                    string responseString = Query($"{PressureQuery} 1");
                    return ScpiUtilities.ScpiConvert<double>(responseString);
                }
            }
        }

        /// <summary>
        /// The PrisaDex Infinite Helium dump pressure in Pa.
        /// </summary>
        [Scriptable]
        public double DumpPressureInPa
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.DumpPressure;
                }
                else
                {
                    string responseString = Query($"{PressureQuery} 2");
                    return ScpiUtilities.ScpiConvert<double>(responseString);
                }
            }
        }

        /// <summary>
        /// The PrisaDex Infinite Helium main pump speed in Hz.
        /// </summary>
        [Scriptable]
        public double PumpSpeedInHz
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.PumpSpeed;
                }
                else
                {
                    string responseString = Query(PumpSpeedQuery);
                    return ScpiUtilities.ScpiConvert<double>(responseString);
                }
            }
        }

        /// <summary>
        /// The PrisaDex Infinite Helium needle valve position in degrees.
        /// </summary>
        [Scriptable]
        public double NeedleValveInDegrees
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.NeedleValve;
                }
                else
                {
                    string responseString = Query(NeedleValveQuery);
                    return ScpiUtilities.ScpiConvert<double>(responseString);
                }
            }
        }

        private DataChannel StateChannel { get; set; }
        private DataChannel FirstStageTemperatureChannel { get; set; }
        private DataChannel SecondStageTemperatureChannel { get; set; }
        private DataChannel ReturnPressureChannel { get; set; }
        private DataChannel DumpPressureChannel { get; set; }
        private DataChannel PumpSpeedChannel { get; set; }
        private DataChannel NeedleValveChannel { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Command the Infinite Helium system to enter a SUPPLYGAS mode.
        /// </summary>
        [Scriptable]
        public void StartSupplyGas()
        {
            ThrowIfNotConnected();
            if (IsSimulated)
            {
                Simulator.GoToState(InfiniteHeState.SupplyGas);
            }
            else
            {
                Write(SupplyGasCmd);
            }
        }

        /// <summary>
        /// Commands the PrisaDex Infinite Helium to supply gas and optionally waits for the speed to stabilize before returning.
        /// </summary>
        /// <param name="settleTimeInSeconds">The amount of time to wait after the instrument first reaches the requested state.</param>
        [Scriptable]
        public void SupplyGas(double settleTimeInSeconds = 0)
        {
            ThrowIfNotConnected();
            WaitForState(StartSupplyGas, InfiniteHeState.SupplyGas, settleTimeInSeconds);
        }

        /// <summary>
        /// Command the PrisaDex Infinite Helium system to enter a SUPPLYLIQ mode.
        /// </summary>
        [Scriptable]
        public void StartSupplyLiquid()
        {
            ThrowIfNotConnected();
            if (IsSimulated)
            {
                Simulator.GoToState(InfiniteHeState.SupplyLiquid);
            }
            else
            {
                Write(SupplyLiquidCmd);
            }
        }

        /// <summary>
        /// Commands the PrisaDex Infinite Helium to supply liquid and optionally waits for the speed to stabilize before returning.
        /// </summary>
        /// <param name="settleTimeInSeconds">The amount of time to wait after the instrument first reaches the requested state.</param>
        [Scriptable]
        public void SupplyLiquid(double settleTimeInSeconds = 0)
        {
            ThrowIfNotConnected();
            WaitForState(StartSupplyLiquid, InfiniteHeState.SupplyLiquid, settleTimeInSeconds);
        }

        /// <summary>
        /// Command the PrisaDex Infinite Helium system to enter a WARMUP mode.
        /// </summary>
        [Scriptable]
        public void StartWarmUp()
        {
            ThrowIfNotConnected();
            if (IsSimulated)
            {
                // In simulation, warm-up is modelled as a transition to Standby, the same state
                // WarmUp waits for.
                Simulator.GoToState(InfiniteHeState.Standby);
            }
            else
            {
                Write(WarmupCmd);
            }
        }

        /// <summary>
        /// Command the Infinite Helium system to enter a WARMUP mode and optionally waits for the final temperature to stabilize before returning.
        /// </summary>
        /// <param name="settleTimeInSeconds">The amount of time to wait after the instrument first reaches the requested state.</param>
        [Scriptable]
        public void WarmUp(double settleTimeInSeconds = 0)
        {
            ThrowIfNotConnected();
            // Warm-up counts as finished when the state reads Standby, not a warm-up state.
            WaitForState(StartWarmUp, InfiniteHeState.Standby, settleTimeInSeconds);
        }

        /// <summary>
        /// Rezeroes the needle valve position.
        /// </summary>
        [Scriptable]
        public void RezeroNeedleValve()
        {
            ThrowIfNotConnected();
            if (IsSimulated)
            {
                // The simulator has no needle valve zero, so nothing is done.
                return;
            }
            else
            {
                Write(RezeroNeedleValveCmd);
            }
        }

        /// <summary>
        /// Initiates sample exchange procedure.
        /// </summary>
        [Scriptable]
        public void StartSampleExchange()
        {
            ThrowIfNotConnected();
            if (IsSimulated)
            {
                // The simulator has no sample exchange, so it is moved to warm-up instead.
                StartWarmUp();
            }
            else
            {
                Write(SampleExchangeCmd);
            }
        }

        /// <summary>
        /// Initializes the driver.
        /// </summary>
        public override void Initialize()
        {
            if (IsSimulated)
            {
                if (Simulator == null)
                {
                    // The simulator is created once and reused across reconnects, starting in the
                    // settings' initial state.
                    Simulator = simulatorFactory();
                    Simulator.ForceState(((LsInfiniteHeDriverSettings)Settings).SimulatorInitialState);
                }

                Simulator.Connected = true;
            }

            // Initialize depends on AddToMonitorPane having run first. Without it,
            // monitorPaneTemplate is null here.
            monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalInMs);
            monitorPaneTemplate.RefreshTimer.Tick += RefreshTimer_Tick;

            // The callback undoes Initialize in reverse order and then unregisters itself, so each
            // Initialize pairs with one cleanup. The 750 is passed as-is to
            // RegisterDisconnectCallback.
            disconnectCallbackKey = RegisterDisconnectCallback(() =>
            {
                if (IsSimulated)
                {
                    Simulator.Connected = false;
                }

                StopDataChannelUpdates();
                monitorPaneTemplate.RefreshTimer.Tick -= RefreshTimer_Tick;
                ClearAndDeactivateDataChannels();
                // disconnectCallbackKey is read when the callback runs, which is after it has been
                // assigned.
                UnRegisterDisconnectCallback(disconnectCallbackKey);
            }, 750);

            StartDataChannelUpdates();
        }

        /// <summary>
        /// Add the driver to the monitor pane.
        /// </summary>
        /// <param name="templateService">The serice used to add driver monitors to the monitor pane.</param>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // Channels must exist before the monitor view model and the refresh timer use them.
            InstantiateDataChannels();
            var templateIdentifier = templateService.AddTemplate(this);
            var monitorPaneTemplate = templateService.GetTemplate(templateIdentifier);

            var embeddedView = new LsInfiniteHeDriverMonitor(new LsInfiniteHeDriverMonitorViewModel(this, monitorPaneTemplate));

            monitorPaneTemplate.Header = "PrisaDex Infinite Helium (\"" + Name + "\")";
            monitorPaneTemplate.EmbeddedView = embeddedView;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
            // Stored for Initialize and the refresh timer. The local variable shadows this field
            // until this line.
            this.monitorPaneTemplate = monitorPaneTemplate;
        }

        /// <summary>
        /// Add the driver to the utility tab.
        /// </summary>
        /// <param name="templateService">The serice used to add driver utilities to the utility tab.</param>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        /// <summary>
        /// Cancel any interruptible processes.
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            // SafeCancel is called on a field that is null outside WaitForState.
            cancellationTokenSource.SafeCancel();
        }

        /// <summary>
        /// Gets the driver settings useful for result file output.
        /// </summary>
        /// <returns>The driver settings used in defining how settings are saved.</returns>
        public override DeviceSettings GetDefaultSettings()
        {
            return settingsFactory();
        }

        private Temperature ParseTemperature(string response)
        {
            return Temperature.Kelvin(ScpiUtilities.ScpiConvert<double>(response));
        }

        private void WaitForState(Action action, InfiniteHeState newState, double settleTimeInSeconds = 0)
        {
            // The local token source and the field are the same object, so
            // CancelLongRunningProcesses cancels this wait.
            using (var cancellationTokenSource = this.cancellationTokenSource = new CancellationTokenSource())
            {
                action();

                // Wait one cycle of the channel to refresh to read the actual state of the Infinite He system
                // checking the channel cached on the driver could mean checking the state from before the user 
                // requested a change instead of checking the new state. Waste the two seconds waiting instead of
                // pulling the state.
                const double waitTimeToRefreshChannels = 2d;
                stateChangeWaiter.WaitUntilWaitTimeElapsed(waitTimeToRefreshChannels, cancellationTokenSource.Token);

                stateChangeWaiter.WaitUntil(() =>
                {
                    // This reads the cached channel value, not the instrument. It depends on the
                    // refresh timer running, and waits until the state matches or the wait is
                    // cancelled.
                    return (InfiniteHeState)StateChannel.Value == newState;
                }, cancellationTokenSource.Token);
                // A settle time of 0 or less skips the settle wait.
                if (settleTimeInSeconds > 0)
                {
                    stateChangeWaiter.WaitUntilWaitTimeElapsed(settleTimeInSeconds, cancellationTokenSource.Token);
                }
            }

            // Cleared after disposal so a later cancel request does not touch a disposed source.
            cancellationTokenSource = null;
        }

        private void InstantiateDataChannels()
        {
            // Every channel refreshes at RefreshIntervalInMs, 500 ms.
            StateChannel = new DataChannel(Name, StateChannelName, "The current state of the Infinite He system.", DataType.Enum, RefreshIntervalInMs);
            DataChannels.Add(StateChannelName, StateChannel);

            FirstStageTemperatureChannel = new DataChannel(Name, FirstStageTemperatureChannelName, "The first stage temperature in K.", DataType.Temperature, RefreshIntervalInMs);
            // The first stage temperature is the channel shown by default.
            FirstStageTemperatureChannel.IsDefault = true;
            DataChannels.Add(FirstStageTemperatureChannelName, FirstStageTemperatureChannel);

            SecondStageTemperatureChannel = new DataChannel(Name, SecondStageTemperatureChannelName, "The second stage temperature in K.", DataType.Temperature, RefreshIntervalInMs);
            DataChannels.Add(SecondStageTemperatureChannelName, SecondStageTemperatureChannel);

            ReturnPressureChannel = new DataChannel(Name, ReturnPressureChannelName, "The return pressure in Pa.", DataType.Double, RefreshIntervalInMs);
            DataChannels.Add(ReturnPressureChannelName, ReturnPressureChannel);

            DumpPressureChannel = new DataChannel(Name, DumpPressureChannelName, "The dump pressure in Pa.", DataType.Double, RefreshIntervalInMs);
            DataChannels.Add(DumpPressureChannelName, DumpPressureChannel);

            PumpSpeedChannel = new DataChannel(Name, PumpSpeedChannelName, "The pump speed in Hz.", DataType.Double, RefreshIntervalInMs);
            DataChannels.Add(PumpSpeedChannelName, PumpSpeedChannel);

            NeedleValveChannel = new DataChannel(Name, NeedleValveChannelName, "The needle valve position in degrees.", DataType.Double, RefreshIntervalInMs);
            DataChannels.Add(NeedleValveChannelName, NeedleValveChannel);

            // Adding all channels registers them with the data feed engine. Calling this method
            // twice would add the same keys to DataChannels again.
            dataFeedEngine.AddRange(DataChannels.Values);
        }

        private void StartDataChannelUpdates()
        {
            monitorPaneTemplate.RefreshTimer.Start();
        }

        private void StopDataChannelUpdates()
        {
            monitorPaneTemplate.RefreshTimer.Stop();
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick when a previous tick is still running, the timer has been stopped, or
            // the driver is disconnected.
            if (inRefreshTick || !monitorPaneTemplate.RefreshTimer.IsEnabled || !Connected)
            {
                return;
            }
            try
            {
                inRefreshTick = true;
                UpdateDataChannels();
            }
            catch (Exception ex)
            {
                // Read failures are logged at debug level and dropped. The channels keep their
                // last values until the next tick succeeds.
                logger.Log(ex.Message, Category.Debug);
            }
            finally
            {
                // Reset in finally so that one failing tick does not block all later ones.
                inRefreshTick = false;
            }
        }

        /// <summary>
        /// Clear and deactivate all the data channels.
        /// </summary>
        private void ClearAndDeactivateDataChannels()
        {
            foreach (var dataChannel in DataChannels)
            {
                dataChannel.Value.SetInactiveAndClearValue();
            }
        }

        /// <summary>
        /// Update the data channels with new data.
        /// </summary>
        private void UpdateDataChannels()
        {
            // Each property is read in sequence, at one query per value. An exception partway
            // through leaves the later channels not updated for this tick.
            StateChannel.UpdateCurrentValue(State);
            FirstStageTemperatureChannel.UpdateCurrentValue(FirstStageTemperature);
            SecondStageTemperatureChannel.UpdateCurrentValue(SecondStageTemperature);
            ReturnPressureChannel.UpdateCurrentValue(ReturnPressureInPa);
            DumpPressureChannel.UpdateCurrentValue(DumpPressureInPa);
            PumpSpeedChannel.UpdateCurrentValue(PumpSpeedInHz);
            NeedleValveChannel.UpdateCurrentValue(NeedleValveInDegrees);
        }

        #endregion
    }
}
