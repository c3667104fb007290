using FeaturesConfiguration;

namespace WorkflowAPI.Security
{
    public interface IBoxQuantityResolver
    {
        /// <summary>
        /// When this returns false, boxQuantity is not a usable value.
        /// </summary>
        bool TryResolve(DevicePayloadToDCSWithToken dcf, out int boxQuantity);
    }
}
