// Stand-in for the host platform's infrastructure library (PrisaDex.MLInfrastructure*), which is
// not here: only the members that src/ calls. The host's art is missing, so images are blank.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Marks what the host's script engine may reach.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ScriptableAttribute : Attribute
    {
    }

    public static class MathHelper
    {
        private const double Tolerance = 1e-9;

        public static bool AreEqual(double value1, double value2) => Math.Abs(value1 - value2) < Tolerance;
    }

    public sealed class Temperature
    {
        private Temperature(double inKelvin)
        {
            InKelvin = inKelvin;
        }

        public double InKelvin { get; }

        public static Temperature Kelvin(double value) => new Temperature(value);

        public override string ToString() => InKelvin.ToString("0.00", CultureInfo.CurrentCulture) + " K";
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The value's Description attribute, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }

    public static class ImageResourceLoader
    {
        /// <summary>
        /// The host's art is not here: every image is a blank placeholder with no pixels.
        /// </summary>
        public static byte[] LoadBitmapFromAssembly(string assemblyName, string resourceName) => new byte[0];

        public static byte[] LoadImageFromAssembly(string assemblyName, string resourceName) => new byte[0];
    }

    public static class ScpiUtilities
    {
        public static T ScpiConvert<T>(string response)
        {
            return (T)Convert.ChangeType(response.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The types that the serializer must know when it writes or reads an owner type.
    /// </summary>
    public static class SerializerKnownTypes
    {
        private static readonly Dictionary<Type, HashSet<Type>> KnownTypes = new Dictionary<Type, HashSet<Type>>();

        public static void RegisterType(Type owner, Type knownType)
        {
            lock (KnownTypes)
            {
                if (!KnownTypes.TryGetValue(owner, out var types))
                    KnownTypes[owner] = types = new HashSet<Type>();
                types.Add(knownType);
            }
        }

        public static IEnumerable<Type> GetKnownTypes(Type owner)
        {
            lock (KnownTypes)
            {
                return KnownTypes.TryGetValue(owner, out var types) ? new List<Type>(types) : new List<Type>();
            }
        }
    }

    public static class CancellationTokenSourceExtensions
    {
        /// <summary>
        /// Cancels the source if there is one.
        /// </summary>
        public static void SafeCancel(this CancellationTokenSource cancellationTokenSource)
        {
            cancellationTokenSource?.Cancel();
        }
    }

    public static class WeakEventExtensions
    {
        /// <summary>
        /// Subscribes the handler without the source keeping its target alive: once the target is
        /// collected, the next event unsubscribes it.
        /// </summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (handler.Target == null)
            {
                source.PropertyChanged += handler;
                return;
            }

            var target = new WeakReference(handler.Target);
            var method = handler.Method;
            PropertyChangedEventHandler forwarder = null;
            forwarder = (sender, e) =>
            {
                var alive = target.Target;
                if (alive == null)
                    source.PropertyChanged -= forwarder;
                else
                    method.Invoke(alive, new[] { sender, e });
            };
            source.PropertyChanged += forwarder;
        }
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using PrisaDex.MLInfrastructure.Enums;

    public interface ITimer
    {
        TimeSpan Interval { get; set; }
        bool IsEnabled { get; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }

    public interface IWaiter
    {
        void WaitUntilWaitTimeElapsed(double seconds, CancellationToken cancellationToken);
        void WaitUntil(Func<bool> condition, CancellationToken cancellationToken);
    }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority = Priority.None);
    }
}

namespace PrisaDex.MLInfrastructure.Enums
{
    public enum Category
    {
        Debug
    }

    public enum Priority
    {
        None
    }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    using Prism.Regions;

    /// <summary>
    /// Carries the result that a view hands back to the one that navigated to it.
    /// </summary>
    public class NavigationReturnParameter
    {
        public object ReturnValue { get; set; }
    }

    public static class NavigationUtility
    {
        /// <summary>
        /// Reports a failed navigation.
        /// </summary>
        public static void Callback(NavigationResult result)
        {
            if (result.Error != null)
                System.Diagnostics.Trace.TraceError(result.Error.Message);
        }
    }
}

namespace PrisaDex.MLInfrastructure.Types
{
    public enum DataType
    {
        Enum,
        Temperature,
        Double
    }
}
