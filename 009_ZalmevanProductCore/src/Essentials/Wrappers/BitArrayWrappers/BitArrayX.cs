/*
 * Base wrapper that owns one BitArray and forwards bit operations to it. Subclasses choose its
 * size either through the length constructors or by assigning bitArray themselves.
 */
using System;
using System.Collections;

namespace Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers
{
    public class BitArrayX
    {
        /// <summary>
        /// Read through this type these are 0 and null; subclasses declare their own static members
        /// that hide them.
        /// </summary>
        public static int Length { get; }
        public static string TypeIdentifierString { get;}
        public BitArray bitArray { get; set; }

        public BitArrayX()
        {

        }
        public BitArrayX(int length)
        {
            bitArray = new BitArray(length);
        }
        /// <summary>
        /// Pads shorter input with leading false bits, e.g. length 4 and input [1,1] give
        /// [0,0,1,1]; an equal length copies, and a longer one throws.
        /// </summary>
        public BitArrayX(BitArray incomingBitArray, int length)
        {
            if (incomingBitArray.Length < length)
            {
                bool[] newBoolArray = new bool[length];
                incomingBitArray.CopyTo(newBoolArray, length - incomingBitArray.Length);
                bitArray = new BitArray(newBoolArray);
            }
            else if (incomingBitArray.Length == length)
            {
                bitArray = new BitArray(incomingBitArray);
            }
            else
            {
                throw new Exception("This wrapper is smaller than the incoming BitArray");
            }
        }
        public void Set(int index, bool b = false)
        {
            bitArray.Set(index, b);
        }
        public void SetAll(bool b = false)
        {
            bitArray.SetAll(b);
        }
        public bool Get(int index)
        {
            return bitArray.Get(index);
        }
        /// <summary>
        /// BitArray.And and Or change this array in place and return it, so the wrapper's own bits
        /// change too; a different-length argument throws.
        /// </summary>
        public BitArray And(BitArray incomingBitArray)
        {
            return bitArray.And(incomingBitArray);
        }
        public BitArray Or(BitArray incomingBitArray)
        {
            return bitArray.Or(incomingBitArray);
        }
    }
}
