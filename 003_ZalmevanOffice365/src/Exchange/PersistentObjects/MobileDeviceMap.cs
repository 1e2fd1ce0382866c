/*
 * Maps the MobileDevice entity to its database table with NHibernate's by-code conformist mapping.
 * The constructor runs once when the mapping is registered. It names the table, declares a
 * four-part composite key, and then maps every other property as a column. Most properties take
 * NHibernate's default type and length. The few that can hold long text get an explicit length.
 */
using Zalmevan.Office365.Exchange.Operations;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class MobileDeviceMap : ClassMapping<MobileDevice>
    {
        /// <summary>
        /// Built once when the type initializes, before any map instance exists. It joins the
        /// shared table prefix to MobileDevice's class name after the helper rewrites it. It is a
        /// public static field that is not readonly, so any code that reassigns it changes the
        /// table used by maps built afterwards.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(MobileDevice).Name);
        public MobileDeviceMap()
        {
            base.Table(tableName);
            // Rows are identified by all four values together, not by any one of them. NHibernate
            // requires an entity with a composite id to override Equals and GetHashCode over those
            // same values, or session identity tracking breaks. The order listed here is the order
            // of the key columns.
            base.ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.Guid);
                map.Property(x => x.DeviceId);
            });
            // Properties mapped without options take NHibernate's defaults, which for a string
            // means a length of 255. Longer values can be rejected or truncated by the database.
            base.Property(x => x.MailboxGuid); 
            base.Property(x => x.OriginalMailboxGuid); 
            base.Property(x => x.MailboxName); 
            base.Property(x => x.MailboxDisplayName); 
            base.Property(x => x.UserId); 
            base.Property(x => x.UserPrincipalName); 
            base.Property(x => x.EmailAddresses, mapping => 
            { 
                // A length above 4000 makes NHibernate's SQL Server dialects choose an unbounded
                // text column instead of a bounded nvarchar. That is why 4001 is used here and on
                // the other long-text columns.
                mapping.Length(4001); 
            }); 
            base.Property(x => x.MailboxAlias, mapping => 
            { 
                mapping.Length(4001); 
            }); 
            base.Property(x => x.RecipientType); 
            base.Property(x => x.RecipientTypeDetails); 
            base.Property(x => x.IsMailboxEnabled); 
            base.Property(x => x.FriendlyName); 
            base.Property(x => x.DeviceImei); 
            base.Property(x => x.DeviceMobileOperator); 
            base.Property(x => x.DeviceOS); 
            base.Property(x => x.DeviceOSLanguage); 
            base.Property(x => x.DeviceTelephoneNumber); 
            base.Property(x => x.DeviceType); 
            base.Property(x => x.DeviceUserAgent); 
            base.Property(x => x.DeviceModel); 
            base.Property(x => x.FirstSyncTime); 
            base.Property(x => x.UserDisplayName); 
            base.Property(x => x.DeviceAccessState); 
            base.Property(x => x.DeviceAccessStateReason); 
            base.Property(x => x.DeviceAccessControlRule); 
            base.Property(x => x.ClientVersion); 
            base.Property(x => x.ClientType); 
            base.Property(x => x.IsManaged); 
            base.Property(x => x.IsCompliant); 
            base.Property(x => x.IsDisabled); 
            base.Property(x => x.AdminDisplayName); 
            base.Property(x => x.Item, mapping => 
            { 
                mapping.Length(4001); 
            }); 
            base.Property(x => x.ExchangeVersion, mapping => 
            { 
                mapping.Length(4001); 
            }); 
            base.Property(x => x.Name); 
            base.Property(x => x.DistinguishedName); 
            base.Property(x => x.Identity); 
            base.Property(x => x.ObjectCategory); 
            base.Property(x => x.ObjectClass, mapping => 
            { 
                mapping.Length(4001); 
            }); 
            base.Property(x => x.WhenChanged); 
            base.Property(x => x.WhenCreated); 
            base.Property(x => x.WhenChangedUTC); 
            base.Property(x => x.WhenCreatedUTC); 
            base.Property(x => x.OrganizationId, mapping => 
            { 
                mapping.Length(4001); 
            }); 
            // This Id is an ordinary column. The entity's identity comes only from the composite
            // key declared above.
            base.Property(x => x.Id); 
            base.Property(x => x.OriginatingServer); 
            base.Property(x => x.IsValid); 
            base.Property(x => x.LastPolicyUpdateTime); 
            base.Property(x => x.LastSyncAttemptTime); 
            base.Property(x => x.LastSuccessSync); 
            base.Property(x => x.DeviceWipeSentTime); 
            base.Property(x => x.DeviceWipeRequestTime); 
            base.Property(x => x.DeviceWipeAckTime); 
            base.Property(x => x.RecoveryPassword); 
            base.Property(x => x.DeviceFriendlyName); 
            base.Property(x => x.DevicePhoneNumber); 
            base.Property(x => x.MailboxLogReport); 
            base.Property(x => x.DeviceEnableOutboundSMS); 
            base.Property(x => x.IsRemoteWipeSupported); 
            base.Property(x => x.Status); 
            base.Property(x => x.StatusNote); 
            base.Property(x => x.DevicePolicyApplied); 
            base.Property(x => x.DevicePolicyApplicationStatus); 
            base.Property(x => x.LastDeviceWipeRequestor); 
            base.Property(x => x.NumberOfFoldersSynced); 
            base.Property(x => x.SyncStateUpgradeTime); 
            base.Property(x => x.AccountOnlyDeviceWipeSentTime); 
            base.Property(x => x.AccountOnlyDeviceWipeRequestTime); 
            base.Property(x => x.AccountOnlyDeviceWipeAckTime); 
            base.Property(x => x.LastAccountOnlyDeviceWipeRequestor); 
            // The last mapped column. A property that is added to MobileDevice but not listed here
            // is neither loaded nor saved.
            base.Property(x => x.InactiveSyncDays); 
        }
    }
}
