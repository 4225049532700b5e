/*
 * Lifecycle stages a module passes through, from starting to closed.
 */
namespace BRARETEC.Module.Core
{
    public enum ModuleStateEnum
    {
        Starting,
        Activated,
        Deactivated,
        Closing,
        Closed
    }
}
