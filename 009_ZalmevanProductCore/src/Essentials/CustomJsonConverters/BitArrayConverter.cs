/*
 * Converts BitArray and the generic BitArrayDynamic and BitArrayEnum wrappers to and from JSON
 * strings. A plain BitArray is written as its bit string. A wrapper's bit string is passed through
 * BitArrayUtil.BitStringToInt64String, and a null inner array is written as "". Reading reverses
 * these steps, using the wrapper type's static GetLength to restore the bit length. Any other type
 * is read as "".
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Newtonsoft.Json;
using System;
using System.Collections;

namespace Zalmevan.ProductCore.Essentials.CustomJsonConverters
{
    public class BitArrayConverter : JsonConverter
    {
        #region implementation
        public override bool CanConvert(Type typeToConvert)
        {
            return (typeToConvert == typeof(BitArray) || (typeToConvert.IsGenericType &&
                ((typeToConvert.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)) || (typeToConvert.GetGenericTypeDefinition() == typeof(BitArrayEnum<>)))));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType.IsGenericType && ((objectType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)) || (objectType.GetGenericTypeDefinition() == typeof(BitArrayEnum<>))))
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                if (reader.Value != "")
                {
                    string hexString = reader.Value.ToString();
                    // GetLength is called through reflection as a static, parameterless method on
                    // the closed generic type. Its result becomes the target length for the bit
                    // string.
                    int length = (int)objectType.GetMethod("GetLength").Invoke(null, null);
                    BitArray bitArray = BitArrayUtil.Int64StringToBitString(hexString, length).StrToBitArray();
                    object instance = Activator.CreateInstance(objectType, bitArray);
                    return instance;
                }
                else
                {
                    // An empty string, written for a null inner array, reads back as a wrapper
                    // made with its parameterless constructor.
                    return Activator.CreateInstance(objectType);
                }
            }
            if (objectType == typeof(BitArray))
            {
                string val = reader.Value.ToString();
                return val.StrToBitArray();
            }
            return "";
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value.GetType().IsGenericType && ((value.GetType().GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)) || (value.GetType().GetGenericTypeDefinition() == typeof(BitArrayEnum<>))))
            {
                // The bitArray property is looked up on BitArrayX, so both wrapper kinds must
                // expose it from that type for this read to work.
                BitArray bitA = (BitArray) typeof (BitArrayX).GetProperty("bitArray").GetValue(value);
                if (bitA != null)
                {
                    string bitstring = bitA.ToBitString();
                    string hexString = BitArrayUtil.BitStringToInt64String(bitstring);
                    serializer.Serialize(writer, hexString);
                }
                else
                {
                    serializer.Serialize(writer, "");
                }
            }
             else if (value.GetType() == typeof(BitArray))
            {
                string bitstring = ((BitArray)value).ToBitString();
                serializer.Serialize(writer, bitstring);
            }
            else if(value == null)
            {
                serializer.Serialize(writer, "");
            }
        }

        #endregion
    }
}
