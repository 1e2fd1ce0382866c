/*
 * Reads a user's remote desktop settings from a directory search result and writes them onto a
 * target object through ADObjectTransformer.AdDbUpdate. GetTsServies takes the first value of the
 * named property. GetUserparameters decodes that value's UTF-16 bytes into a UserParameters
 * object. Reflection then writes each property, plus one boolean per CtxCfgFlags1 flag, by name.
 * The decoded data is a fixed 96-byte prefix, a record count, and name/value records whose values
 * are hex text that GetPropValueValue and HexToInt turn back into raw bytes.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text;

namespace Zalmevan.ActiveDirectory.Operations.Helper
{
    public class RDCSUserAttributes
    {
        /// <summary>
        /// Bit masks tested one by one in GetTsServies; each member's name is also the field name
        /// its boolean is written under.
        /// </summary>
        public enum CtxCfgFlags1 : uint
        {
            F1mskInheritcallback = 0x8000000,
            F1mskInheritcallbacknumber = 0x4000000,
            F1mskInheritshadow = 0x2000000,
            F1mskInheritmaxsessiontime = 0x1000000,
            F1mskInheritmaxdisconnectiontime = 0x800000,
            F1mskInheritmaxidletime = 0x400000,
            F1mskInheritautoclient = 0x200000,
            F1mskInheritsecurity = 0x100000,
            F1mskPromptforpassword = 0x80000,
            F1mskResetbroken = 0x40000,
            F1mskReconnectsame = 0x20000,
            F1mskLogondisabled = 0x10000,
            F1mskAutoclientdrives = 0x8000,
            F1mskAutoclientlpts = 0x4000,
            F1mskForceclientlptdef = 0x2000,
            F1mskDisableencryption = 0x1000,
            F1mskHomeDirectorymaproot = 0x0800,
            F1mskUsedefaultgina = 0x0400,
            F1mskDisablecpm = 0x0200,
            F1mskDisablecdm = 0x0100,
            F1mskDisableccm = 0x0080,
            F1mskDisablelpt = 0x0040,
            F1mskDisableclip = 0x0020,
            F1mskDisableexe = 0x0010,
            F1mskWallpaperdisabled = 0x0008,
            F1mskDisablecam = 0x0004,
        }

        /// <summary>
        /// Holds the decoded values. A nullable member stays null when its record is absent, and
        /// GetTsServies then writes null for it; callBackOption is not nullable, so it always has a
        /// value.
        /// </summary>
        public class UserParameters
        {
            public int callBackOption { get; set; }
            public uint? CtxCfgPresent { get; set; }
            public CtxCfgFlags1? CtxCfgFlags1 { get; set; }
            public uint? CtxCallBack { get; set; }
            public uint? CtxKeyboardLayout { get; set; }
            public byte? CtxMinEncryptionLevel { get; set; }
            public uint? CtxNwLogonServer { get; set; }
            public string CtxWfHomeDir { get; set; }
            public string CtxWfHomeDirDrive { get; set; }
            public string CtxInitialProgram { get; set; }
            public uint? CtxMaxConnectionTime { get; set; }
            public uint? CtxMaxDisconnectionTime { get; set; }
            public uint? CtxMaxIdleTime { get; set; }
            public string CtxWfProfilePath { get; set; }
            public CtxShadow? CtxShadow { get; set; }
            public string CtxWorkDirectory { get; set; }
            public string CtxCallbackNumber { get; set; }
        }

        /// <summary>
        /// This method helps to get users RDCS configuration
        /// </summary>
        /// <param name="result">result of user details</param>
        /// <param name="objname">object name</param>
        /// <param name="propertyname">property name</param>
        public static void GetTsServies(SearchResult result, dynamic objname, string propertyname)
        {
            // Only DirectoryServicesCOMException is caught and logged; any other exception raised
            // while decoding or writing reaches the caller.
            try
            {
                //get telephoneservice property values from adobject
                if (result.Properties[propertyname].Count != 0)
                {
                    //get users RDCS configuration
                    ResultPropertyValueCollection val = result.Properties[propertyname];
                    // Only the first value of the property is used, and the cast requires it to be
                    // a string.
                    string value = (string)val[0];

                    //convert values from string to UserParameters
                    UserParameters userParameters = GetUserparameters(value);

                    //get properties from class
                    var properties = typeof(UserParameters).GetProperties();
                    // Every property of UserParameters gets a write, either its value or null, so
                    // values left on the target from earlier are overwritten.
                    foreach (var property in properties)
                    {
                        // GetValue returns null for a nullable member with no value, which sends
                        // it to the null branch below.
                        object? otherPropValue = property.GetValue(userParameters);

                        //if the value is not null or empty insert the values
                        if (otherPropValue != null && otherPropValue != (object)"")
                        {
                            // callBackOption and CtxShadow are written as int; every other
                            // non-null value is written as its ToString text.
                            if (property.Name == "callBackOption")
                            {
                                // callBackOption is reduced to the lowest of the bits 1, 2 and 4
                                // that is set, or 0 when none is; for example 6 gives 2, and 8
                                // gives 0.
                                int updateValue = 0;
                                List<int> numbers = new List<int> { 1, 2, 4 };
                                foreach (int number in numbers)
                                {
                                    if (((int)otherPropValue & number) == number)
                                    {
                                        updateValue = number;
                                        break;
                                    }
                                }
                                //insert the values
                                ADObjectTransformer.AdDbUpdate(objname, property.Name, updateValue);
                            }
                            else if (property.Name == "CtxShadow")
                            {
                                //insert the values
                                ADObjectTransformer.AdDbUpdate(objname, property.Name, (int)otherPropValue);
                            }
                            else
                            {
                                //insert the values
                                ADObjectTransformer.AdDbUpdate(objname, property.Name, otherPropValue.ToString());
                            }
                        }
                        else
                        {
                            // Reached for null values, which includes every field whose record the
                            // data did not contain.
                            ADObjectTransformer.AdDbUpdate(objname, property.Name, null);
                        }

                        //check the RDCSUser received CtxCfgFlags1 values enumeration values is match with flags then update the values
                        if (property.Name == "CtxCfgFlags1")
                        {
                            // Runs in the CtxCfgFlags1 iteration, after its combined value has
                            // been written as text, and writes one boolean per enum member under
                            // the member's name.
                            foreach (CtxCfgFlags1 flag in Enum.GetValues(typeof(CtxCfgFlags1)))
                            {
                                // A lifted & on a null CtxCfgFlags1 yields null, and null == flag
                                // is false, so every flag is written false when the record is
                                // absent. With 0x30 present, only F1mskDisableclip (0x20) and
                                // F1mskDisableexe (0x10) give true.
                                bool? value1 = (userParameters.CtxCfgFlags1 & flag) == flag;
                                ADObjectTransformer.AdDbUpdate(objname, flag.ToString(), value1);
                            }
                        }
                    }
                }
            }
            catch(DirectoryServicesCOMException e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Get User RDCS configured parameters in User parameter object
        /// </summary>
        /// <param name="value">decoded values</param>
        /// <returns>User parameters object</returns>
        static UserParameters GetUserparameters(string value)
        {
            //initialize the UserParameter class
            UserParameters userParameters = new UserParameters();

            // Encoding.Unicode produces UTF-16 little-endian bytes, two per character, so the byte
            // offsets below count half-characters.
            byte[] propData = Encoding.Unicode.GetBytes(value);

            // Reads the low byte of the character at index 23 before any parsing; a value shorter
            // than 24 characters throws IndexOutOfRangeException here.
            userParameters.callBackOption = SetCallBakOption(propData[46]);

            using (var memoryStream = new MemoryStream(propData))
            {
                using (var reader = new BinaryReader(memoryStream, Encoding.Unicode, true))
                {
                    // The first 96 bytes are skipped without interpretation, and the records start
                    // after them.
                    byte[] magicValue = reader.ReadBytes(96);

                    // Two 2-byte fields follow the prefix, and the second one gives the number of
                    // records.
                    byte[] countOfPropertiesBytes = reader.ReadBytes(2);
                    byte[] countOfLoopBytes = reader.ReadBytes(2);
                    string charValue = Encoding.Unicode.GetString(countOfPropertiesBytes);
                    ushort countOfLoop = 0;

                    // ReadBytes returns fewer bytes when the stream ends early; with fewer than
                    // two, the count stays 0 and no record is read.
                    if (countOfLoopBytes.Length >= 2)
                    {
                        countOfLoop = BitConverter.ToUInt16(countOfLoopBytes, 0);
                    }

                    // Each record is three 2-byte fields followed by the name bytes and the value
                    // bytes.
                    for (int i = 0; i < countOfLoop; i++)
                    {
                        byte[] propPresenceBitmask = reader.ReadBytes(2);
                        byte[] propValuelength = reader.ReadBytes(2);
                        byte[] propertyNameLength = reader.ReadBytes(2);

                        // BitConverter reads each field in the machine's byte order.
                        ushort propPresenceBitmaskValue = BitConverter.ToUInt16(propPresenceBitmask, 0);
                        ushort propValueLengthValue = BitConverter.ToUInt16(propValuelength, 0);
                        ushort propertyNameLengthValue = BitConverter.ToUInt16(propertyNameLength, 0);

                        // The first field sets how many name bytes are read and the second how
                        // many value bytes; the name is decoded as UTF-16.
                        byte[] propName = reader.ReadBytes(propPresenceBitmaskValue);

                        byte[] propValue = reader.ReadBytes(propValueLengthValue);

                        string userPropertyName = Encoding.Unicode.GetString(propName);

                        // The value bytes are hex text, so they are halved into raw bytes before
                        // being interpreted.
                        byte[] propValueValue = GetPropValueValue(propValue);

                        // Names are matched case-insensitively against the UserParameters property
                        // names. A name with no match is skipped, and a repeated name overwrites
                        // the earlier value.
                        if (string.Equals(userPropertyName, nameof(userParameters.CtxCfgPresent), StringComparison.OrdinalIgnoreCase))
                        {
                            // Reads the first four decoded bytes; on a little-endian machine the
                            // hex text "10000000" gives bytes 10 00 00 00 and the value 16.
                            userParameters.CtxCfgPresent = BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxCfgFlags1), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxCfgFlags1 = (CtxCfgFlags1)BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxCallBack), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxCallBack = BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxKeyboardLayout), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxKeyboardLayout = BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxNwLogonServer), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxNwLogonServer = BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxMaxConnectionTime), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxMaxConnectionTime = BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxMaxDisconnectionTime), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxMaxDisconnectionTime = BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxMaxIdleTime), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxMaxIdleTime = BitConverter.ToUInt32(propValueValue, 0);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxShadow), StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the first decoded byte is used: 0 is stored as 5, and any other
                            // value is cast unchanged to CtxShadow.
                            int shadow = propValueValue[0];
                            shadow = shadow == 0 ? 5 : shadow;

                            userParameters.CtxShadow = (CtxShadow)shadow;
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxMinEncryptionLevel), StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the first decoded byte is kept.
                            userParameters.CtxMinEncryptionLevel = propValueValue[0];
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxWfHomeDir), StringComparison.OrdinalIgnoreCase))
                        {
                            // The text fields are read as ASCII with the last decoded byte
                            // dropped, so the hex text "41424300" yields "ABC".
                            userParameters.CtxWfHomeDir = Encoding.ASCII.GetString(propValueValue, 0, propValueValue.Length - 1);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxWfHomeDirDrive), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxWfHomeDirDrive = Encoding.ASCII.GetString(propValueValue, 0, propValueValue.Length - 1);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxInitialProgram), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxInitialProgram = Encoding.ASCII.GetString(propValueValue, 0, propValueValue.Length - 1);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxWfProfilePath), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxWfProfilePath = Encoding.ASCII.GetString(propValueValue, 0, propValueValue.Length - 1);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxWorkDirectory), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxWorkDirectory = Encoding.ASCII.GetString(propValueValue, 0, propValueValue.Length - 1);
                        }
                        else if (string.Equals(userPropertyName, nameof(userParameters.CtxCallbackNumber), StringComparison.OrdinalIgnoreCase))
                        {
                            userParameters.CtxCallbackNumber = Encoding.ASCII.GetString(propValueValue, 0, propValueValue.Length - 1);
                        }
                    }
                }
            }
            // Fields whose record never appeared keep their default, null for nullable members.
            return userParameters;
        }

        /// <summary>
        /// Set CallBackOption value based on get UTILNICTxNotSupport values
        /// </summary>
        /// <param name="callBackOption">callBackOption value</param>
        /// <returns>callBackOption value</returns>
        static int SetCallBakOption(int callBackOption)
        {
            // The argument comes from a single byte, so it is 0 to 255; every value other than 1
            // and 32 passes through unchanged, so 4 stays 4.
            try
            {
                //values 1 and 32 mean no callback option
                if (callBackOption == 1 || callBackOption == 32)
                    callBackOption = 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return callBackOption;
        }

        /// <summary>
        /// Convert hexadecimal encoded value to bytes
        /// </summary>
        /// <param name="propValue">encoded value</param>
        /// <returns>decoded value</returns>
        static byte[] GetPropValueValue(byte[] propValue)
        {
            // Two hex characters make one byte, so the output is half the input length. For
            // example "1A" (bytes 0x31, 0x41) gives high 1 and low 10, and so the byte 0x1A = 26.
            byte[] ctxCfgPresentValue = new byte[propValue.Length / 2];

            for (int i = 0; i < propValue.Length; i += 2)
            {
                int high = HexToInt(propValue[i]);
                int low = HexToInt(propValue[i + 1]);
                ctxCfgPresentValue[i / 2] = (byte)((high << 4) | low);
            }

            return ctxCfgPresentValue;
        }

        /// <summary>
        /// Convert a hexadecimal character to its integer value
        /// </summary>
        /// <param name="value">hexadecimal character</param>
        /// <returns>decoded value</returns>
        static int HexToInt(byte value)
        {
            // Maps ASCII '0'-'9' to 0-9 and 'a'-'f' or 'A'-'F' to 10-15, so 'B' (0x42) gives 0x42
            // - 0x41 + 0xA = 11.
            try
            {
                // Modify the hexadecimal values to integer
                if (0x30 <= value && value <= 0x39)
                {
                    return value - 0x30;
                }
                else if (0x61 <= value && value <= 0x66)
                {
                    return value - 0x61 + 0xA;
                }
                else if (0x41 <= value && value <= 0x46)
                {
                    return value - 0x41 + 0xA;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Any byte outside those ranges yields 0, so a pair containing other characters still
            // decodes without error.
            return 0;
        }
    }
}
