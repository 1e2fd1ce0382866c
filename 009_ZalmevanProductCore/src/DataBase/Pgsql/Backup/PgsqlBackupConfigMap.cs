/*
 * NHibernate mapping for the backup config entity. Scalar fields become columns and the schedule
 * frequency is mapped as a component, while the encryption settings and the notification
 * recipients dictionary are serialized into json columns through JsonType.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup;

public class PgsqlBackupConfigMap : ClassMapping<PgsqlBackupConfig>
{
    public PgsqlBackupConfigMap()
    {
        // configId also names the per-config temp folder and is stored as the stat's backupType.
        Id(x => x.configId);
        // Unique at the database level; the name also serves as a folder name and as the backup
        // group name.
        Property(x => x.configName, x => x.Unique(true));
        Property(x => x.createdDate);
        Property(x => x.modifiedDate);
        Property(x => x.isEnabled);
        Property(x => x.onHold);
        Property(x => x.onHoldReason);
        Property(x => x.disabledDueToOnHold);
        Property(x => x.isDataOnly);
        Property(x => x.retentionLimit);
        Component(x => x.frequency, ScheduleFrequency.GetComponentMapAction("Schedule"));
        Property(x => x.encryption, map =>
        {
            map.Type<JsonType<EncryptionInfo>>();
            map.Column(col => col.SqlType("json"));
        });
        Property(x => x.sendMailOnlyForFailure);
        Property(x => x.lastExecutedTime);
        Property(x => x.nextRunTime);
        Property(x => x.backupLocation);
        Property(x => x.IsNotifyEnabled);
        Property(x => x.NotifyId);
        Property(x => x.NotifyVersion);
        Property(x => x.NotifyStatusAndRecipientsInfo, map =>
        {
            map.Type<JsonType<Dictionary<NotifyType, List<object>>>>();
            map.Column(col => col.SqlType("json"));
        });
        Property(x => x.RecipientsString);
    }
}
