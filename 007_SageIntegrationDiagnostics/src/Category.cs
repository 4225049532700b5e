/*
 * Functional areas; each member needs a matching Enable-prefixed boolean setting.
 */
namespace Sage.Integration.Diagnostics
{
  public enum Category
  {
    Service,

    Server,
    
    Messaging,

    Conversion,

    Adapter,

    Install,

    Consumer,

    System,

    Messages,

    Common,

    MessageQueue,

    Verbose,

    General,

    Issue,

    Debug,

    Exception,

    Warning
  }
}
