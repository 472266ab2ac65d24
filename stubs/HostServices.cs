// Stand-in for the host program's own services, which it hands to the modules it loads: a plain
// version of each one that this module and its driver resolve, and the registration that puts them
// into the host's container.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Unity;

namespace HostStandIns
{
    public static class HostServices
    {
        /// <summary>
        /// One registry of each kind for the host; a communicator and a timer for each user.
        /// </summary>
        public static void Register(IUnityContainer container)
        {
            container.RegisterSingleton<IDriverRegistry, DriverRegistry>();
            container.RegisterSingleton<IGeneratedSequenceNodeRegistry, SequenceNodeRegistry>();
            container.RegisterSingleton<IDataFeedEngine, DataFeedEngine>();
            container.RegisterSingleton<ILoggerFacade, ConsoleLogger>();
            container.RegisterType<IWaiter, Waiter>();
            container.RegisterType<ICommunicator, TcpipCommunicator>();
            container.RegisterType<ITimer, Timer>();
        }
    }

    public class DriverRegistry : IDriverRegistry
    {
        private readonly Dictionary<string, Func<DeviceSettings, InstrumentDriverBase>> factories = new Dictionary<string, Func<DeviceSettings, InstrumentDriverBase>>();

        public List<InstrumentDriverBase> Drivers { get; } = new List<InstrumentDriverBase>();

        public void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory, object utilities)
        {
            Drivers.Add(driver);
            factories[driver.DriverName] = factory;
        }

        /// <summary>
        /// A configured driver for a device that the user adds.
        /// </summary>
        public InstrumentDriverBase CreateDriver(string driverName, DeviceSettings settings) => factories[driverName](settings);
    }

    public class SequenceNodeRegistry : IGeneratedSequenceNodeRegistry
    {
        public List<StepNodeInfo> Nodes { get; } = new List<StepNodeInfo>();

        public void Register(StepNodeInfo stepNodeInfo) => Nodes.Add(stepNodeInfo);
    }

    public class DataFeedEngine : IDataFeedEngine
    {
        public List<DataChannel> Channels { get; } = new List<DataChannel>();

        public void AddRange(IEnumerable<DataChannel> channels) => Channels.AddRange(channels);
    }

    public class ConsoleLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority = Priority.None)
        {
            Console.Error.WriteLine($"{category}: {message}");
        }
    }

    public class Waiter : IWaiter
    {
        private const int PollIntervalInMs = 100;

        public void WaitUntilWaitTimeElapsed(double seconds, CancellationToken cancellationToken)
        {
            cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(seconds));
            cancellationToken.ThrowIfCancellationRequested();
        }

        public void WaitUntil(Func<bool> condition, CancellationToken cancellationToken)
        {
            while (!condition())
            {
                cancellationToken.WaitHandle.WaitOne(PollIntervalInMs);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }

    public class Timer : ITimer
    {
        private readonly System.Timers.Timer timer = new System.Timers.Timer();

        public Timer()
        {
            timer.Elapsed += (sender, e) => Tick?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Tick;

        public TimeSpan Interval
        {
            get => TimeSpan.FromMilliseconds(timer.Interval);
            set => timer.Interval = value.TotalMilliseconds;
        }

        public bool IsEnabled => timer.Enabled;

        public void Start() => timer.Start();

        public void Stop() => timer.Stop();
    }

    /// <summary>
    /// Gathers a sequence's script: the main script, then the subroutines.
    /// </summary>
    public class ScriptBuilder : IScriptBuilder
    {
        public StringBuilder MainScript { get; } = new StringBuilder();
        public StringBuilder Subroutines { get; } = new StringBuilder();
        public int CurrentIndent { get; private set; }

        public void Indent() => CurrentIndent++;

        public void UnIndent() => CurrentIndent--;

        public override string ToString() => MainScript.ToString() + Subroutines;
    }
}
