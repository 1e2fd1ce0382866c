using Zalmevan.Common.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    //it check PersistentModel PropertyDescriptorCollection , this is used in most of class just for knowing the datatype of column it self , so the cache is maintined here
    public class PropertyDescriptorCollectionCache
    {
        /// <summary>
        /// Shared by every caller for the life of the process; entries are never removed, so each
        /// type is described once.
        /// </summary>
        private static Dictionary<Type, PropertyDescriptorCollection> Items = new Dictionary<Type, PropertyDescriptorCollection>();

        public static PropertyDescriptorCollection Get(Type type)
        {
            lock (Items)
            {
                try
                {
                    if (!Items.ContainsKey(type)) Items[type] = TypeDescriptor.GetProperties(type);
                }
                catch (Exception e) { Log.Exception(e, "Type:" + type.FullName, true); }
                // If GetProperties threw, nothing was stored and this lookup throws
                // KeyNotFoundException after the exception is logged.
                return Items[type];
            }
        }
    }
}
