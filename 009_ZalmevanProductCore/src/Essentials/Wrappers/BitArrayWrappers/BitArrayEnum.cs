/*
 * Gives each name of enum T one bit position and converts incoming arrays with the same pad, copy
 * or throw rules as BitArrayX.
 */
using System;
using System.Collections;

namespace Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers
{
    /// <summary>
    /// The length equals the number of names in T, so adding an enum member changes the size. This
    /// class's bitArray property hides BitArrayX.bitArray and keeps its array there, where the
    /// inherited members read it.
    /// </summary>
    public class BitArrayEnum<T> : BitArrayX where T : struct
    {
        /// <summary>
        /// Computed once per closed type; e.g. an enum with names A, B and C gives 3.
        /// </summary>
        private static int Length { get; } = Enum.GetNames(typeof(T)).Length;
        public static string TypeIdentifierString { get; } = typeof(BitArrayEnum<T>).AssemblyQualifiedName;
        public new BitArray bitArray { get => base.bitArray; set => base.bitArray = value; }
        public BitArrayEnum()
        {
            bitArray = new BitArray(BitArrayEnum<T>.Length);
        }

        public BitArrayEnum(BitArray incomingBitArray)
        {
            // Right-aligned: a 2-bit input into length 3 fills indexes 1 and 2, leaving index 0
            // false.
            if (incomingBitArray.Length < BitArrayEnum<T>.Length)
            {
                bool[] newBoolArray = new bool[BitArrayEnum<T>.Length];
                incomingBitArray.CopyTo(newBoolArray, BitArrayEnum<T>.Length - incomingBitArray.Length);
                this.bitArray = new BitArray(newBoolArray);
            }
            else if (incomingBitArray.Length == BitArrayEnum<T>.Length)
            {
                this.bitArray = new BitArray(incomingBitArray);
            }
            else
            {
                throw new Exception(
                    $"This wrapper(BitArrayEnum<{typeof(T).ToString()}>)({BitArrayEnum<T>.Length}) is smaller than the incoming BitArray({ incomingBitArray.Length})");
            }
        }
        /// <summary>
        /// Shares rather than copies the source's array, so both wrappers see each other's changes.
        /// </summary>
        public BitArrayEnum(BitArrayEnum<T> incomingBitArrayEnum)
        {
            this.bitArray = incomingBitArrayEnum.bitArray;
        }
        public static implicit operator BitArray(BitArrayEnum<T> BitArrayEnum)
        {
            return BitArrayEnum.bitArray;
        }
        /// <summary>
        /// Recomputes the same count that Length caches, on each call.
        /// </summary>
        public static int GetLength()
        {
            return Enum.GetNames(typeof(T)).Length;
        }
    }
}
