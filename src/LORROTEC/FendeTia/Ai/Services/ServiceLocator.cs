using System;
using System.Collections.Generic;

namespace LORROTEC.FendeTia.Ai.Services
{
	/// <summary>
	/// The AI's services by type. A registered service is given out as it is, also for any base
	/// type or interface it has; an unregistered class is made on first request and shared from
	/// then on, except an IServiceCreator, which is made anew for each request. A service made here
	/// that is an IInitializableService gets Init before it is given out.
	/// </summary>
	public class ServiceLocator : IServiceLocator
	{
		private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
		private readonly List<object> registered = new List<object>();
		private readonly bool deserialization;

		public ServiceLocator ( bool deserialization )
		{
			this.deserialization = deserialization;
		}

		/// <summary>
		/// Registers a service under its own type and the given one; it is initialised when it is
		/// an IInitializableService.
		/// </summary>
		public void Register<T> ( T service )
		{
			services[typeof(T)] = service;
			services[service.GetType()] = service;
			registered.Add(service);
		}

		/// <summary>
		/// Initialises the registered services once all are registered, so each finds the others.
		/// </summary>
		public void InitRegistered ()
		{
			foreach (object service in registered)
			{
				IInitializableService init = service as IInitializableService;
				if (init != null)
					init.Init(this);
			}
		}

		public T FindService<T> ()
		{
			Type type = typeof(T);
			object service;
			if (services.TryGetValue(type, out service))
				return (T)service;

			foreach (object s in registered)
			{
				if (type.IsInstanceOfType(s))
				{
					services[type] = s;
					return (T)s;
				}
			}

			if (type.IsAbstract || type.IsInterface || type.GetConstructor(Type.EmptyTypes) == null)
				return default(T);

			service = Activator.CreateInstance(type);
			if (!(service is IServiceCreator))
			{
				services[type] = service;
				registered.Add(service);
			}
			IInitializableService init = service as IInitializableService;
			if (init != null)
				init.Init(this);
			return (T)service;
		}

		public bool IsDeserialization ()
		{
			return deserialization;
		}
	}
}
