/*
 * Defines the persisted backup configuration, its schedule and its encryption settings. Static
 * helpers create, read and toggle configurations through DBService. A configuration's id is the
 * numeric value of its BackupType, and GetConfig looks a row up by that id, defaulting to 1. Keys
 * in EncryptionInfo are kept encrypted; the default ProductInfo configuration is keyed from the
 * registration.info init file. ScheduleFrequency is mapped as an NHibernate component whose column
 * names are built from a prefix.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;

using NHibernate.Type;
using NHibernate.Mapping.ByCode;
using NHibernate.Linq;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common;
using Zalmevan.Configurations;

using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

using Zalmevan.ProductCore.Essentials.Notification.Config;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup
{
    /// <summary>
    /// Properties are virtual so NHibernate can proxy the entity.
    /// </summary>
    public class PgsqlBackupConfig : INotify
    {
        public virtual int configId { get; set; }
        public virtual string configName { get; set; }

        public virtual DateTime createdDate { get; set; }
        public virtual DateTime modifiedDate { get; set; }

        public virtual bool isDataOnly { get; set; }
        public virtual bool isEnabled { get; set; }
        public virtual bool onHold { get; set; }
        public virtual int onHoldReason { get; set; }
        public virtual bool disabledDueToOnHold { get; set; }

        public virtual int retentionLimit { get; set; }
        public virtual ScheduleFrequency frequency { get; set; }
        public virtual EncryptionInfo encryption { get; set; }

        public virtual bool sendMailOnlyForFailure { get; set; }
        public virtual DateTime lastExecutedTime { get; set; }
        public virtual DateTime nextRunTime { get; set; }
        public virtual string backupLocation { get; set; }
        /// <summary>
        /// Returns backupLocation with environment variables expanded, or an empty string when none
        /// is set. The controller checks disk space against this expanded path.
        /// </summary>
        public virtual string getbackupLocation
        {
            get
            {
                return !backupLocation.IsNullOrEmpty() ? EnvironmentUtil.ExpandEnvironmentVariablesWithFallback(backupLocation) : string.Empty;
            }
        }

        public virtual bool IsNotifyEnabled { get; set; }
        public virtual int NotifyId { get; set; }
        public virtual int NotifyVersion { get; set; }
        public virtual Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; }
        public virtual string RecipientsString { get; set; }

        /// <summary>
        /// Parameterless constructor used by the ORM and by request binding.
        /// </summary>
        public PgsqlBackupConfig()
        {

        }

        /// <summary>
        /// configId is the type's numeric value and configName its name. A new config starts
        /// enabled, with both dates set to the current UTC time.
        /// </summary>
        public PgsqlBackupConfig(BackupType type, bool dataOnly, int limit, ScheduleFrequency Frequency, EncryptionInfo info, string location)
        {
            configId = (int)type;
            configName = $"{type}";
            createdDate = DateTime.UtcNow;
            modifiedDate = DateTime.UtcNow;

            isEnabled = true;
            isDataOnly = dataOnly;

            retentionLimit = limit;
            frequency = Frequency;

            encryption = info;
            backupLocation = location;
        }

        public static bool CreateDefaultBackups()
        {
            try
            {
                // The default ProductInfo config uses this fixed schedule, with day and date left
                // at 0.
                var noTimeFrequency = new ScheduleFrequency() { type = 3, time = "[1,0,1]", day = 0, date = 0 };


                // The default key is read from the registration.info init file and stored
                // encrypted, with encryption enabled.
                var info = new EncryptionInfo() { Key = SecurityHelper.EncryptToString(GetDefaultKey()), isEnabled = true };

                // A data-only ProductInfo config that keeps one copy at the installed-root macro
                // location.
                var config = new PgsqlBackupConfig(BackupType.ProductInfo, true, 1, noTimeFrequency, info, ProductFolder.installedRootMacro);
                DBService.Insert(config, false);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as an insert error, is logged and reported as false.
                Log.Exception(ex, "Configuration setup for default backups failed");
            }
            return false;
        }

        public static PgsqlBackupConfig GetConfig(int configId = 1)
        {
            try
            {
                // SingleOrDefault gives null when no row has that id and throws if several do. The
                // throw is caught below, so callers get null in both cases.
                return DBService.GetSession().QueryOver<PgsqlBackupConfig>().Where(x => x.configId == configId).SingleOrDefault();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public static bool ChangeConfigStatus(int configId, bool shouldEnable)
        {
            try
            {
                PgsqlBackupConfig productInfo = GetConfig(configId);

                // Writes only when the state actually changes, so modifiedDate moves only on a
                // real toggle. A missing config throws here, and the method logs it and returns
                // false.
                if(productInfo.isEnabled != shouldEnable)
                {
                    productInfo.isEnabled = shouldEnable;
                    productInfo.modifiedDate = DateTime.UtcNow;
                    DBService.Update(productInfo);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        internal static string GetDefaultKey() => Plugin.Essentials.ReadInitFile("registration.info");
    }



    public class ScheduleFrequency
    {
        public int type { get; set; }
        public string time { get; set; }
        public int day { get; set; }
        public int date { get; set; }
        public string cronExpression { get; set; }
        public string cronExpressionJson { get; set; }

        /// <summary>
        /// Returns a component-mapping delegate that maps each schedule property to a column named
        /// from the prefix plus the property name, converted by StringUtil.
        /// </summary>
        public static Action<IComponentMapper<ScheduleFrequency>> GetComponentMapAction(string prefix = "Schedule")
        {
            return delegate (IComponentMapper<ScheduleFrequency> y)
            {
                y.Property((ScheduleFrequency x) => x.type, delegate (IPropertyMapper x)
                {
                    x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "Type"));
                });

                y.Property((ScheduleFrequency x) => x.time, delegate (IPropertyMapper x)
                {
                    x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "Time"));
                });

                y.Property((ScheduleFrequency x) => x.day, delegate (IPropertyMapper x)
                {
                    x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "Day"));
                });

                y.Property((ScheduleFrequency x) => x.date, delegate (IPropertyMapper x)
                {
                    x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "Date"));
                });

                y.Property((ScheduleFrequency x) => x.cronExpression, delegate (IPropertyMapper x)
                {
                    x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "CronExpression"));
                });

                y.Property((ScheduleFrequency x) => x.cronExpressionJson, delegate (IPropertyMapper x)
                {
                    x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "CronExpressionJson"));
                    // The JSON form of the cron expression may hold up to 4001 characters; the
                    // other columns keep the default length.
                    x.Length(4001);
                });

            };
        }
    }
    /// <summary>
    /// Also carries its own notify settings, which the controller uses for key notifications.
    /// </summary>
    public class EncryptionInfo : INotify
    {
        public bool isEnabled { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Set to the current UTC time whenever create or edit stores a new key. Edit picks
        /// notification type 3003 over 3002 when the incoming value is present.
        /// </summary>
        public DateTime? UpdatedDate { get; set; }

        public bool IsNotifyEnabled { get; set; }
        public int NotifyId { get; set; }
        public int NotifyVersion { get; set; }
        public Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; }
        public string RecipientsString { get; set; }
    }
}
