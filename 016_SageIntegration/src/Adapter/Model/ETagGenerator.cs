/*
 * Builds an entity tag for a sync resource by joining its UUID, Id, Stamp ticks and Tick, in that
 * order, with '#' separators.
 */
using Sage.Integration.Client;

namespace Sage.Integration.Adapter.Model
{
    public static class ETagGenerator
    {
        public static string GenerateETag(ISyncResource resource)
        {
            return string.Format("{0}#{1}#{2}#{3}",
                resource.UUID.ToString(), resource.Id.ToString(),
                resource.Stamp.Ticks.ToString(), resource.Tick.ToString());
        }
    }

}
