/*
 * Stores services by their ServiceType and tracks which of them this dictionary has started, so
 * callers can start or stop them all at once or one at a time. Running state lives in a separate
 * type-to-bool map that also serves as the lock, so start, stop and the running check never
 * overlap. The bulk operations loop over a snapshot array, so the loops do not fail if the
 * dictionary changes.
 */
using System;
using System.Collections.Generic;
using Sage.Common.Syndication;
using Sage.Integration.Server.Model;
using Sage.Integration.Diagnostics;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Server
{
	/// <summary>
	/// Represents a persistent dictionary of services.
	/// </summary>
	/// <typeparam name="T">The <see cref="IService"/> that this provider serves.</typeparam>
	public class ServiceDictionaryT<T> : Dictionary<Type, T> where T : IService
	{
		/// <summary>
		/// Holds true only for registered types started through this dictionary. Stopping removes
		/// the entry rather than storing false.
		/// </summary>
		private IDictionary<Type, bool> _oRunningServices;

		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceDictionaryT&lt;T&gt;"/> class.
		/// </summary>
		public ServiceDictionaryT()
		{
			_oRunningServices = new Dictionary<Type, bool>();
		}
		
		#region Public Methods
		/// <summary>
		/// Starts all services that are not already running.
		/// </summary>
		/// <param name="args">The arguments to pass to the service.</param>
		public void Start(string[] args)
		{
			lock (_oRunningServices)
			{
				foreach (IService service in GetServices())
				{
					// Services already running are skipped, so a repeated Start call only starts
					// services that were added or that failed to start earlier.
					if (!IsRunning(service))
						Start(service, args);
				}
			}
		}
		/// <summary>
		/// Starts the specified service.
		/// </summary>
		/// <param name="service">The service to start.</param>
		/// <param name="args">The arguments to pass to the service on start.</param>
		/// <exception cref="InvalidOperationException"/> - The service is already running.
		public void Start(IService service, string[] args)
		{
			lock (_oRunningServices)
			{
				if (IsRunning(service))
					throw new InvalidOperationException(string.Format(Resources.ErrorServiceAlreadyRunning, service.ServiceType.ToString()));

				// The service is started before it is marked as running. If Start throws, the
				// service stays unmarked and the bulk Start stops at it. A service whose
				// ServiceType is not registered is started but never marked, so IsRunning keeps
				// reporting false for it.
				service.Start(args);

				// update the service if it is registered in this dictionary
				if (ContainsKey(service.ServiceType))
					_oRunningServices[service.ServiceType] = true;
			}
		}
		/// <summary>
		/// Stops all running services.
		/// </summary>
		public void Stop()
		{
			lock (_oRunningServices)
			{
				foreach (IService service in GetServices())
				{
					if (IsRunning(service))
						Stop(service);
				}
			}
		}
		/// <summary>
		/// Stops the specified service.
		/// </summary>
		/// <param name="service">The service to stop.</param>
		/// <exception cref="InvalidOperationException"/> - The service is not running.
		public void Stop(IService service)
		{
			lock (_oRunningServices)
			{
				if (!IsRunning(service))
					throw new InvalidOperationException(string.Format(Resources.ErrorServiceNotRunning, service.ServiceType.ToString()));

				// Stop runs before the entry is removed, so a service whose Stop throws still
				// counts as running.
				service.Stop();

				_oRunningServices.Remove(service.ServiceType);
			}
		}
		/// <summary>
		/// Determines whether the specified service is running.
		/// </summary>
		/// <param name="service">The service to check.</param>
		/// <returns>
		/// 	<c>true</c> if the specified service is running; otherwise, <c>false</c>.
		/// </returns>
		public bool IsRunning(IService service)
		{
			// A missing entry counts as not running, which covers services that were never started
			// and services that were stopped.
			bool running;
			// Monitor locks are reentrant on the same thread, so the Start and Stop methods can
			// call this while they already hold the lock.
			lock (_oRunningServices)
			{
				if (!_oRunningServices.TryGetValue(service.ServiceType, out running))
					running = false;
				return running;
			}
		}
		#endregion
		#region Methods
		private T[] GetServices()
		{
			// Copies the values into a fixed array, so the bulk Start and Stop loops iterate over
			// a snapshot.
			T[] services = new T[this.Values.Count];
			Values.CopyTo(services, 0);
			return services;
		}
		#endregion
	}

	/// <summary>
	/// Represents a persistent dictionary of services.
	/// </summary>
	public class ServiceDictionary : ServiceDictionaryT<IService>
	{
	}
}
