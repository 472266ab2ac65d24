/*
 * Plugs the driver into the application at module start-up. It registers the settings and node
 * views for navigation and makes the configuration node known to the serializer inside sequences
 * and node lists. It then registers the driver with a factory and adds the configuration node to
 * the sequence node registry. The container saved in OnInitialized is what DriverFactory later
 * resolves drivers from.
 */
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;


namespace PrisaDex
{
    [ModuleDependency("SequenceModule")]
    public partial class LsInfiniteHeModule : IModule
    {
        IContainerProvider container;

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // ShowProperties navigates to the settings view by name, and the node editor to the
            // node view.
            containerRegistry.RegisterForNavigation<LsInfiniteHeSettingsView>();
            // The node view is registered here alongside the settings view so both can be reached
            // by navigation.
            containerRegistry.RegisterForNavigation<LsInfiniteHeConfigurationNodeView>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Stored before RegisterDriver runs, because its first DriverFactory call needs the
            // container.
            container = containerProvider;

            // Lets serialized ProfileSequence and NodeList contents include this node type.
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(LsInfiniteHeConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(LsInfiniteHeConfigurationNode));

            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            RegisterDriver(driverRegistry);

            var sequenceNodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            var image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
            var description = "Changes the operating state of a PrisaDex Infinite Helium system.";
            var autoNodeInfo = new StepNodeInfo(typeof(LsInfiniteHeConfigurationNode), NodeCategory.Device, "PrisaDex Infinite Helium Configuration", description, "Temperature", null, image);
            sequenceNodeRegistry.Register(autoNodeInfo);
        }

        void RegisterDriver(IDriverRegistry registry)
        {
            // A driver built with null settings is registered together with DriverFactory, which
            // the registry can call later with real settings.
            var driver = DriverFactory(null);
            registry.Register(driver, DriverFactory, null);
        }

        LsInfiniteHeDriver DriverFactory(DeviceSettings settings)
        {
            // Settings are assigned after resolution, replacing whatever the resolved driver held.
            var driver = container.Resolve<LsInfiniteHeDriver>();
            driver.Settings = settings;
            return driver;
        }
    }
}
