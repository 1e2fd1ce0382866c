/*
 * Maps ProfileSettingsCache rows to the Profile_Settings_Cache table through NHibernate's by-code
 * mapping, keyed by four columns together.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    public class ProfileSettingsMap : ClassMapping<ProfileSettingsCache>
    {
        public ProfileSettingsMap()
        {
            Table("Profile_Settings_Cache");

            // A row is unique per profile type, profile id, module id and key; groupName sits
            // outside the key, so one key holds one group.
            ComposedId(x =>
            {
                x.Property(x => x.profileType);
                x.Property(x => x.profileId);
                x.Property(x => x.moduleId);
                x.Property(x => x.key);
            });

            Property(x => x.groupName);
            // Both value and type get the same 4001 length.
            Property(x => x.value, mapping => { mapping.Length(4001); });
            Property(x => x.type, mapping => { mapping.Length(4001); });
        }
    }
}
