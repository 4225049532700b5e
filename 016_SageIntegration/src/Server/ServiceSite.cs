/*
 * Pairs a service with a site that answers its lookups by type. The constructor stores the service
 * and sets itself as the service's Site. Lookups go through an overridable hook that by default
 * asks the hosted service. Because InitializeLifetimeService returns null, the site's remoting
 * lease never expires while it is marshalled by reference.
 */
using System;
using Sage.Common.Syndication;
using Sage.Integration.Diagnostics;
using Sage.Integration.Server.Model;
using Sage.Integration.Messaging.Net;
using Sage.Integration.Server.Properties;
using IServiceProvider = Sage.Integration.Server.Model.IServiceProvider;

namespace Sage.Integration.Server
{
	/// <summary>
	/// Represents a service site that lends services to a <see cref="IService"/>
	/// </summary>
	public abstract class ServiceSite : MarshalByRefObject, IServiceSite, IServiceProvider
	{
		private IService _oService;

		/// <summary>
		/// The site whose hosted service is being asked on this thread; a hosted service that
		/// comes back to that same site has not got the service.
		/// </summary>
		[ThreadStatic]
		private static ServiceSite _oAskingSite;

		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceSite"/> class.
		/// </summary>
		/// <param name="service">The service to associate with this site.</param>
		protected ServiceSite(IService service)
		{
			_oService = service;
			// The Site is assigned inside the base constructor, so a subclass's constructor body
			// has not yet run when the service receives this site.
			service.Site = this;
		}

		/// <summary>
		/// Initializes a lifetime service object to control the lifetime policy for this instance.
		/// </summary>
		/// <returns></returns>
		public override object InitializeLifetimeService()
		{
			return null;
		}
		/// <summary>
		/// Gets the service.
		/// </summary>
		/// <value>The service.</value>
		public IService Service
		{
			get { return _oService; }
		}
		/// <summary>
		/// Gets the service of a specified type.
		/// </summary>
		/// <param name="serviceType">The <see cref="Type"/> of that the service provides.</param>
		/// <returns>The service that was located, or <c>null</c> if the service could not be located.</returns>
		public IService GetService(Type serviceType)
		{
			return OnGetService(serviceType);
		}

		/// <summary>
		/// Handles getting the specified service.
		/// </summary>
		/// <param name="serviceType">The <see cref="Type"/> of service to resolve.</param>
		/// <returns>The resolved service.</returns>
		protected virtual IService OnGetService(Type serviceType)
		{
			if (_oService == null)
			{
				Debug.TraceWarning(Category.Common, string.Format(Resources.ErrorServiceNotFound, serviceType.ToString()));
				return null;
			}
			// The site delegates to the service it hosts, so a request for any type is answered by
			// that service's own GetService, unless that service is already asking this site.
			if (_oAskingSite == this)
				return null;
			ServiceSite outer = _oAskingSite;
			_oAskingSite = this;
			try
			{
				return _oService.GetService(serviceType);
			}
			finally
			{
				_oAskingSite = outer;
			}
		}
	}
}
