using System;
using System.Globalization;
using System.Linq;
using HostStandIns;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using Prism.Ioc;
using Prism.Unity;

/// <summary>
/// Plays the host's part: loads the module, makes a driver, and builds one configuration step.
/// Usage: Example.exe DEVICE STATE SETTLE_SECONDS
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: Example.exe DEVICE STATE SETTLE_SECONDS");
            return 1;
        }

        var container = new UnityContainerExtension();
        HostServices.Register(container.Instance);
        ContainerLocator.Container = container;
        var module = new LsInfiniteHeModule();
        // The host also runs module.RegisterTypes, which registers the WPF views; Mono has no WPF.
        module.OnInitialized(container);

        // Never connected: the default address is not on this machine.
        var drivers = (DriverRegistry)container.Resolve<IDriverRegistry>();
        var registered = drivers.Drivers.Single();
        var settings = registered.GetDefaultSettings();
        var driver = drivers.CreateDriver(registered.DriverName, settings);
        Console.WriteLine($"Driver: {driver.FriendlyName}, interface: {settings.CurrentInterface}");

        var nodeInfo = ((SequenceNodeRegistry)container.Resolve<IGeneratedSequenceNodeRegistry>()).Nodes.Single();
        var node = (LsInfiniteHeConfigurationNode)Activator.CreateInstance(nodeInfo.NodeType);
        node.SelectedInstrument = args[0].Length == 0 ? null : new DeviceInfo { Name = args[0] };
        node.RequestedState = (InfiniteHeState)Enum.Parse(typeof(InfiniteHeState), args[1]);
        node.SettleTimeInSeconds = double.Parse(args[2], CultureInfo.InvariantCulture);
        node.ValidateModel();

        Console.WriteLine($"Title: {node.Title}");
        foreach (var error in node.ValidationErrors)
            Console.WriteLine($"Error: {error}");
        if (node.ValidationErrors.Count == 0)
        {
            var scriptBuilder = new ScriptBuilder();
            node.BuildScript(scriptBuilder);
            Console.Write(scriptBuilder);
        }

        return 0;
    }
}
