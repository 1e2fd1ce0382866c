/*
 * Wraps a BitArray whose size is looked up at runtime by the closed generic type's
 * assembly-qualified name through BitArrayCustomUserType.BitArrayLength, so each T can carry its
 * own length.
 */
using System;
using System.Collections;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using BitArrayCustomUserType = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;

namespace Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers
{
    public class BitArrayDynamic<T> : BitArrayX where T : IBitArrayDynamic
    {

        /// <summary>
        /// Instance field initialisers run before the constructor body, so every constructor sees
        /// this value; GetLength repeats the same lookup statically.
        /// </summary>
        private int Length = BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(typeof(BitArrayDynamic<T>).AssemblyQualifiedName);
        public static string TypeIdentifierString { get; } = typeof(BitArrayDynamic<T>).AssemblyQualifiedName;

        private MethodInfo getLengthMethodInfo = typeof(BitArrayDynamic<T>).GetMethod("GetLength");

        public BitArrayDynamic()
        {
            bitArray = new BitArray(Length);
        }

        /// <summary>
        /// With the text "null" the array is set to null explicitly; any other string also leaves
        /// it unallocated, because the parameterless BitArrayX constructor creates none.
        /// </summary>
        public BitArrayDynamic(string nullString)
        {
            if (nullString == "null")
            {
                this.bitArray = null;
            }
        }

        /// <summary>
        /// Shorter input is right-aligned: with Length 8 and a 3-bit input, bits copy into
        /// positions 5 to 7 and 0 to 4 stay false. Equal length copies; longer input throws.
        /// </summary>
        public BitArrayDynamic(BitArray incomingBitArray)
        {
            if (incomingBitArray.Length < Length)
            {
                bool[] newBoolArray = new bool[Length];
                incomingBitArray.CopyTo(newBoolArray, Length - incomingBitArray.Length);
                this.bitArray = new BitArray(newBoolArray);
            }
            else if (incomingBitArray.Length == Length)
            {
                this.bitArray = new BitArray(incomingBitArray);
            }
            else
            {
                throw new Exception(
                    $"This wrapper(BitArrayDynamic<{typeof(T).ToString()}>)({Length}) is smaller than the incoming BitArray({incomingBitArray.Length})");
            }
        }
        /// <summary>
        /// Shares the source wrapper's BitArray, so changes through either wrapper are visible in
        /// both.
        /// </summary>
        public BitArrayDynamic(BitArrayDynamic<T> incomingBitArrayDynamic)
        {
            this.bitArray = incomingBitArrayDynamic.bitArray;
        }
        /// <summary>
        /// Returns the live inner array, which is null for the "null" constructor.
        /// </summary>
        public static implicit operator BitArray(BitArrayDynamic<T> BitArrayEnum)
        {
            return BitArrayEnum.bitArray;
        }
        public static int GetLength()
        {
            return BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(typeof(BitArrayDynamic<T>).AssemblyQualifiedName);
        }
    }
}
