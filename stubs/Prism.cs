// Stand-in for Prism (not served here): only the members that src/ calls, and a container that
// hands on to Unity.Container.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Unity;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to, string name);
    }

    public static class ContainerLocator
    {
        /// <summary>
        /// Set by the host when it builds its container.
        /// </summary>
        public static IContainerProvider Container { get; set; }
    }

    public static class IContainerRegistryExtensions
    {
        /// <summary>
        /// Registers a view under its name, so that navigation to that name resolves it.
        /// </summary>
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name = null)
        {
            return containerRegistry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }
    }
}

namespace Prism.Unity
{
    using Prism.Ioc;

    /// <summary>
    /// The host's container: Prism's registry and provider over a Unity container.
    /// </summary>
    public class UnityContainerExtension : IContainerProvider, IContainerRegistry
    {
        public UnityContainerExtension()
        {
            Instance = new UnityContainer();
        }

        public IUnityContainer Instance { get; }

        public T Resolve<T>() => Instance.Resolve<T>();

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.RegisterType(from, to, name);
            return this;
        }
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName)
        {
            ModuleName = moduleName;
        }

        public string ModuleName { get; }
    }
}

namespace Prism.Regions
{
    public class NavigationParameters : Dictionary<string, object>
    {
    }

    public class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters)
        {
            Parameters = parameters;
        }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public bool? Result { get; set; }
        public Exception Error { get; set; }
    }

    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }
}

namespace Prism.Events
{
    public interface IEventAggregator
    {
    }
}

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null name tells listeners that every property changed.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        /// <summary>
        /// Prism's own DelegateCommand throws ArgumentNullException when either delegate is null.
        /// This stub stores a null without a check, so the failure shows up later, in CanExecute or
        /// Execute.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecuteMethod();

        public void Execute(object parameter) => executeMethod();

        /// <summary>
        /// Prism raises CanExecuteChanged through the SynchronizationContext captured when the
        /// command was built. This stub invokes the handlers at once on the calling thread.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
