/*
 * Keeps an in-memory cache of IExchangeCache objects, grouped first by the generic type T and then
 * by string id. Every accessor creates the bucket for T on first use, so reading a type never seen
 * before gives null, an empty list or zero rather than failing. Put writes through to DBService
 * first and only changes the cache when that write reports success or persistence is skipped.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.ExchangeAnalytics.ExchangeCache
{
    public class ExchangeDataCache
    {
        /// <summary>
        /// The outer key is typeof(T) from the generic call, not the object's runtime type, so an
        /// object stored through a base-type call lands in the base type's bucket.
        /// </summary>
        private Dictionary<Type, Dictionary<string, IExchangeCache>> Items = new Dictionary<Type, Dictionary<string, IExchangeCache>>();

        public void Initialize<T>() where T : class, IExchangeCache
        {
            var type = typeof(T);

            if (Items.ContainsKey(type))
                ExchAnalyticsLogger.ExchLog.Dev($"Reinitializing Cache '{type}'...");

            // This replaces any existing bucket, so reinitializing discards every entry already
            // cached for that type.
            Items[type] = new Dictionary<string, IExchangeCache>();
        }
        public bool HasItem<T>(string id) where T : class, IExchangeCache
        {
            var type = typeof(T);
            if (!Items.ContainsKey(type))
            { 
                this.Initialize<T>(); 
            }
            return Items.ContainsKey(type) && Items[type].ContainsKey(id);
        }
        public T Get<T>(string id) where T : class, IExchangeCache
        {
            var type = typeof(T);
            if (Items.NotContainsKey(type))
                this.Initialize<T>();
            if (Items[type].TryGetValue(id, out var item))
                return (T)item;
            else
                return null;
        }
        public List<T> GetAll<T>() where T : class, IExchangeCache
        {
            var result = new List<T>();
            var type = typeof(T);
            if (Items.NotContainsKey(type))
                this.Initialize<T>();
            foreach (var data in Items[type].Values)
            {
                result.Add((T)data);
            }
            return result;
        }

        public bool Put<T>(T data, bool persist = true) where T : class, IExchangeCache
        {
            var type = typeof(T);
            var insertsuccess = true;
            if (Items.NotContainsKey(type))
                this.Initialize<T>();
            if (persist)
                insertsuccess = DBService.InsertOrUpdate(data, this.HasItem<T>(data.id));
            if (insertsuccess) {
                // Entries are keyed by the id's string form. This line runs only after a
                // successful write or when persist is false, so a failed insert leaves the
                // previous cache entry as it was.
                Items[type][data.id.ToString()] = data.DeepCopy();
            }
            return insertsuccess;
        }
        public bool clearAllItem()
        {
            try
            {
                Items.Clear(); return true;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex);
                return false;
            }
        }
        public bool clearCache<T>() where T : class, IExchangeCache
        {
            try
            {
                // The return sits outside the if, so true comes back whether or not the type had a
                // bucket. An existing bucket is emptied but kept.
                if (Items.ContainsKey(typeof(T))) Items[typeof(T)].Clear(); return true;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex);
                return false;
            }
        }
        public int GetCount<T>() where T : class, IExchangeCache
        {
            var type = typeof(T);
            if (!Items.ContainsKey(type))
                this.Initialize<T>();
            if (Items.ContainsKey(type))
                return Items[type].Count();
            else
                return -1;
        }
    }
}
