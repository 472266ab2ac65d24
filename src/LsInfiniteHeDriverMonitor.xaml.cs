/*
 * Shows a driver's live readings (state, two stage temperatures, two pressures, pump speed and
 * needle valve position) in a monitor pane, and offers four commands that change its operating
 * state. LsInfiniteHeDriverMonitor is only the view; its view model subscribes to seven of the
 * driver's data channels. For each new non-null channel value it formats a display string and
 * raises a change notification for that property. The State channel also drives the pane status,
 * the fault display and whether each command is available. lastState is shared between the State
 * handler, which writes it, and the command predicates, which read it. A driver disconnect, or
 * turning the pane off in user preferences, resets every reading to "--" and clears lastState.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Commands;
using Prism.Mvvm;


namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for LsInfiniteHeDriverMonitor.xaml
    /// </summary>
    public partial class LsInfiniteHeDriverMonitor : UserControl
    {
        /// <summary>
        /// Sets the injected view model as DataContext after InitializeComponent, so the XAML
        /// bindings resolve against it.
        /// </summary>
        public LsInfiniteHeDriverMonitor(LsInfiniteHeDriverMonitorViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
        }
    }

    public class LsInfiniteHeDriverMonitorViewModel : BindableBase
    {
        readonly LsInfiniteHeDriver model;
        readonly IMonitorPaneTemplate monitorPaneTemplate;
        readonly DelegateCommand liquidCommand;
        readonly DelegateCommand gasCommand;
        readonly DelegateCommand warmupCommand;
        readonly DelegateCommand sampleExchangeCommand;

        /// <summary>
        /// Last state read from the State channel. It is null until a value arrives and again after
        /// each reset; while it is null, the command predicates compare against the enum's default
        /// value.
        /// </summary>
        InfiniteHeState? lastState;

        public LsInfiniteHeDriverMonitorViewModel(LsInfiniteHeDriver driver, IMonitorPaneTemplate monitorPaneTemplate)
        {
            model = driver;
            this.monitorPaneTemplate = monitorPaneTemplate;

            // This subscription is made directly and is removed again in
            // MonitorPaneTemplate_OnTemplateClosing.
            this.monitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;

            // Only changes to Connected are acted on; see Model_PropertyChanged.
            model.AddWeakPropertyChangedHandler(Model_PropertyChanged);
            this.monitorPaneTemplate.UserPreferences.AddWeakPropertyChangedHandler(UserPreferences_PropertyChanged);

            // Starts every reading at "--" and the pane at "Not connected", whatever the driver's
            // current connection. Readings appear only as channels report new values.
            SetNotConnectedValues();
            AddDataChannelEventHandlers();

            // Each command is enabled only while connected and the last known state differs from
            // the one named in its predicate; predicates are re-evaluated only when the State
            // channel changes or the connection drops.
            warmupCommand = new DelegateCommand(StartWarmup, () => lastState.GetValueOrDefault() != InfiniteHeState.Standby && model.Connected);
            liquidCommand = new DelegateCommand(() => model.StartSupplyLiquid(), () => lastState.GetValueOrDefault() != InfiniteHeState.SupplyLiquid && model.Connected);
            gasCommand = new DelegateCommand(() => model.StartSupplyGas(), () => lastState.GetValueOrDefault() != InfiniteHeState.SupplyGas && model.Connected);
            sampleExchangeCommand = new DelegateCommand(StartSampleExchange, () => lastState.GetValueOrDefault() != InfiniteHeState.WarmUp && model.Connected);
        }

        /// <summary>
        /// Display strings bound by the view. The setters are private and raise nothing; each
        /// change is announced by an explicit RaisePropertyChanged call.
        /// </summary>
        public string State { get; private set; }
        public string FirstStageTemperature { get; private set; }
        public string SecondStageTemperature { get; private set; }
        public string ReturnPressure { get; private set; }
        public string DumpPressure { get; private set; }
        public string PumpSpeed { get; private set; }
        public string NeedleValvePosition { get; private set; }
        public ICommand WarmupCommand => warmupCommand;
        public ICommand LiquidCommand => liquidCommand;
        public ICommand GasCommand => gasCommand;
        public ICommand SampleExchangeCommand => sampleExchangeCommand;

        /// <summary>
        /// Resets every reading and the pane to placeholder text and clears lastState. It raises
        /// PropertyChanged with a null name, which WPF bindings treat as all properties changed. It
        /// does not raise CanExecuteChanged; callers do that where they need it.
        /// </summary>
        void SetNotConnectedValues()
        {
            monitorPaneTemplate.Status = "Not connected";
            monitorPaneTemplate.Value = "--";
            State = "--";
            FirstStageTemperature = "--";
            SecondStageTemperature = "--";
            ReturnPressure = "--";
            DumpPressure = "--";
            PumpSpeed = "--";
            NeedleValvePosition = "--";
            lastState = null;

            RaisePropertyChanged(null);
        }

        /// <summary>
        /// Asks for confirmation with No as the default button. Only a No result cancels; any other
        /// result starts the exchange.
        /// </summary>
        void StartSampleExchange()
        {
            const string message = "The sample exchange process can take some time both for the warming " +
                                   "and to cool back  down to temperature.  \r\nDo you wish to continue?";
            var result = monitorPaneTemplate.DialogService.ShowMessageBox(monitorPaneTemplate.Owner, message,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            model.StartSampleExchange();
        }

        void AddDataChannelEventHandlers()
        {
            if (model == null)   return;

            // The driver's channel-name constants are the keys of its DataChannels.
            model.DataChannels[LsInfiniteHeDriver.StateChannelName].AddWeakPropertyChangedHandler(StateDataChannel_PropertyChanged);
            model.DataChannels[LsInfiniteHeDriver.FirstStageTemperatureChannelName].AddWeakPropertyChangedHandler(FirstStageDataChannel_PropertyChanged);
            model.DataChannels[LsInfiniteHeDriver.SecondStageTemperatureChannelName].AddWeakPropertyChangedHandler(SecondStageDataChannel_PropertyChanged);
            model.DataChannels[LsInfiniteHeDriver.ReturnPressureChannelName].AddWeakPropertyChangedHandler(ReturnDataChannel_PropertyChanged);
            model.DataChannels[LsInfiniteHeDriver.DumpPressureChannelName].AddWeakPropertyChangedHandler(DumpDataChannel_PropertyChanged);
            model.DataChannels[LsInfiniteHeDriver.PumpSpeedChannelName].AddWeakPropertyChangedHandler(PumpSpeedDataChannel_PropertyChanged);
            model.DataChannels[LsInfiniteHeDriver.NeedleValveChannelName].AddWeakPropertyChangedHandler(NeedleDataChannel_PropertyChanged);
        }

        /// <summary>
        /// Same confirmation pattern as StartSampleExchange, ending in StartWarmUp instead.
        /// </summary>
        void StartWarmup()
        {
            const string message = "The warmup process can take some time both for the warming and to cool back " +
                                   " down to temperature.  \r\nDo you wish to continue?";
            var result = monitorPaneTemplate.DialogService.ShowMessageBox(monitorPaneTemplate.Owner, message,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            model.StartWarmUp();
        }

        /// <summary>
        /// Filters channel notifications. It returns true, with the channel, only when the Value
        /// property changed and the new value is non-null. Any other property change, or a null
        /// value, returns false, so the reading keeps its last text. The sender must be a
        /// DataChannel, or the cast throws.
        /// </summary>
        bool CheckForChannelValueChanged(object sender, PropertyChangedEventArgs e, out DataChannel channel)
        {
            if (e.PropertyName != "Value")
            {
                channel = null;
                return false;
            }

            channel = (DataChannel)sender;
            return channel.Value != null;
        }

        void StateDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CheckForChannelValueChanged(sender, e, out var channel))
                return;

            var state = (InfiniteHeState)channel.Value;

            // A repeated notification of the same state is ignored, so commands, status and fault
            // are touched only on an actual transition.
            if (lastState == state)
                return;

            lastState = state;
            void UpdateCommandCanExecute()
            {
                warmupCommand.RaiseCanExecuteChanged();
                liquidCommand.RaiseCanExecuteChanged();
                gasCommand.RaiseCanExecuteChanged();
                sampleExchangeCommand.RaiseCanExecuteChanged();
            }


            // lastState is already set at this point, so the re-queried predicates see the new
            // state.
            UpdateCommandCanExecute();

            State = lastState.GetDescription();
            // The pane status mirrors the state's description text.
            monitorPaneTemplate.Status = State;
            // Relies on enum ordering: FaultStay and every state declared after it are treated as
            // faults and shown through SetFault; any other state clears it.
            if (lastState >= InfiniteHeState.FaultStay)
            {
                monitorPaneTemplate.SetFault(lastState.GetDescription());
            }
            else
            {
                monitorPaneTemplate.ClearFault();
            }

            RaisePropertyChanged(nameof(State));
        }

        void FirstStageDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CheckForChannelValueChanged(sender, e, out var channel))
                return;

            FirstStageTemperature = ((Temperature)channel.Value).ToString();
            RaisePropertyChanged(nameof(FirstStageTemperature));
        }

        void SecondStageDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CheckForChannelValueChanged(sender, e, out var channel))
                return;

            SecondStageTemperature = ((Temperature)channel.Value).ToString();
            // The second stage temperature is also the pane's headline value, so the pane summary
            // follows this channel alone.
            monitorPaneTemplate.Value = SecondStageTemperature;
            RaisePropertyChanged(nameof(SecondStageTemperature));
        }

        void ReturnDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CheckForChannelValueChanged(sender, e, out var channel))
                return;

            // G3 keeps three significant digits and switches to exponent form from 1000 upward.
            // For example, 12.345 gives "12.3 Pa" and 101325 gives "1.01E+05 Pa". The unboxing
            // cast needs a boxed double; any other numeric type throws.
            ReturnPressure = $"{(double)channel.Value:G3} Pa";
            RaisePropertyChanged(nameof(ReturnPressure));
        }

        void DumpDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CheckForChannelValueChanged(sender, e, out var channel))
                return;

            // Same format, and the same boxed-double requirement, as the return pressure.
            DumpPressure = $"{(double)channel.Value:G3} Pa";
            RaisePropertyChanged(nameof(DumpPressure));
        }

        void PumpSpeedDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CheckForChannelValueChanged(sender, e, out var channel))
                return;

            // F2 is applied through the boxed value's IFormattable implementation, so 45.678 gives
            // "45.68 Hz".
            PumpSpeed = $"{channel.Value:F2} Hz";
            RaisePropertyChanged(nameof(PumpSpeed));
        }

        void NeedleDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CheckForChannelValueChanged(sender, e, out var channel))
                return;

            // No format is applied: the value's default text is followed by a degree sign, so 30
            // becomes "30°".
            NeedleValvePosition = $"{channel.Value}°";
            RaisePropertyChanged(nameof(NeedleValvePosition));
        }

        void MonitorPaneTemplate_OnTemplateClosing(object sender, System.EventArgs e)
        {
            // Detaches from the pane when it closes, so the pane's event no longer references this
            // view model.
            monitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
        }
        
        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a loss of connection is handled here. After reconnecting, the readings stay
            // "--" until channels report again, and command availability waits for the next State
            // value.
            if (e.PropertyName == nameof(model.Connected))
            {
                if (!model.Connected)
                {
                    SetNotConnectedValues();
                    // SetNotConnectedValues does not refresh the commands, so each one is told to
                    // re-query CanExecute, which now fails on model.Connected.
                    warmupCommand.RaiseCanExecuteChanged();
                    liquidCommand.RaiseCanExecuteChanged();
                    gasCommand.RaiseCanExecuteChanged();
                    sampleExchangeCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Reacts only to MonitorPaneEnabled turning false. Turning it back on leaves the
        /// placeholders in place until channels report again.
        /// </summary>
        void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(monitorPaneTemplate.UserPreferences.MonitorPaneEnabled))
                return;

            if (!monitorPaneTemplate.UserPreferences.MonitorPaneEnabled)
            {
                SetNotConnectedValues();
                // Replaces the "Not connected" status just set, because this reset follows turning
                // the pane off rather than a disconnect.
                monitorPaneTemplate.Status = "--";
            }
        }
    }
}
