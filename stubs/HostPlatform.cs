// Stand-in for the host platform's common library (MCSPlatformCommon*), which is not here: only the
// members that src/ calls. The communicator is a small working replacement: text lines over TCP.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using Prism.Regions;

namespace MCSPlatformCommon.Models
{
    /// <summary>
    /// A device as the host hands it to a sequence node.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// True when the device is no longer among the host's configured devices.
        /// </summary>
        public bool Invalid { get; set; }
    }
}

namespace MCSPlatformCommon.Interfaces
{
    public interface IGlobalExecutionService
    {
    }
}

namespace MCSPlatformCommon.DataFeed
{
    /// <summary>
    /// One live value of a driver. The host's feed uses what the constructor describes; this
    /// module reads only the value.
    /// </summary>
    public class DataChannel : INotifyPropertyChanged
    {
        private object value;

        public DataChannel(string owner, string name, string description, DataType dataType, int refreshIntervalInMs)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDefault { get; set; }

        public object Value
        {
            get => value;
            private set
            {
                this.value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public void UpdateCurrentValue(object newValue) => Value = newValue;

        /// <summary>
        /// A disconnected driver's channel holds no value.
        /// </summary>
        public void SetInactiveAndClearValue() => Value = null;
    }

    public interface IDataFeedEngine
    {
        void AddRange(IEnumerable<DataChannel> channels);
    }
}

namespace MCSPlatformCommon.Settings
{
    public abstract class InterfaceSettings
    {
        public abstract string Name { get; }
    }

    public class TcpipSocketSettings : InterfaceSettings
    {
        public override string Name => "TCP/IP Socket";
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string CommunicationLoggerName { get; set; }
        public int TimeoutInMilliseconds { get; set; }
    }

    /// <summary>
    /// The host's native socket over the same TCP/IP settings.
    /// </summary>
    public class NativeTcpipSocketSettings : InterfaceSettings
    {
        public NativeTcpipSocketSettings(TcpipSocketSettings socket)
        {
            Socket = socket;
        }

        public override string Name => "Native TCP/IP Socket";
        public TcpipSocketSettings Socket { get; }
    }

    [DataContract]
    public abstract class DeviceSettings
    {
        [DataMember]
        public string Name { get; set; }
        public string CommunicationLoggerName { get; set; }
        public string InstrumentSignature { get; set; }
        public List<InterfaceSettings> SupportedInterfaces { get; } = new List<InterfaceSettings>();
        [DataMember]
        public string CurrentInterface { get; set; }
        [DataMember]
        public bool IsSimulated { get; set; }

        public abstract Drivers.DriverCategory DriverCategory { get; }
        public abstract string HelpTarget { get; }
        public abstract string HelpContext { get; }

        /// <summary>
        /// A new instance from CreateNewSettings, with this one's user choices.
        /// </summary>
        public virtual DeviceSettings Copy()
        {
            var settings = CreateNewSettings();
            settings.Name = Name;
            settings.CurrentInterface = CurrentInterface;
            settings.IsSimulated = IsSimulated;
            return settings;
        }

        protected abstract DeviceSettings CreateNewSettings();

        public abstract void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings);
    }
}

namespace MCSPlatformCommon.Communicators
{
    public interface ICommunicator
    {
        void Open(DeviceSettings settings);
        void Close();
        void Write(string command);
        string Query(string query);
    }

    /// <summary>
    /// Text lines over TCP to the address and port of the settings' current interface.
    /// </summary>
    public class TcpipCommunicator : ICommunicator
    {
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private readonly object exchange = new object();

        public void Open(DeviceSettings settings)
        {
            var current = settings.SupportedInterfaces.First(i => i.Name == settings.CurrentInterface);
            var socket = current as TcpipSocketSettings ?? ((NativeTcpipSocketSettings)current).Socket;
            client = new TcpClient { ReceiveTimeout = socket.TimeoutInMilliseconds, SendTimeout = socket.TimeoutInMilliseconds };
            if (!client.ConnectAsync(socket.IpAddress, socket.Port).Wait(socket.TimeoutInMilliseconds))
            {
                client.Close();
                throw new TimeoutException($"No answer from {socket.IpAddress}:{socket.Port}.");
            }

            var stream = client.GetStream();
            reader = new StreamReader(stream, Encoding.ASCII);
            writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
        }

