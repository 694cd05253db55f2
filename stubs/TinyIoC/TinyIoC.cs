// Stand-in for the TinyIoC source package (outside code no registry here serves), compiled into the
// app with its ReverseTypeExtender: the container members the app calls. AutoRegister registers the
// app's own classes, and each interface that exactly one of them implements as a singleton of that
// class; Resolve builds a class through its public constructor with the most parameters it can
// fill, from the overloads by parameter name first, then from the registrations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TinyIoC
{
	public sealed class NamedParameterOverloads : Dictionary<string, object>
	{
	}

	public sealed class TinyIoCContainer : IDisposable
	{
		public sealed class RegisterOptions
		{
			private readonly TinyIoCContainer _container;
			private readonly Type _type;
			private readonly string _name;

			internal RegisterOptions(TinyIoCContainer container, Type type, string name)
			{
				_container = container;
				_type = type;
				_name = name;
			}

			public RegisterOptions AsSingleton()
			{
				_container.Add(_type, _name, new Registration { Implementation = _type, IsSingleton = true });
				return this;
			}
		}

		private sealed class Registration
		{
			public Type Implementation;
			public bool IsSingleton;
			public object Instance;
			public Func<TinyIoCContainer, NamedParameterOverloads, object> Factory;
		}

		private static readonly string[] _frameworkPrefixes = { "System", "Microsoft", "mscorlib", "netstandard", "Presentation", "WindowsBase", "ReachFramework", "UIAutomation", "PdfSharp" };

		private readonly object _locker = new object();
		private readonly Dictionary<(Type, string), Registration> _registrations = new Dictionary<(Type, string), Registration>();
		private readonly List<IDisposable> _owned = new List<IDisposable>();

		public static TinyIoCContainer Current { get; } = new TinyIoCContainer();

		public void AutoRegister()
		{
			var classes = AppAssemblies()
				.SelectMany(a => LoadableTypes(a))
				.Where(t => t.IsClass() && !t.IsAbstract() && !t.IsGenericTypeDefinition() && !typeof(Delegate).IsAssignableFrom(t) && !t.Name.StartsWith("<"))
				.ToList();
			foreach (var type in classes)
			{
				Add(type, string.Empty, new Registration { Implementation = type });
			}

			var implementations = classes
				.SelectMany(c => c.GetInterfaces().Where(i => !i.IsGenericTypeDefinition()).Select(i => (Interface: i, Class: c)))
				.GroupBy(p => p.Interface)
				.Where(g => g.Count() == 1);
			foreach (var implementation in implementations)
			{
				Add(implementation.Key, string.Empty, new Registration { Implementation = implementation.Single().Class, IsSingleton = true });
			}
		}

		public void Register<RegisterType>(RegisterType instance) where RegisterType : class
		{
			Register(instance, string.Empty);
		}

		public void Register<RegisterType>(RegisterType instance, string name) where RegisterType : class
		{
			Add(typeof(RegisterType), name, new Registration { Instance = instance });
			Own(instance);
		}

		public RegisterOptions Register<RegisterType>() where RegisterType : class
		{
			Add(typeof(RegisterType), string.Empty, new Registration { Implementation = typeof(RegisterType) });
			return new RegisterOptions(this, typeof(RegisterType), string.Empty);
		}

		public void Register<RegisterType>(Func<TinyIoCContainer, NamedParameterOverloads, RegisterType> factory) where RegisterType : class
		{
			Add(typeof(RegisterType), string.Empty, new Registration { Factory = (c, p) => factory(c, p) });
		}

		public ResolveType Resolve<ResolveType>() where ResolveType : class
		{
			return (ResolveType)Resolve(typeof(ResolveType), string.Empty, new NamedParameterOverloads());
		}

		public ResolveType Resolve<ResolveType>(string name) where ResolveType : class
		{
			return (ResolveType)Resolve(typeof(ResolveType), name, new NamedParameterOverloads());
		}

		public ResolveType Resolve<ResolveType>(NamedParameterOverloads parameters) where ResolveType : class
		{
			return (ResolveType)Resolve(typeof(ResolveType), string.Empty, parameters);
		}

		public void Dispose()
		{
			List<IDisposable> owned;
			lock (_locker)
			{
				owned = _owned.ToList();
				_owned.Clear();
				_registrations.Clear();
			}
			owned.ForEach(o => o.Dispose());
		}

		private static IEnumerable<Assembly> AppAssemblies()
		{
			var found = new Dictionary<string, Assembly>();
			var pending = new Stack<Assembly>(new[] { typeof(TinyIoCContainer).Assembly() });
			while (pending.Count > 0)
			{
				var assembly = pending.Pop();
				found[assembly.GetName().Name] = assembly;
				foreach (var reference in assembly.GetReferencedAssemblies())
				{
					if (!found.ContainsKey(reference.Name) && !_frameworkPrefixes.Any(p => reference.Name.StartsWith(p, StringComparison.Ordinal)))
					{
						pending.Push(Assembly.Load(reference));
					}
				}
			}
			return found.Values;
		}

		private static IEnumerable<Type> LoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}

		private void Add(Type type, string name, Registration registration)
		{
			lock (_locker)
			{
				_registrations[(type, name ?? string.Empty)] = registration;
			}
		}

		private void Own(object instance)
		{
			if (instance is IDisposable disposable)
			{
				lock (_locker)
				{
					if (!_owned.Contains(disposable))
					{
						_owned.Add(disposable);
					}
				}
			}
		}

		private bool CanResolve(Type type)
		{
			lock (_locker)
			{
				if (_registrations.ContainsKey((type, string.Empty)))
				{
					return true;
				}
			}
			return IsConstructible(type);
		}

		private static bool IsConstructible(Type type)
		{
			return type.IsClass() && !type.IsAbstract() && !type.IsGenericTypeDefinition() && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type);
		}

		private object Resolve(Type type, string name, NamedParameterOverloads parameters)
		{
			Registration registration;
			lock (_locker)
			{
				_registrations.TryGetValue((type, name ?? string.Empty), out registration);
			}
			if (registration == null)
			{
				if (!string.IsNullOrEmpty(name) || !IsConstructible(type))
				{
					// An unresolvable type throws InvalidOperationException in this stub, unlike
					// TinyIoC, which throws its own TinyIoCResolutionException; Construct below
					// relies on catching InvalidOperationException to try the next constructor.
					throw new InvalidOperationException($"Unable to resolve type: {type.FullName}");
				}
				return Construct(type, parameters);
			}
			if (registration.Factory != null)
			{
				return registration.Factory(this, parameters);
			}
			if (!registration.IsSingleton)
			{
				return registration.Instance ?? Construct(registration.Implementation, parameters);
			}
			lock (registration)
			{
				if (registration.Instance == null)
				{
					registration.Instance = Construct(registration.Implementation, parameters);
					Own(registration.Instance);
				}
				return registration.Instance;
			}
		}

		private object Construct(Type type, NamedParameterOverloads parameters)
		{
			var constructors = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length);
			foreach (var constructor in constructors)
			{
				var constructorParameters = constructor.GetParameters();
				if (!constructorParameters.All(p => parameters.ContainsKey(p.Name) || CanResolve(p.ParameterType)))
				{
					continue;
				}
				object[] arguments;
				try
				{
					arguments = constructorParameters
						.Select(p => parameters.TryGetValue(p.Name, out var value) ? value : Resolve(p.ParameterType, string.Empty, new NamedParameterOverloads()))
						.ToArray();
				}
				catch (InvalidOperationException)
				{
					continue;
				}
				return constructor.Invoke(arguments);
			}
			throw new InvalidOperationException($"Unable to resolve type: {type.FullName}");
		}
	}
}
