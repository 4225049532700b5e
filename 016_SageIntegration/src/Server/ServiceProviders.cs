/*
 * Offers two ways to resolve services by type. DelegateServiceSite asks its owner first and falls
 * back to the hosted service, so the owner's registrations take priority. ServiceProviderT keeps
 * services in a dictionary keyed by type. Registering a service replaces any earlier one with the
 * same ServiceType, and a lookup for a missing type logs a warning and returns the default value
 * instead of throwing. ServiceProvider fixes the type parameter to IService.
 */
using System;
using System.Collections.Generic;
using Sage.Common.Syndication;
using Sage.Integration.Server.Model;
using Sage.Integration.Server.Properties;
using Sage.Integration.Diagnostics;
using IServiceProvider = Sage.Integration.Server.Model.IServiceProvider;

namespace Sage.Integration.Server
{
	/// <summary>
	/// Represents a service site that delegates to an owner to resolve service requests.
	/// </summary>
	public class DelegateServiceSite : ServiceSite
	{
		/// <summary>
		/// Consulted on every lookup without a null check, so it must be set.
		/// </summary>
		IServiceProvider _oOwner;
		/// <summary>
		/// Initializes a new instance of the <see cref="DelegateServiceSite"/> class.
		/// </summary>
		/// <param name="owner">The owner.</param>
		/// <param name="service">The service.</param>
		public DelegateServiceSite(IServiceProvider owner, IService service)
			: base(service)
		{
			_oOwner = owner;
		}
		/// <summary>
		/// Handles getting the specified service.
		/// </summary>
		/// <param name="serviceType">The <see cref="Type"/> of service to resolve.</param>
		/// <returns>The resolved service.</returns>
		protected override IService OnGetService(Type serviceType)
		{
			// A null result from the owner, not an exception, is what triggers the fallback to the
			// hosted service.
			IService service = _oOwner.GetService(serviceType);
			if (service != null)
				return service;
			return base.OnGetService(serviceType);
		}
	}
	/// <summary>
	/// Provides services to a web service application.
	/// </summary>
	/// <typeparam name="T">The <see cref="IService"/> that this provider serves.</typeparam>
	/// <seealso cref="IServiceProvider"/>
	public abstract class ServiceProviderT<T> : IServiceProvider, IDisposable where T : IService
	{
		#region Instance Fields
		/// <summary>
		/// Keyed by each service's ServiceType. The second constructor accepts an existing
		/// dictionary, so providers can share one store, including its running-state tracking.
		/// </summary>
		private ServiceDictionaryT<T> _oServices;
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceProviderT&lt;T&gt;"/> class.
		/// </summary>
		protected ServiceProviderT()
			: this(new ServiceDictionaryT<T>())
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceProviderT&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="services">The services.</param>
		protected ServiceProviderT(ServiceDictionaryT<T> services)
		{
			_oServices = services;
		}

		#region Public Methods
		/// <summary>
		/// Registers a service with the service provider.
		/// </summary>
		/// <param name="service">The service.</param>
		public void RegisterService(T service)
		{
			// Indexer assignment overwrites without complaint, so registering a second service
			// with the same ServiceType replaces the first, which is stopped if it is running.
			T current;
			if (_oServices.TryGetValue(service.ServiceType, out current) && (object)current != (object)service && _oServices.IsRunning(current))
				_oServices.Stop(current);
			_oServices[service.ServiceType] = service;
		}
		/// <summary>
		/// Unregisters a service from the service provider.
		/// </summary>
		/// <param name="serviceType">The <see cref="Type"/> of service to unregister.</param>
		public void UnregisterService(Type serviceType)
		{
			// Unlike a lookup, removing an unknown type throws ArgumentException. A service that
			// was started through the dictionary is stopped before its entry is dropped.
			if (!_oServices.ContainsKey(serviceType))
				throw new ArgumentException(string.Format(Resources.ErrorServiceNotFound, serviceType.ToString()));
			if (_oServices.IsRunning(_oServices[serviceType]))
				_oServices.Stop(_oServices[serviceType]);
			_oServices.Remove(serviceType);
		}
		#endregion
		#region Event Helpers
		/// <summary>
		/// Handles getting the specified service.
		/// </summary>
		/// <param name="serviceType">The <see cref="Type"/> of service to resolve.</param>
		/// <returns>The resolved service, or the default value if the service could not be located.</returns>
		protected virtual IService OnGetService(Type serviceType)
		{
			T service;
			if (!_oServices.TryGetValue(serviceType, out service))
			{
				// For a reference-type T the default is null, which callers such as
				// DelegateServiceSite treat as the not-found signal.
				service = default(T);
				Debug.TraceWarning(Category.Common, string.Format(Resources.ErrorServiceNotFound, serviceType.ToString()));
			}
			return service;
		}
		#endregion

		/// <summary>
		/// Gets the service of a specified type.
		/// </summary>
		/// <param name="serviceType">The <see cref="Type"/> of that the service provides.</param>
		/// <returns>The service that was registered, or the default value if the service could not be located.</returns>
		public IService GetService(Type serviceType)
		{
			return OnGetService(serviceType);
		}

        #region IDisposable Members

        public void Dispose()
        {
            // Dispose(bool) does nothing at this level; subclasses override it to release what
            // they hold.
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion
    }

	/// <summary>
	/// Provides services to a web service application.
	/// </summary>
	/// <seealso cref="IServiceProvider"/>
	public class ServiceProvider : ServiceProviderT<IService>
	{
	}
}
