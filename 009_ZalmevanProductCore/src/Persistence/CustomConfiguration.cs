using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Cfg;
using NHibernate.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Persistence
{
    /// <summary>
    /// Extends the NHibernate configuration so a class mapping can be dropped before the session
    /// factory is built.
    /// </summary>
    public sealed class CustomConfiguration : Configuration
    {
        public CustomConfiguration() { }

        /// <summary>
        /// Removes the mapping based on the provided name.
        /// </summary>
        /// <param name="MapperName">Mapping resource (Name with namespace)</param>
        public void RemoveMapperFromConfiguration(string MapperName)
        {
            try
            {
                // Throws MappingException when the name is not mapped; that is logged and nothing
                // is removed.
                PersistentClass mapping = GetClassMapping(MapperName);
                Table table = mapping.Table;
                classes.Remove(MapperName);
                // The table key is built as "." + schema + "." + name, with an empty catalog part;
                // the removal only takes effect if this format matches how the table was
                // registered.
                tables.Remove("." + table.Schema + "." + table.Name);
                Imports.Remove(MapperName);
                // The import is registered under both the full name and the short class name, so
                // both entries are removed.
                Imports.Remove(ExtractEntityName(mapping.EntityName));


            }
            catch (NHibernate.MappingException sqe)
            {
                Log.Error("Could not remove mappings from resource: " + MapperName
                  + " Details: " + sqe);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error in removing mapping. Mapper name: " + MapperName);
            }
        }

        /// <summary>
        /// Returns entity name.
        /// </summary>
        /// <param name="fullName">class name with namespace (ex: System.Config.EntriesCollection)</param>
        /// <returns>EntriesCollection</returns>
        /// <remarks>
        /// For Imports mapping handling. Current Impl. only uses the class name without name space. 
        /// So, we will return class name.
        /// </remarks>
        private string ExtractEntityName(string fullName)
        {
            // "System.Config.EntriesCollection" gives "EntriesCollection"; a name with no dot is
            // returned unchanged.
            if (fullName.Contains('.'))
            {
                return fullName.Split('.').Last();
            }
            else
            {
                return fullName;
            }
        }

        /// <summary>
        /// Brings the queued persistent models into a session factory. A built NHibernate factory
        /// cannot take new mappings, so a new factory is built from this configuration, which
        /// already holds them; the queue is emptied and the old factory is disposed.
        /// </summary>
        public NHibernate.ISessionFactory AddPersistentClassesIntoSessionFactory(NHibernate.ISessionFactory sessionFactory, RecentUpdateQueue<string> persistentModels)
        {
            var added = new List<string>();
            while (persistentModels.TryDequeue(out var persistentModel)) added.Add(persistentModel);
            Log.Info("Adding persistent models into session factory: " + string.Join(",", added));
            var updatedSessionFactory = BuildSessionFactory();
            sessionFactory?.Dispose();
            return updatedSessionFactory;
        }
    }
}
