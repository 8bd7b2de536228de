/*
 * Contract for turning a fetched JRepObject into a provider-specific result, as URLInfoParser
 * does.
 */
using ReputationProvider.Entities.Core;

namespace ReputationProvider.Core
{
    public interface IParser
    {
        JRepObject Parse(JRepObject obj);
    }
}
