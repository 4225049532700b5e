/*
 * Publishes MessagingService's protocol processing as the IProtocolMessagingService service type.
 */
using System;

using System.Diagnostics;
using System.Configuration.Install;

using System.Web.Hosting;


using Sage.Common.Syndication.Resource;

using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Model;
using Sage.Integration.Server;

namespace Sage.Integration.Messaging
{
    //
    // This class implements IProtocolMessagingService by delegating calls to the
    // underlying messaging service, ignoring them while the service is paused.

    class ProtocolMessagingService : Service, IProtocolMessagingService
    {
        #region Constructors

        internal ProtocolMessagingService(MessagingService messagingService)
        {
            _oMessagingService = messagingService;
        }

        #endregion

        #region Public properties

        public override Type ServiceType
        {
            get { return typeof(IProtocolMessagingService); }
        }

        #endregion

        #region IProtocolMessagingService Members

        public void Process(IProtocolRequest protocolRequest)
        {
            // A request arriving while paused is dropped without any error, so the caller gets no
            // signal.
            if (IsPaused) return;
  
            _oMessagingService.Process(protocolRequest);
        }

        #endregion

        #region Private fields

        private MessagingService _oMessagingService;

        #endregion
    }
}
