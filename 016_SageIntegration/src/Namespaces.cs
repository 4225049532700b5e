// Namespaces that files of this assembly name in a using directive but take no type from.
namespace Sage.Integration.Adapters { }
namespace Sage.Integration.Messaging.Expressions { }
namespace Sage.Integration.Messaging.Net { }
namespace Sage.Integration.Navigation { }
namespace Sage.Integration.ObjectAdapter.Diagnostics { }
namespace Sage.Integration.Syndication { }
namespace Sage.Common.Utilities { }
namespace Sage.Runtime { }
namespace Sage.Utilities.Expressions { }
namespace Sage.Utilities.Parsing { }
namespace Sage.Common.Syndication.Discovery { }
namespace Sage.Common.Syndication.IO { }
namespace Sage.Common.Syndication.Model { }
namespace Sage.Common.Syndication.Resource { }
namespace Sage.Common.Syndication.Serialization { }
