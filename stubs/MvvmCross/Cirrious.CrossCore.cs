// Stand-in for MvvmCross 3 (Cirrious.CrossCore): the IoC container, main-thread dispatching, trace, exceptions and type cache.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cirrious.CrossCore.Exceptions;

namespace Cirrious.CrossCore
{
    public static class Mvx
    {
        // An entry is either a singleton instance or a type constructed anew on every resolve.
        private sealed class Registration
        {
            public object Instance;
            public Type ConcreteType;
        }

        private static readonly object Lock = new object();
        private static readonly Dictionary<Type, Registration> Registrations = new Dictionary<Type, Registration>();

        public static void RegisterSingleton<TInterface>(TInterface theObject)
            where TInterface : class
        {
            lock (Lock)
            {
                Registrations[typeof(TInterface)] = new Registration { Instance = theObject };
            }
        }

        public static void RegisterType<TInterface, TType>()
            where TInterface : class
            where TType : class, TInterface
        {
            lock (Lock)
            {
                Registrations[typeof(TInterface)] = new Registration { ConcreteType = typeof(TType) };
            }
        }

        public static bool CanResolve<T>()
            where T : class
        {
            lock (Lock)
            {
                return Registrations.ContainsKey(typeof(T));
            }
        }

        public static T Resolve<T>()
            where T : class
        {
            return (T)Resolve(typeof(T));
        }

        internal static object Resolve(Type type)
        {
            Registration registration;
            lock (Lock)
            {
                if (!Registrations.TryGetValue(type, out registration))
                    throw new MvxException("Failed to resolve type " + type.FullName + ": it is not registered");
                if (registration.ConcreteType == null)
                    return registration.Instance;
            }
            // Constructors run outside the lock: they may resolve on other threads themselves.
            return Construct(registration.ConcreteType);
        }

        // Constructor injection: the public constructor with the most parameters that are all
        // registered wins.
        internal static object IocConstruct(Type type)
        {
            return Construct(type);
        }

        private static object Construct(Type type)
        {
            ConstructorInfo chosen;
            lock (Lock)
            {
                chosen = type.GetConstructors()
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault(c => c.GetParameters().All(p => Registrations.ContainsKey(p.ParameterType)));
            }
            if (chosen == null)
                throw new MvxException("Failed to construct type " + type.FullName + ": no public constructor has only registered parameter types");
            var arguments = chosen.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            return chosen.Invoke(arguments);
        }
    }
}

namespace Cirrious.CrossCore.Core
{
    public interface IMvxMainThreadDispatcher
    {
        bool RequestMainThreadAction(Action action);
    }

    public abstract class MvxMainThreadDispatchingObject
    {
        protected void InvokeOnMainThread(Action action)
        {
            Mvx.Resolve<IMvxMainThreadDispatcher>().RequestMainThreadAction(action);
        }
    }
}

namespace Cirrious.CrossCore.Platform
{
    public enum MvxTraceLevel
    {
        Diagnostic,
        Warning,
        Error
    }

    public interface IMvxTrace
    {
        void Trace(MvxTraceLevel level, string tag, string message);
    }

    public class MvxDebugTrace : IMvxTrace
    {
        public void Trace(MvxTraceLevel level, string tag, string message)
        {
            System.Diagnostics.Debug.WriteLine(tag + ":" + level + ":" + message);
        }
    }

    public static class MvxTrace
    {
        private const string Tag = "mvx";
        /// <summary>
        /// Every trace in this stub goes to this fixed MvxDebugTrace, so any IMvxTrace registered
        /// in the container is never used here, whereas MvvmCross writes its trace through the
        /// registered IMvxTrace.
        /// </summary>
        private static readonly IMvxTrace Output = new MvxDebugTrace();

        public static void Trace(string format, params object[] args)
        {
            Write(MvxTraceLevel.Diagnostic, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(MvxTraceLevel.Error, format, args);
        }

        private static void Write(MvxTraceLevel level, string format, object[] args)
        {
            Output.Trace(level, Tag, args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}

namespace Cirrious.CrossCore.Exceptions
{
    public class MvxException : Exception
    {
        public MvxException(string message)
            : base(message)
        {
        }
    }
}

namespace Cirrious.CrossCore.IoC
{
    public interface IMvxTypeCache<TType>
    {
        void AddAssembly(Assembly assembly);
    }

    // The public non-abstract TType subclasses of the added assemblies by full name, lower-case
    // full name and simple name (layout tags name custom views so).
    internal class MvxTypeCache<TType> : IMvxTypeCache<TType>
    {
        private readonly object _lock = new object();
        private readonly HashSet<Assembly> _assemblies = new HashSet<Assembly>();

        public MvxTypeCache()
        {
            FullNameCache = new Dictionary<string, Type>();
            LowerCaseFullNameCache = new Dictionary<string, Type>();
            NameCache = new Dictionary<string, Type>();
        }

        public Dictionary<string, Type> FullNameCache { get; private set; }
        public Dictionary<string, Type> LowerCaseFullNameCache { get; private set; }
        public Dictionary<string, Type> NameCache { get; private set; }

        public void AddAssembly(Assembly assembly)
        {
            lock (_lock)
            {
                if (!_assemblies.Add(assembly))
                    return;
                foreach (var type in assembly.GetTypes())
                {
                    if (!type.IsVisible || type.IsAbstract || !typeof(TType).IsAssignableFrom(type))
                        continue;
                    FullNameCache[type.FullName] = type;
                    LowerCaseFullNameCache[type.FullName.ToLowerInvariant()] = type;
                    NameCache[type.Name] = type;
                }
            }
        }
    }
}

namespace Cirrious.CrossCore.UI
{
    public enum MvxVisibility
    {
        Visible,
        Collapsed
    }
}
