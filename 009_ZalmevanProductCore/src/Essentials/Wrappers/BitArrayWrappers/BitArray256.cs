/*
 * A 256-bit BitArrayX whose hiding Length sizes both constructors; shorter input is padded by the
 * base, and the conversion returns the wrapped array itself.
 */
using System.Collections;

namespace Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers
{
    public class BitArray256 : BitArrayX
    {
        public static int Length { get; } = 256;
        public static string TypeIdentifierString { get; } = "BitArray256";
        public BitArray256() : base(Length) { }
        public BitArray256(BitArray incomingBitArray) : base(incomingBitArray, Length) { }
        public static implicit operator BitArray(BitArray256 bitArray256)
        {
            return bitArray256.bitArray;
        }
    }
}
