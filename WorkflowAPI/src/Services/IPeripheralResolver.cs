using System.Threading.Tasks;

namespace WorkflowAPI.Services
{
    public interface IPeripheralResolver
    {
        /// <summary>
        /// Maps a peripheral id to its interface string, asynchronously, so callers can await it.
        /// </summary>
        Task<string> ResolvePeripheralInterfaceAsync(string peripheralId);
    }
}
