/*
 * Converts a directory entry's logon-hours bytes to and from a time-zone-shifted byte layout, and
 * copies single attribute values onto object properties. LogonHoursTransformer passes each byte
 * through ReverseBits, writes it as eight binary digits, joins the digits into comma-separated
 * groups of three bytes, and shifts those groups with logonHoursGovernor when the domain's minute
 * offset is nonzero. It then packs the groups back into bytes. OrderingLogonHours starts from
 * space-separated hex, shifts with the negated offset first, and applies ReverseBits last. Both
 * methods look up serverTimeZone by domain id, but only OrderingLogonHours calls GetServerTimeZone
 * before reading it. All three methods log exceptions and swallow them.
 */
using Zalmevan.ActiveDirectory.Operations.Helper;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public partial class ADObjectTransformer : ADDirectoryObject
    {
        /// <summary>
        /// Chooses how to copy the first value by the type of objname's property with the same
        /// name. An attribute with no values, or a missing property, throws here, and the exception
        /// is only logged.
        /// </summary>
        public static void ByteandIntTransformer(SearchResult result, string propertyname, dynamic objname, int DomainId, string WhichObject = null)
        {
            try
            {
                string decodingObject = objname.GetType().GetProperty(propertyname).PropertyType.Name;
                // The Type.Name of a byte[] property is "Byte[]", so this branch casts the value
                // and passes it even when it is null.
                if (decodingObject == "Byte[]")
                    AdDbUpdate(objname, propertyname, (byte[])result.Properties[propertyname][0]);
                else if (result.Properties[propertyname][0] != null)
                    AdDbUpdate(objname, propertyname, result.Properties[propertyname][0]);

            }

            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        public static byte[] LogonHoursTransformer(SearchResult result, string propertyname, dynamic objname = null, int DomainId = 0, string WhichObject = null)
        {
            try
            {
                string hourBits = null;
                if (result.Properties[propertyname].Count > 0)
                {
                    // If the first value is not a byte[], the cast yields null, Length throws, and
                    // the catch returns null.
                    byte[] logonHoursByteArray = result.Properties[propertyname]?[0] as byte[];
                    for (int i = 1; i <= logonHoursByteArray.Length; i++)
                    {
                        hourBits = hourBits == null
                            ? Convert.ToString(
                                (byte)(ReverseBits(logonHoursByteArray[i - 1]) |
                                       ReverseBits(logonHoursByteArray[i - 1])), 2).PadLeft(8, '0')
                            : hourBits +
                              Convert.ToString(
                                  (byte)(ReverseBits(logonHoursByteArray[i - 1]) |
                                         ReverseBits(logonHoursByteArray[i - 1])), 2).PadLeft(8, '0');
                        // Adds a comma after every third byte except the last. For 21 bytes,
                        // commas follow bytes 3, 6, 9, 12, 15 and 18, which gives seven 24-digit
                        // groups.
                        if (i != logonHoursByteArray.Length && (i % 3) == 0)
                        {
                            hourBits = hourBits + ",";
                        }
                    }


                    // A zero offset leaves the groups unshifted, and logonHoursGovernor is
                    // skipped.
                    string[] hourGroups = serverTimeZone[DomainId]["timezoneinmins"] != 0
                        ? ActiveDirectoryLogonHours.logonHoursGovernor(Convert.ToString(hourBits).Split(','),
                            serverTimeZone[DomainId]["timezoneinmins"])
                        : Convert.ToString(hourBits).Split(',');
                    List<byte> packedBytes = new List<byte>();
                    foreach (string hourGroup in hourGroups)
                    {
                        // Each 24-digit group becomes three bytes. A trailing chunk shorter than
                        // eight digits is converted as fewer bits.
                        for (int j = 0; j < hourGroup.Length; j += 8)
                        {
                            string byteBits = hourGroup.Substring(j, Math.Min(8, hourGroup.Length - j));
                            byte convertedByte = Convert.ToByte(byteBits, 2);
                            packedBytes.Add(convertedByte);

                        }
                    }
                    byte[] logonHours = packedBytes.ToArray();
                    // Without a target object, the packed bytes are returned and nothing is stored
                    // or decoded. Otherwise they are stored, decoding runs below, and the method
                    // returns null.
                    if (objname == null) return logonHours;
                    AdDbUpdate(objname, propertyname, logonHours);
                }

                // If the property has no values, hourBits stays null and is passed to the decoder as
                // null.
                if (objname != null) ActiveDirectoryLogonHours.decodeLogonHours(hourBits, objname, serverTimeZone[DomainId]["timezoneinmins"]);
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// The input is hex byte tokens separated by single spaces. A bad token makes
        /// Convert.ToByte throw, and the method then returns null.
        /// </summary>
        public static byte[] OrderingLogonHours(string input, ADDomains DomainDetails)
        {

            try
            {
                // Fills serverTimeZone for this domain before it is read further down.
                GetServerTimeZone(DomainDetails);
                var byteArray = input.Split(' ').Select(hex => Convert.ToByte(hex, 16)).ToArray();
                string hourBits = null;
                for (int i = 1; i <= byteArray.Length; ++i)
                {
                    // Unlike LogonHoursTransformer, this first pass writes the bytes as given,
                    // without ReverseBits.
                    hourBits = hourBits == null
                            ? Convert.ToString(
                                (byte)(byteArray[i - 1] |
                                        byteArray[i - 1]), 2).PadLeft(8, '0')
                            : hourBits +
                              Convert.ToString(
                                  (byte)(byteArray[i - 1] |
                                          byteArray[i - 1]), 2).PadLeft(8, '0');
                    if (i != byteArray.Length && (i % 3) == 0)
                    {
                        hourBits = hourBits + ",";
                    }
                }


                // The offset is negated, so the shift runs opposite to the one in
                // LogonHoursTransformer.
                string[] hourGroups = serverTimeZone[DomainDetails.id]["timezoneinmins"] != 0
                    ? ActiveDirectoryLogonHours.logonHoursGovernor(Convert.ToString(hourBits).Split(','),
                        -serverTimeZone[DomainDetails.id]["timezoneinmins"])
                    : Convert.ToString(hourBits).Split(',');
                // The groups are joined with no commas. The fixed Substring(i, 8) below throws if
                // the total length is not a multiple of eight.
                string concatenatedString = string.Concat(hourGroups);

                List<byte> shiftedByteList = new List<byte>();

                for (int i = 0; i < concatenatedString.Length; i += 8)
                {
                    string segment = concatenatedString.Substring(i, 8);
                    shiftedByteList.Add(Convert.ToByte(segment, 2));
                }

                byte[] shiftedBytes = shiftedByteList.ToArray();
                string encodedBinaryString = null;

                // ReverseBits is applied only after the shift, and the output is regrouped in
                // threes as before.
                for (int i = 1; i <= shiftedBytes.Length; ++i)
                {

                    encodedBinaryString = encodedBinaryString == null
                            ? Convert.ToString(
                                (byte)(ReverseBits(shiftedBytes[i - 1]) |
                                        ReverseBits(shiftedBytes[i - 1])), 2).PadLeft(8, '0')
                            : encodedBinaryString +
                              Convert.ToString(
                                  (byte)(ReverseBits(shiftedBytes[i - 1]) |
                                          ReverseBits(shiftedBytes[i - 1])), 2).PadLeft(8, '0');
                    if (i != shiftedBytes.Length && (i % 3) == 0)
                    {
                        encodedBinaryString = encodedBinaryString + ",";
                    }
                }

                // Repacked eight digits per byte, the same way LogonHoursTransformer packs its
                // groups.
                string[] storedGroups = encodedBinaryString.Split(',');
                List<byte> convertedBytes = new List<byte>();

                foreach (string hourGroup in storedGroups)
                {
                    for (int j = 0; j < hourGroup.Length; j += 8)
                    {
                        string byteBits = hourGroup.Substring(j, Math.Min(8, hourGroup.Length - j));
                        byte convertedByte = Convert.ToByte(byteBits, 2);
                        convertedBytes.Add(convertedByte);
                    }
                }

                return convertedBytes.ToArray();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

    }
}