        public void Close()
        {
            client?.Close();
            client = null;
        }

        public void Write(string command)
        {
            lock (exchange)
            {
                writer.WriteLine(command);
            }
        }

        public string Query(string query)
        {
            lock (exchange)
            {
                writer.WriteLine(query);
                return reader.ReadLine();
            }
        }
    }
}

namespace MCSPlatformCommon.Drivers
{
    public enum DriverCategory
    {
        Depot
    }

    public class UserPreferences : INotifyPropertyChanged
    {
        private bool monitorPaneEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool MonitorPaneEnabled
        {
            get => monitorPaneEnabled;
            set
            {
                monitorPaneEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonitorPaneEnabled)));
            }
        }
    }

    public interface IDialogService
    {
        MessageBoxResult ShowMessageBox(object owner, string messageBoxText, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);
    }

    /// <summary>
    /// A driver's pane in the host's monitor.
    /// </summary>
    public interface IMonitorPaneTemplate
    {
        ITimer RefreshTimer { get; }
        string Header { get; set; }
        object EmbeddedView { get; set; }
        bool ValueVisible { get; set; }
        bool StatusVisible { get; set; }
        bool ConnectionSwitchEnabled { get; set; }
        string Status { get; set; }
        string Value { get; set; }
        IDialogService DialogService { get; }
        object Owner { get; }
        UserPreferences UserPreferences { get; }
        event EventHandler TemplateClosing;
        void SetFault(string fault);
        void ClearFault();
    }

    public interface IMonitorPaneTemplateService
    {
        int AddTemplate(InstrumentDriverBase driver);
        IMonitorPaneTemplate GetTemplate(int templateIdentifier);
    }

    public interface IUtilityTemplateService
    {
    }

    public interface IDriverRegistry
    {
        void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory, object utilities);
    }

    public abstract class InstrumentDriverBase : INotifyPropertyChanged
    {
        private readonly ICommunicator communicator;
        private readonly Dictionary<int, (Action Callback, int Order)> disconnectCallbacks = new Dictionary<int, (Action, int)>();
        private int nextCallbackKey;
        private bool connected;

        protected InstrumentDriverBase(ICommunicator communicator)
        {
            this.communicator = communicator;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The device's name, as the user set it in its settings.
        /// </summary>
        public string Name => Settings?.Name;
        public abstract string DriverName { get; }
        public abstract string FriendlyName { get; }
        public string Description { get; protected set; }
        public string Version { get; protected set; }
        public DeviceSettings Settings { get; set; }
        public bool IsSimulated => Settings?.IsSimulated == true;
        public Dictionary<string, DataChannel> DataChannels { get; } = new Dictionary<string, DataChannel>();

        /// <summary>
        /// Connecting opens the communicator (unless simulated) and initializes the driver;
        /// disconnecting runs the disconnect callbacks in their order, then closes.
        /// </summary>
        public virtual bool Connected
        {
            get => connected;
            set
            {
                if (value)
                {
                    if (!IsSimulated)
                        communicator.Open(Settings);
                    connected = true;
                    Initialize();
                    return;
                }

                foreach (var callback in disconnectCallbacks.Values.OrderBy(c => c.Order).ToList())
                    callback.Callback();
                if (!IsSimulated)
                    communicator.Close();
                connected = false;
                RaisePropertyChanged(nameof(Connected));
            }
        }

        public abstract void Initialize();
        public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);
        public abstract void AddToUtilities(IUtilityTemplateService templateService);
        public abstract void CancelLongRunningProcesses();
        public abstract DeviceSettings GetDefaultSettings();

        protected void ThrowIfNotConnected()
        {
            if (!connected)
                throw new InvalidOperationException($"{FriendlyName} is not connected.");
        }

        protected string Query(string query) => communicator.Query(query);

        protected void Write(string command) => communicator.Write(command);

        protected int RegisterDisconnectCallback(Action callback, int order)
        {
            disconnectCallbacks[++nextCallbackKey] = (callback, order);
            return nextCallbackKey;
        }

        protected void UnRegisterDisconnectCallback(int key) => disconnectCallbacks.Remove(key);

        /// <summary>
        /// Tells listeners that the connection is made and set up.
        /// </summary>
        protected void OnConnectedComplete() => RaisePropertyChanged(nameof(Connected));

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
