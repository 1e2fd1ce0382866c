/*
 * Records the results of management tasks on the current ManagementTaskContext, and edits a user's
 * userParameters attribute to switch remote desktop host access on or off. ADGeneralHelpers logs
 * errors against sequence ids, splits a change with several members into one sub-sequence per
 * member, and checks the tenant's management-mode flag before an action runs.
 * RDCSManagementHelper.SetRDSHostServices inspects the existing attribute bytes and passes the
 * entry to one of three private writers: a fixed blob for an empty attribute, an append for a bare
 * 96-byte header, or an in-place edit of one hex digit. Each writer only stages the new value on
 * the DirectoryEntry, so the caller must commit it.
 */
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Newtonsoft.Json;
using System.DirectoryServices;

namespace Zalmevan.ActiveDirectory.Mgmt.Utils
{
    public class ADGeneralHelpers : GeneralHelpers
    {
        /// <summary>
        /// Logs the exception first. When a task context exists, it also stores the trimmed message
        /// against the given sequence ids; with no context, only the log entry is made.
        /// </summary>
        public static void UpdateExectutionError(Exception exception, List<string> sequenceId, string executionPlatform = "graphapi")
        {
            Log.Exception(exception);
            if (ManagementTaskContext.GetCurrentContext() != null)
            {
                var errorMsg = exception.Message.Trim();
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(sequenceId, errorMsg);
            }
        }

        /// <summary>
        /// Records change entries for the first list in members, under that list's dictionary key,
        /// and returns the same actionSequenceIdLink it was given. members must hold at least one
        /// entry, because the Count of its first list is read. For {"G": ["a","b","c"]} the loop
        /// opens three sub-sequences whose change data holds ["a"], ["b"] and ["c"]. For {"G":
        /// ["a"]}, one entry holding the whole list is added to the current sequence.
        /// </summary>
        public static Dictionary<string, List<string>> UpdateMemberSequenceId(string action, Dictionary<string, List<string>> members, string executionMsg, Dictionary<string, List<string>> actionSequenceIdLink)
        {
            var memberList = members.Values.FirstOrDefault();

            // A single member, or an empty list, stays on the current sequence and opens no
            // sub-sequence.
            if (memberList.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(members.Keys.FirstOrDefault(), null, memberList.ToJsonString());
            }
            else 
            {
                // The ids are read before the loop opens sub-sequences, and executionMsg is later
                // written against these saved ids. This branch needs a current context, because
                // both ids are cast to int and NewSubSequence is called without a null check.
                var sequenceId = ManagementTaskContext.GetCurrentContext()?.sequenceId;
                var subSequenceId = ManagementTaskContext.GetCurrentContext()?.subSequenceId;
                foreach (var member in memberList)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    // Each member is recorded as its own one-element JSON list.
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(members.Keys.FirstOrDefault(), null, JsonConvert.SerializeObject(new List<string> { member }));
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction((int)sequenceId, (int)subSequenceId, executionMsg);
            }
            return actionSequenceIdLink;
        }

