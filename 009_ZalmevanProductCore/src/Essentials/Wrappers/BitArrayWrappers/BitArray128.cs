/*
 * A 128-bit BitArrayX; the static Length hides the base one and sizes both constructors, and the
 * implicit conversion hands out the live inner BitArray.
 */
using System.Collections;

namespace Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers
{
    public class BitArray128 : BitArrayX
    {
        public static int Length { get; } = 128;
        public static string TypeIdentifierString { get; } = "BitArray128";
        public BitArray128() : base(Length) { }
        public BitArray128(BitArray incomingBitArray) : base(incomingBitArray, Length) { }
        public static implicit operator BitArray(BitArray128 bitArray128)
        {
            return bitArray128.bitArray;
        }
    }
}
