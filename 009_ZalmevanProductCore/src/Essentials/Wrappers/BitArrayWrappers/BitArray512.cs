/*
 * A 512-bit BitArrayX; Length fixes the size passed to the base constructors, and converting to
 * BitArray yields the same instance the wrapper mutates.
 */
using System.Collections;

namespace Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers
{
    public class BitArray512 : BitArrayX
    {
        public static int Length { get; } = 512;
        public static string TypeIdentifierString { get; } = "BitArray512";
        public BitArray512() : base(Length) { }
        public BitArray512(BitArray incomingBitArray) : base(incomingBitArray, Length) { }
        public static implicit operator BitArray(BitArray512 bitArray512)
        {
            return bitArray512.bitArray;
        }
    }
}
