/*
 * Defines the default and persisted settings for the driver: its registry name, communication
 * logger, instrument signature, two TCP/IP interface options and the state a simulator starts in.
 * Copy carries the driver-specific field across to the new instance. ShowProperties opens the
 * settings view for a given settings object through region navigation.
 */
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;
using System.Linq;
using System.Runtime.Serialization;


namespace PrisaDex
{
    public sealed class LsInfiniteHeDriverSettings : DeviceSettings
    {
        public const string DriverName = "LsInfiniteHe";
        public const string DriverDisplayName = "PrisaDex Infinite Helium";

        public LsInfiniteHeDriverSettings()
        {
            Name = DriverName;

            CommunicationLoggerName = "LsInfiniteHeCommunicationLogger";

            InstrumentSignature = "GALLEVEL,MODELInfiniteHelium";

            // Connection defaults; the socket shares the device's logger name and waits up to 7000
            // ms.
            var tcpipSocket = new TcpipSocketSettings
            {
                IpAddress = "192.168.250.1",
                Port = 7777,
                CommunicationLoggerName = CommunicationLoggerName,
                TimeoutInMilliseconds = 7000
            };

            // The native interface wraps the plain TCP/IP settings and is added first, so First()
            // makes it the current interface by default.
            var socket = new NativeTcpipSocketSettings(tcpipSocket);

            SupportedInterfaces.Add(socket);
            SupportedInterfaces.Add(tcpipSocket);
            CurrentInterface = SupportedInterfaces.First().Name;
            SimulatorInitialState = InfiniteHeState.SupplyLiquid;
        }

        public override DriverCategory DriverCategory => DriverCategory.Depot;

        public override string HelpTarget => "LsInfiniteHeModule";
        public override string HelpContext => @"LsInfiniteHeDriver_members.html";

        /// <summary>
        /// Marked for data contract serialization, so this value is saved and restored with the
        /// settings.
        /// </summary>
        [DataMember]
        public InfiniteHeState SimulatorInitialState { get; set; }

        public override DeviceSettings Copy()
        {
            // The cast assumes base.Copy returns this class's type. Any further driver-specific
            // property must also be copied below.
            var settings = (LsInfiniteHeDriverSettings)base.Copy();

            // Copy additional driver-specific settings

            settings.SimulatorInitialState = SimulatorInitialState;

            return settings;
        }

        protected override DeviceSettings CreateNewSettings() => new LsInfiniteHeDriverSettings();

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log("Show settings for LsInfiniteHe driver", Category.Debug, Priority.None);

            // The settings object is passed to the navigation target under the "DeviceSettings"
            // key.
            var parameters = new NavigationParameters
            {
                { "DeviceSettings", deviceSettings }
            };
            // Navigates by the view's type name, which LsInfiniteHeModule registers for
            // navigation.
            regionManager.RequestNavigate("DeviceSettingsTabRegion", nameof(LsInfiniteHeSettingsView), NavigationUtility.Callback, parameters);
        }
    }
}
