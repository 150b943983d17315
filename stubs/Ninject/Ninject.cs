// Stand-in for the Ninject dependency-injection library and Ninject.Extensions.Logging (not served here).
// Only the members this project calls: StandardKernel, modules, Bind/To/scope/WithPropertyValue, [Inject],
// and ILogger handing on to log4net, one logger per class it is injected into.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ninject.Extensions.Logging;
using Ninject.Modules;
using Ninject.Planning.Bindings;

namespace Ninject
{
    /// <summary>
    /// Here [Inject] applies only to properties; Ninject also honors it on constructors, methods
    /// and fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }

    public interface IKernel
    {
        BindingSyntax<T> Bind<T>();
        void Load(params INinjectModule[] modules);
        void Load(Assembly assembly);
        T Get<T>();
        object Get(Type service);
    }

    namespace Planning.Bindings
    {
        /// <summary>One binding: the type it gives, whether it is shared, and the properties set after construction.</summary>
        public class Binding
        {
            internal Type Implementation;
            internal bool Singleton;
            internal object Instance;
            internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
        }
    }

    public class BindingSyntax<T> : Binding
    {
        public BindingSyntax()
        {
            Implementation = typeof(T);
        }

        public BindingSyntax<T> To<TImplementation>() where TImplementation : T
        {
            Implementation = typeof(TImplementation);
            return this;
        }

        public BindingSyntax<T> InTransientScope()
        {
            Singleton = false;
            return this;
        }

        public BindingSyntax<T> InSingletonScope()
        {
            Singleton = true;
            return this;
        }

        public BindingSyntax<T> WithPropertyValue(string name, object value)
        {
            Properties[name] = value;
            return this;
        }
    }

    public class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();
        private readonly ILoggerFactory _loggerFactory = new Log4NetLoggerFactory();

        public StandardKernel(params INinjectModule[] modules)
        {
            Load(modules);
        }

        public BindingSyntax<T> Bind<T>()
        {
            var binding = new BindingSyntax<T>();
            // A second Bind for the same type replaces the first, where Ninject keeps both and Get
            // then fails with more than one matching binding.
            lock (_bindings)
                _bindings[typeof(T)] = binding;
            return binding;
        }

        public void Load(params INinjectModule[] modules)
        {
            foreach (var module in modules)
                module.OnLoad(this);
        }

        public void Load(Assembly assembly)
        {
            Load(assembly.GetTypes()
                .Where(t => typeof(INinjectModule).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (INinjectModule)Activator.CreateInstance(t)).ToArray());
        }

        public T Get<T>()
        {
            return (T)Get(typeof(T));
        }

        public object Get(Type service)
        {
            return Resolve(service, null);
        }

        private bool CanResolve(Type service)
        {
            lock (_bindings)
                if (_bindings.ContainsKey(service))
                    return true;
            return service == typeof(ILogger) || service == typeof(ILoggerFactory) || service == typeof(IKernel)
                || (service.IsClass && !service.IsAbstract && service != typeof(string) && !service.IsArray);
        }

        private object Resolve(Type service, Type target)
        {
            if (service == typeof(ILogger))
                return _loggerFactory.GetLogger(target ?? typeof(StandardKernel));
            if (service == typeof(ILoggerFactory))
                return _loggerFactory;
            if (service == typeof(IKernel))
                return this;

            Binding binding;
            lock (_bindings)
                _bindings.TryGetValue(service, out binding);
            if (binding == null)
            {
                if (!CanResolve(service))
                    throw new InvalidOperationException("Error activating " + service.FullName + ": no matching binding is available.");
                return Create(service, null);
            }

            if (!binding.Singleton)
                return Create(binding.Implementation, binding.Properties);
            lock (binding)
                return binding.Instance ?? (binding.Instance = Create(binding.Implementation, binding.Properties));
        }

        private object Create(Type type, Dictionary<string, object> properties)
        {
            // Like Ninject: the public constructor with the most parameters that can all be resolved.
            var constructor = type.GetConstructors()
                .Where(c => c.GetParameters().All(p => CanResolve(p.ParameterType)))
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault();
            if (constructor == null)
                throw new InvalidOperationException("Error activating " + type.FullName + ": no constructor can be resolved.");

            object instance;
            try
            {
                // There is no cycle check: a constructor cycle recurses until the stack overflows,
                // where Ninject throws ActivationException.
                instance = constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType, type)).ToArray());
            }
            catch (TargetInvocationException ex)
            {
                // The constructor's own exception reaches the caller, as it does from Ninject.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }

            foreach (var property in type.GetProperties().Where(p => p.CanWrite && p.IsDefined(typeof(InjectAttribute), true)))
                property.SetValue(instance, Resolve(property.PropertyType, type));
            if (properties != null)
                foreach (var pair in properties)
                    type.GetProperty(pair.Key).SetValue(instance, pair.Value);
            return instance;
        }
    }
}

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        public IKernel Kernel { get; private set; }

        public void OnLoad(IKernel kernel)
        {
            Kernel = kernel;
            Load();
        }

        public abstract void Load();

        protected BindingSyntax<T> Bind<T>()
        {
            return Kernel.Bind<T>();
        }
    }
}

namespace Ninject.Extensions.Logging
{
    public interface ILogger
    {
        bool IsDebugEnabled { get; }
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
        void Fatal(string format, params object[] args);
        void Fatal(Exception exception, string format, params object[] args);
    }

    public interface ILoggerFactory
    {
        ILogger GetLogger(Type type);
        ILogger GetCurrentClassLogger();
    }

    public class Log4NetLoggerFactory : ILoggerFactory
    {
        public ILogger GetLogger(Type type)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(type));
        }

        public ILogger GetCurrentClassLogger()
        {
            return GetLogger(new System.Diagnostics.StackFrame(1, false).GetMethod().DeclaringType);
        }
    }

    /// <summary>Hands each call on to the log4net logger of the class it was injected into.</summary>
    public class Log4NetLogger : ILogger
    {
        private readonly log4net.ILog _log;

        public Log4NetLogger(log4net.ILog log)
        {
            _log = log;
        }

        public bool IsDebugEnabled => _log.IsDebugEnabled;

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        public void Debug(string format, params object[] args)
        {
            if (_log.IsDebugEnabled) _log.Debug(Format(format, args));
        }

        public void Info(string format, params object[] args)
        {
            if (_log.IsInfoEnabled) _log.Info(Format(format, args));
        }

        public void Warn(string format, params object[] args)
        {
            if (_log.IsWarnEnabled) _log.Warn(Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            _log.Error(Format(format, args));
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            _log.Error(Format(format, args), exception);
        }

        public void Fatal(string format, params object[] args)
        {
            _log.Fatal(Format(format, args));
        }

        public void Fatal(Exception exception, string format, params object[] args)
        {
            _log.Fatal(Format(format, args), exception);
        }
    }
}
