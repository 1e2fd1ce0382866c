/*
 * Records which configuration profile is a user's unsaved draft, per class type, user and service,
 * and removes a profile's draft rows. DeleteTempDraft deletes each draft row's dependencies before
 * the rows themselves. It can also clear the live profile's hasDraft flag, and then drops the
 * matching VersionManagerCache entry.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Persister.Entity;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    public class VersionManager
    {

        public virtual int profileId { get; set; }

        public virtual string classType { get; set; }

        public virtual bool isUnsavedDraft { get; set; }

        public virtual long userId { get; set; }

        public virtual int serviceID { get; set; }

        /// <summary>
        /// Any exception is logged and turns into false.
        /// </summary>
        public static bool DeleteTempDraft<T>(T sourceObject, bool updateHasDraft = false) where T : ConfigurationProfileInfo
        {

            try
            {
                AbstractEntityPersister persiter = (AbstractEntityPersister)PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(T));

                bool HasCascades = persiter.HasCascades;

                NHibernate.Criterion.Conjunction criterion = new NHibernate.Criterion.Conjunction();

                criterion.Add(NHibernate.Criterion.Restrictions.Eq("profileId", sourceObject.profileId));
                criterion.Add(NHibernate.Criterion.Restrictions.Eq("isDraft", true));

                // Each draft's dependencies are deleted first, while the rows they belong to still
                // exist.
                foreach (var item in DBService.FetchDatabaseItems<T>(criterion, null, 1000))
                {
                    sourceObject.DeleteDependencies(item);
                }

                DBService.DeleteDatabaseItems<T>(criterion);

                if (updateHasDraft)
                {
                    // Reloads the profile by id and profile type and persists hasDraft as false. A
                    // missing profile is skipped.
                    T profileObj = ConfigurationProfileInfo.Get<T>(sourceObject.profileId, false, sourceObject.profileType);
                    if (profileObj != null)
                    {
                        profileObj.hasDraft = false;
                        DBService.Update(profileObj, true);
                    }
                }
                //update in cache
                if (sourceObject.isDraft)
                    VersionManagerCache.DeleteInCache(sourceObject.GetType().ToString(), sourceObject.profileId);
                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Equality uses classType and profileId only. GetHashCode hashes the same two values
        /// joined, so "Foo" with 12 hashes "Foo12".
        /// </summary>
        public override bool Equals(object? obj)
        {

            VersionManager versionManagerObj = (VersionManager)obj!;
            if (classType == versionManagerObj?.classType && profileId == versionManagerObj.profileId)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            return (classType + profileId).GetHashCode();
        }
    }
}
