/*
 * Turns cached values into instances of persistent model types by serializing each one with
 * MessagePack and deserializing it as the model type. ProcessData walks a nested keyed structure,
 * with one more key level when change tracking is on. It finds the model type from either the
 * outer or the inner key and writes the typed values back at the same keys as a List<object>.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public partial class PuRuleExecution
    {
        /// <summary>
        /// With isChangeTrack, each top-level value must be a three-level ConcurrentDictionary;
        /// with isEntityLevel, the model type comes from the property key rather than the key above
        /// it.
        /// </summary>
        public static dynamic ProcessData(dynamic data, bool isChangeTrack = false, bool isEntityLevel = false)
        {
            var dataBkp = data;
            foreach (var item in data)
            {
                // Without change tracking, this single empty key makes the loop below run once,
                // directly over item.Value.
                List<string> keys = new List<string> { string.Empty };
                if (isChangeTrack)
                {
                    // The cast throws if a change-tracked value has any other shape.
                    var itemDictionaries = (ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>>>)item.Value;
                    keys = itemDictionaries.Keys.ToList();
                }
                foreach (string key in keys)
                {
                    dynamic accountCacheData = !key.Equals(string.Empty) ? item.Value[key] : item.Value;

                    foreach (var itemData in accountCacheData)
                    {
                        Type type = null;
                        Type listType = null;
                        if (!isEntityLevel)
                        {
                            // Outside entity level, this one type serves every property item under
                            // the current key.
                            type = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.GetPersistentModelType(itemData.Key);
                            listType = typeof(List<>).MakeGenericType(type);
                        }

                        foreach (var propertyItem in itemData.Value)
                        {
                            if (isEntityLevel)
                            {
                                type = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.GetPersistentModelType(propertyItem.Key);
                                listType = typeof(List<>).MakeGenericType(type);
                            }

                            // Gets typed instances of the model type, then is copied to a
                            // List<object> for storage.
                            IList resultData = Activator.CreateInstance(listType) as IList;
                            foreach (var propertyValueItem in propertyItem.Value)
                            {
                                MessagePack.MessagePackSerializerOptions options = MessagePack.MessagePackSerializerOptions.Standard.WithResolver(Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.CustomMessagePackResolver.Instance);
                                //Serialize
                                dynamic bytes = MessagePack.MessagePackSerializer.Serialize(propertyValueItem, options);
                                // Closes the Deserialize overload that takes bytes, options and a
                                // cancellation token over the model type, so the bytes are read
                                // back as that type.
                                var genericMethod = typeof(MessagePack.MessagePackSerializer)
                                        .GetMethod("Deserialize", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                                            null, new Type[] { typeof(ReadOnlyMemory<byte>), typeof(MessagePack.MessagePackSerializerOptions), typeof(System.Threading.CancellationToken) }, null)
                                        ?.MakeGenericMethod(type);

                                // Reflection passes a default CancellationToken for the null
                                // argument.
                                dynamic deserializedObject = genericMethod.Invoke(null, new object[] { new ReadOnlyMemory<byte>(bytes), options, null });
                                resultData.Add(deserializedObject);
                            }

                            if (!isChangeTrack)
                            {
                                dataBkp[item.Key][itemData.Key][propertyItem.Key] = resultData.Cast<object>().ToList();
                            }
                            else
                            {

                                // Change-tracked data goes back one level deeper, under the key
                                // chosen in this loop.
                                dataBkp[item.Key][key][itemData.Key][propertyItem.Key] = resultData.Cast<object>().ToList();
                            }

                        }
                    }
                }
            }

            return dataBkp;
        }
    }
}
