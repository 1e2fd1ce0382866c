/*
 * Maps DeviceLoggedOnUser to an NHibernate table named by the ReportsAPI prefix plus the type name
 * run through CamelCaseToUnderscroreCase, storing only the last log-on time beyond the key.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Intune.Devices
{
    public class DeviceLoggedOnUserMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<DeviceLoggedOnUser>
    {
        public static string tableName = MicrosoftTeam.PersistentObjects.ReportsAPI.tablePrefix + typeof(DeviceLoggedOnUser).Name.CamelCaseToUnderscroreCase();
        public DeviceLoggedOnUserMap() : base()
        {
            Table(tableName);
            // The four-part key gives one row per user per device within a tenant partition; a
            // repeat of that combination maps to the same row.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.deviceId);
                map.Property(x => x.userId);
            });
            Property(x => x.lastLogOnDateTime);
        }
    }
}
