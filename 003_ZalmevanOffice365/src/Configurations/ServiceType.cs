/*
 * Holds the service types in a static list and an id lookup. These are filled first from
 * spreadsheet rows through Prepare and then from Office365ServiceType through AddConfigDataInCatch
 * for ids still missing. The first entry per id is kept, so both collections stay in step. The
 * remaining methods present the types as enums or decode which types a bit mask selects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.Office365.Configurations
{
    public class ServiceType
    {
        public static List<ServiceType> AllServiceTypes = new List<ServiceType>();
        public static Dictionary<int, ServiceType> ItemsById = new Dictionary<int, ServiceType>();

        public int id { get; set; }
        public string serviceType { get; set; }
        public string serviceDisplayName { get; set; }

        public static bool Prepare(ServiceType info)
        {
            try
            {
                // A repeated id is skipped but still counts as success.
                if (!ItemsById.ContainsKey(info.id))
                {
                    AllServiceTypes.Add(info);
                    ItemsById.Add(info.id, info);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, info.ToJsonString());
            }

            return false;
        }

        public static void AddConfigDataInCatch()
        {
            try
            {
                // Each built-in type maps index to id, propName to serviceType and service to the
                // display name.
                foreach (var type in Office365ServiceType.AllServiceTypes)
                {
                    if (ItemsById.NotContainsKey(type.index))
                    {
                        ServiceType serviceType = new ServiceType();
                        serviceType.serviceType = type.propName;
                        serviceType.serviceDisplayName = type.service;
                        serviceType.id = type.index;
                        AllServiceTypes.Add(serviceType);
                        ItemsById.Add(type.index, serviceType);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static ServiceType GetServiceTypeInfo(int id)
        {
            if (ItemsById.ContainsKey(id))
                return ItemsById[id];

            Log.Info($"Id:{id} not found...");
            return null;
        }

        /// <summary>
        /// Display names must be unique, since Add throws on a repeat and nothing here catches it.
        /// </summary>
        public static Dictionary<string, object> GetEnum()
        {
            Dictionary<string, object> list = new Dictionary<string, object>();
            foreach (var entry in ItemsById)
            {
                list.Add(entry.Value.serviceDisplayName, entry.Value.id.ToString());
            }
            return list;
        }

        /// <summary>
        /// Keyed by id, each value is a name and value pair; for example, id 3 maps to a dictionary
        /// whose value is 3.
        /// </summary>
        public static object GetEnumsWithIndex()
        {
            var list = new Dictionary<int, object>();

            foreach (var entry in ItemsById)
            {
                var d = new Dictionary<string, object>();
                d["name"] = entry.Value.serviceDisplayName;
                d["value"] = entry.Value.id;
                list[entry.Value.id] = d;
            }

            return list;
        }

        /// <summary>
        /// Bits are counted from the end of the mask: with a registered length of 10, type id 3 is
        /// read from bit 6. The mask must hold at least that many bits, or BitArray.Get throws.
        /// </summary>
        public static List<ServiceType> GetServiceTypes(BitArray serviceTypeIdMask)
        {
            List<ServiceType> list = new List<ServiceType>();
            int length = ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName);
            foreach (var entry in AllServiceTypes)
            {
                if(serviceTypeIdMask.Get(length-entry.id-1))
                    list.Add(entry);
            }
            return list;
        }
    }
}
