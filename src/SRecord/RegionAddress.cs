/*
 * Immutable start/end address pair, fixed by the constructor and not checked against each other.
 */
namespace SRecord
{
    public class RegionAddress
    {
        public readonly uint StartAddress;
        public readonly uint EndAddress;

        public RegionAddress(uint startAddress, uint endAddress)
        {
            this.StartAddress = startAddress;
            this.EndAddress = endAddress;
        }
    }
}
