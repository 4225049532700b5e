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

    Consumer
  }
}