        /// <summary>
        /// Hides the base GeneralHelpers version. It reads the tenant's enabledModules from the
        /// cache and returns true when the ManagementMode bit is set. Otherwise it writes an error
        /// against actionSequenceIdLink and returns false: super admins are pointed to Domain
        /// Settings, and other users to their super admin. The error path needs a current context.
        /// </summary>
        public static new bool IsManagementModeEnabled(int tenantId, List<string> actionSequenceIdLink)
        {
            var isEnabled = ScopeInfoCache<AdTenantInfo>.Get(tenantId)?.enabledModules;
            // HasFlag tests only the ManagementMode bit, so other enabled modules do not affect
            // the result.
            if (!((ADModuleType)isEnabled).HasFlag(ADModuleType.ManagementMode))
            {
                if (!Account.IsSuperAdmin())
                {
                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink, "Management functionality is currently disabled for this Domain. Please contact your Super Admin to enable it.");
                }
                else
                {
                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink, "Management functionality is currently disabled for this Domain. Please enable it in Domain Settings.");
                }
                return false;
            }
            return true;
        }

    }

    /// <summary>
    /// Treats the string value of userParameters as UTF-16 bytes with this layout: a 96-byte
    /// header, a 2-byte signature and a 2-byte property count. Then come entries, each holding name
    /// length, value length and type (2 bytes each), followed by the name bytes and the value
    /// bytes.
    /// </summary>
    public class RDCSManagementHelper
    {
        /// <summary>
        /// With isEnable, a missing attribute gets a fixed blob, a value of exactly 96 bytes as
        /// UTF-16 (48 characters) gets one property appended, and any other value has a flag set in
        /// place. Without it, only that flag is cleared in place.
        /// </summary>
        public static void SetRDSHostServices(DirectoryEntry userEntry, bool isEnable)
        {
            if (userEntry.Properties["userParameters"].Count == 0)
            {
                // Disabling has nothing to clear on an absent attribute, so only enabling writes a
                // value.
                if (isEnable) HostServiceIsEmpty(userEntry);
                return;
            }
            var value = userEntry.Properties["userParameters"][0].ToString();
            // Re-encoding the string as UTF-16 gives back the raw bytes that all the layout
            // offsets are measured in, with 2 bytes per character.
            var oldValueBytes = System.Text.Encoding.Unicode.GetBytes(value);

            // If property value exists for AD user, prepend to the updatedValue
            if (oldValueBytes.Length == 96)
            {
                // A value that is only the header has no property list yet, so enabling appends
                // one and disabling leaves the value unchanged.
                if (isEnable) HostServiceTsNotConfig(userEntry, oldValueBytes);
            }
            else
            {
                HostServiceTsIsExist(userEntry, oldValueBytes, isEnable);
            }
        }

        /// <summary>
        /// Stages a fixed UTF-16 byte sequence as the whole attribute value. The caller reaches
        /// this only when the attribute is empty, and nothing is committed here.
        /// </summary>
        private static void HostServiceIsEmpty(DirectoryEntry userEntry)
        {
            byte[] bytes = new byte[]
            {
                67, 0, 116, 0, 120, 0, 67, 0, 102, 0, 103, 0, 80, 0, 114, 0, 101, 0, 115, 0, 101, 0, 110, 0, 116, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 32, 0, 80, 0, 16, 0, 26, 0, 8, 0, 1, 0, 67, 0, 116, 0, 120, 0, 67, 0, 102, 0, 103, 0, 80, 0, 114, 0, 101, 0, 115, 0, 101, 0, 110, 0, 116, 0, 53, 53, 49, 101, 48, 98, 98, 48, 32, 0, 2, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 70, 0, 80, 0, 114, 0, 111, 0, 102, 0, 105, 0, 108, 0, 101, 0, 80, 0, 97, 0, 116, 0, 104, 0, 48, 48, 34, 0, 4, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 70, 0, 80, 0, 114, 0, 111, 0, 102, 0, 105, 0, 108, 0, 101, 0, 80, 0, 97, 0, 116, 0, 104, 0, 87, 0, 48, 48, 48, 48, 24, 0, 2, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 70, 0, 72, 0, 111, 0, 109, 0, 101, 0, 68, 0, 105, 0, 114, 0, 48, 48, 26, 0, 4, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 70, 0, 72, 0, 111, 0, 109, 0, 101, 0, 68, 0, 105, 0, 114, 0, 87, 0, 48, 48, 48, 48, 34, 0, 2, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 70, 0, 72, 0, 111, 0, 109, 0, 101, 0, 68, 0, 105, 0, 114, 0, 68, 0, 114, 0, 105, 0, 118, 0, 101, 0, 48, 48, 36, 0, 4, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 70, 0, 72, 0, 111, 0, 109, 0, 101, 0, 68, 0, 105, 0, 114, 0, 68, 0, 114, 0, 105, 0, 118, 0, 101, 0, 87, 0, 48, 48, 48, 48, 18, 0, 8, 0, 1, 0, 67, 0, 116, 0, 120, 0, 83, 0, 104, 0, 97, 0, 100, 0, 111, 0, 119, 0, 48, 49, 48, 48, 48, 48, 48, 48, 46, 0, 8, 0, 1, 0, 67, 0, 116, 0, 120, 0, 77, 0, 97, 0, 120, 0, 68, 0, 105, 0, 115, 0, 99, 0, 111, 0, 110, 0, 110, 0, 101, 0, 99, 0, 116, 0, 105, 0, 111, 0, 110, 0, 84, 0, 105, 0, 109, 0, 101, 0, 48, 48, 48, 48, 48, 48, 48, 48, 40, 0, 8, 0, 1, 0, 67, 0, 116, 0, 120, 0, 77, 0, 97, 0, 120, 0, 67, 0, 111, 0, 110, 0, 110, 0, 101, 0, 99, 0, 116, 0, 105, 0, 111, 0, 110, 0, 84, 0, 105, 0, 109, 0, 101, 0, 48, 48, 48, 48, 48, 48, 48, 48, 28, 0, 8, 0, 1, 0, 67, 0, 116, 0, 120, 0, 77, 0, 97, 0, 120, 0, 73, 0, 100, 0, 108, 0, 101, 0, 84, 0, 105, 0, 109, 0, 101, 0, 48, 48, 48, 48, 48, 48, 48, 48, 32, 0, 2, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 111, 0, 114, 0, 107, 0, 68, 0, 105, 0, 114, 0, 101, 0, 99, 0, 116, 0, 111, 0, 114, 0, 121, 0, 48, 48, 34, 0, 4, 0, 1, 0, 67, 0, 116, 0, 120, 0, 87, 0, 111, 0, 114, 0, 107, 0, 68, 0, 105, 0, 114, 0, 101, 0, 99, 0, 116, 0, 111, 0, 114, 0, 121, 0, 87, 0, 48, 48, 48, 48, 24, 0, 8, 0, 1, 0, 67, 0, 116, 0, 120, 0, 67, 0, 102, 0, 103, 0, 70, 0, 108, 0, 97, 0, 103, 0, 115, 0, 49, 0, 48, 48, 102, 48, 50, 49, 57, 48, 34, 0, 2, 0, 1, 0, 67, 0, 116, 0, 120, 0, 73, 0, 110, 0, 105, 0, 116, 0, 105, 0, 97, 0, 108, 0, 80, 0, 114, 0, 111, 0, 103, 0, 114, 0, 97, 0, 109, 0, 48, 48, 36, 0, 4, 0, 1, 0, 67, 0, 116, 0, 120, 0, 73, 0, 110, 0, 105, 0, 116, 0, 105, 0, 97, 0, 108, 0, 80, 0, 114, 0, 111, 0, 103, 0, 114, 0, 97, 0, 109, 0, 87, 0, 48, 48, 48, 48
            };

            var value = System.Text.Encoding.Unicode.GetString(bytes);
            userEntry.Properties["userParameters"].Value = value;
        }

        /// <summary>
        /// Appends four fixed pieces after reservedBytes and stages the result as the new value.
        /// With the 96-byte header the caller guarantees, the total is 96 + 4 + 6 + 24 + 8 = 138
        /// bytes, which decode back to a 69-character string.
        /// </summary>
        private static void HostServiceTsNotConfig(System.DirectoryServices.DirectoryEntry userEntry, byte[] reservedBytes)
        {
            // 50 00 01 00 - length 80
            byte[] bytes0 = { 80, 0, 1, 0 };
            // 18 00 08 00 01 00
            byte[] bytes1 = { 24, 0, 8, 0, 1, 0 };
            // 43 00 74 00 78 00 43 00 66 00 67 00 46 00 6c 00 61 00 67 00 73 00 31 00 
            byte[] bytes2 = { 67, 00, 116, 00, 120, 00, 67, 00, 102, 00, 103, 00, 70, 00, 108, 00, 97, 00, 103, 00, 115, 00, 49, 00 };
            // Data flag
            byte[] bytes3 = { 48, 48, 48, 48, 48, 49, 48, 48 };

            int totalLength = reservedBytes.Length + bytes0.Length + bytes1.Length + bytes2.Length + bytes3.Length;

            byte[] updatedValue = new byte[totalLength];
            int currentPosition = 0;
            // Each copy starts where the previous piece ended, so the order of the copies is the
            // order of the pieces in the stored value.
            Array.Copy(reservedBytes, 0, updatedValue, currentPosition, reservedBytes.Length);
            currentPosition += reservedBytes.Length;
            Array.Copy(bytes0, 0, updatedValue, currentPosition, bytes0.Length);
            currentPosition += bytes0.Length;
            Array.Copy(bytes1, 0, updatedValue, currentPosition, bytes1.Length);
            currentPosition += bytes1.Length;
            Array.Copy(bytes2, 0, updatedValue, currentPosition, bytes2.Length);
            currentPosition += bytes2.Length;
            Array.Copy(bytes3, 0, updatedValue, currentPosition, bytes3.Length);

            // The old value is removed and committed before the new one is set. The directory
            // therefore holds no userParameters until the caller commits the staged value.
            userEntry.Properties["userParameters"].Clear();
            userEntry.CommitChanges();

            var value = System.Text.Encoding.Unicode.GetString(updatedValue);
            userEntry.Properties["userParameters"].Value = value;
        }

        /// <summary>
        /// Walks the property list looking for an entry named CtxCfgFlags1. When it finds one, it
        /// changes one hex digit of that entry's value inside oldValue and stages the whole array
        /// as the new attribute. If no entry has that name, the attribute is left untouched.
        /// </summary>
        private static void HostServiceTsIsExist(System.DirectoryServices.DirectoryEntry userEntry, byte[] oldValue, bool isEnable)
        {
            var isUpdated = false;
            using (MemoryStream ms = new MemoryStream(oldValue))
            using (BinaryReader reader = new BinaryReader(ms, System.Text.Encoding.Unicode, true))
            {
                // Offset past the 96-byte header, the signature and the property count
                int headerlength = 100;

                // Read fixed-size header (96 bytes)
                byte[] fixedheader = reader.ReadBytes(96);

                // Read 2-byte signature
                byte[] signature = reader.ReadBytes(2);

                // Read 2-byte property count
                byte[] version = reader.ReadBytes(2);

                string signatureToString = System.Text.Encoding.Unicode.GetString(signature);
                // The count is read little-endian. A value shorter than 100 bytes leaves it at 0,
                // so the loop never runs.
                ushort ver = 0;
                if (version.Length >= 2)
                {
                    ver = BitConverter.ToUInt16(version, 0);
                }

                for (int j = 0; j < ver; j++)
                {
                    // Each entry starts with three 2-byte little-endian fields, which is the 6
                    // added to headerlength below.
                    byte[] proprtynamelengtharr = reader.ReadBytes(2);
                    byte[] proprtyvaluelengtharr = reader.ReadBytes(2);
                    byte[] propertytypearr = reader.ReadBytes(2);

                    //bytes, not characters
                    ushort proprtynamelength = BitConverter.ToUInt16(proprtynamelengtharr, 0);

                    //bytes, not characters
                    ushort proprtyvaluelength = BitConverter.ToUInt16(proprtyvaluelengtharr, 0);

                    ushort propertytype = BitConverter.ToUInt16(propertytypearr, 0);

                    // Reading the name and the value moves the stream to the next entry, which
                    // keeps the reader in step with headerlength.
                    byte[] proprtyname = reader.ReadBytes(proprtynamelength);
                    byte[] proprtyvalue = reader.ReadBytes(proprtyvaluelength);


                    string propertyNameString = System.Text.Encoding.Unicode.GetString(proprtyname);
                    if (propertyNameString == "CtxCfgFlags1")
                    {
                        // This moves headerlength to the start of the value. For a first entry
                        // with a 24-byte name that is 100 + 6 + 24 = 130, so byte 135, a hex
                        // digit, gets its low bit set (or cleared) and the other bits are kept.
                        headerlength = headerlength + 6 + proprtynamelength;
                        // The byte is read as a character and parsed as one hex digit. A byte
                        // outside 0-9, a-f and A-F makes Convert.ToInt32 throw FormatException.
                        // Enabling a '0' gives 1 and writes '1'. Disabling an 'f' gives 14 and
                        // writes 'e', because ToString("x") is lowercase.
                        var flagDigit = Convert.ToInt32(((char)oldValue[headerlength + 5]).ToString(), 16);
                        oldValue[headerlength + 5] = (byte)(isEnable ? flagDigit | 1 : flagDigit & ~1).ToString("x")[0];
                        // As in HostServiceTsNotConfig, the old value is cleared and committed
                        // before the edited bytes are staged.
                        userEntry.Properties["userParameters"].Clear();
                        userEntry.CommitChanges();

                        var value = System.Text.Encoding.Unicode.GetString(oldValue);
                        userEntry.Properties["userParameters"].Value = value;
                        isUpdated = true;
                        // Only the first matching entry is changed.
                        break;
                    }
                    else
                    {
                        // Skips an entry that does not match. With a 24-byte name and a 16-byte
                        // value, the offset moves from 100 to 146.
                        headerlength = headerlength + 6 + proprtynamelength + proprtyvaluelength;
                    }
                }
            }
        }

    }
}
