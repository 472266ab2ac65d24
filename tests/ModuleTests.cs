/*
 * Checks that initializing the module registers exactly one driver type and one sequence node
 * type, and that the node type is a serializer known type for both ProfileSequence and NodeList.
 * LoadModule is shared with DriverTests. Because it sets the static ContainerLocator.Container,
 * each call replaces the container that code reading the locator sees.
 */
using System.Linq;
using HostStandIns;
using MCSPlatformCommon.Drivers;
using PrisaDex;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MLInfrastructure;
using Prism.Ioc;
using Prism.Unity;
using Xunit;

public class ModuleTests
{
    /// <summary>
    /// The host's part: its container with its services, then the module's initialization.
    /// RegisterTypes names the WPF views, which Mono cannot load, so it is compiled, not run.
    /// </summary>
    internal static UnityContainerExtension LoadModule()
    {
        var container = new UnityContainerExtension();
        HostServices.Register(container.Instance);
        // The locator is set before OnInitialized runs, so anything initialization reads from
        // ContainerLocator is this container.
        ContainerLocator.Container = container;
        var module = new LsInfiniteHeModule();
        module.OnInitialized(container);
        return container;
    }

    [Fact]
    public void LoadingTheModuleRegistersTheDriverAndTheNode()
    {
        var container = LoadModule();

        var drivers = (DriverRegistry)container.Resolve<IDriverRegistry>();
        Assert.IsType<LsInfiniteHeDriver>(Assert.Single(drivers.Drivers));
        var settings = new LsInfiniteHeDriverSettings { Name = "MyHelium" };
        var driver = drivers.CreateDriver(LsInfiniteHeDriverSettings.DriverName, settings);
        Assert.IsType<LsInfiniteHeDriver>(driver);
        // CreateDriver hands the driver the same settings object that was passed in.
        Assert.Same(settings, driver.Settings);

        var nodes = (SequenceNodeRegistry)container.Resolve<IGeneratedSequenceNodeRegistry>();
        Assert.Equal(typeof(LsInfiniteHeConfigurationNode), Assert.Single(nodes.Nodes).NodeType);
        // Both roots list the node type, so a serialized sequence or node list can contain the
        // node.
        Assert.Contains(typeof(LsInfiniteHeConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
        Assert.Contains(typeof(LsInfiniteHeConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(NodeList)));
    }
}
