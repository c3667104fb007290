using System.Collections.Generic;

namespace FeaturesConfiguration
{
    public interface IMemoryBankAll
    {
        string memoryBankId { get; set; }
    }

    /// <summary>
    /// A memory bank named by its id; as an entry of a configuration's properties it also carries
    /// the bank's contents, which are passed on unchanged.
    /// </summary>
    public class MemoryBankAll : PassThroughObject, IMemoryBankAll
    {
        public string memoryBankId { get; set; }
    }

    public class DeviceMemoryBanks
    {
        public List<MemoryBankAll> memoryBanks { get; set; }
    }

    public class Memorybankid<T>
    {
        public Memorybankid(T memoryBankId)
        {
            this.memoryBankId = memoryBankId;
        }

        public T memoryBankId { get; }
    }

    public class MemoryBankDetailsForFormatting<T>
    {
        public MemoryBankDetailsForFormatting(T idNames)
        {
            this.idNames = idNames;
        }

        public T idNames { get; }
    }
}
