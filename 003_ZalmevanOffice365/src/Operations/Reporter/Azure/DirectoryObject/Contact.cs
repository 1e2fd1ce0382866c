/*
 * Maps a Graph contact, received as a key-value dictionary, onto a persisted directory-object row,
 * and handles contacts that a delta query reports as removed. The constructor copies fields, using
 * only the first address and the first phone entry, and logs bad input instead of throwing.
 * UpdateDeletedContactInfo walks the delta pages and marks every directory link touching a removed
 * contact as deleted. It hands each such link to AzureSync.HandleDirectoryLink, then recounts
 * membership for the affected source groups in one call. ContactMap binds the entity to its table
 * with a key of partition, tenant and object id, the same triple used by Equals and GetHashCode.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Constants;
using System.Linq.Expressions;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class Contact : DirectoryObject, IPartitionRecord
    {
        public virtual long partitionId { get; set; }
        public virtual String city { get; set; }
        public virtual String companyName { get; set; }
        public virtual String country { get; set; }
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual String department { get; set; }
        public virtual Boolean dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual String facsimileTelephoneNumber { get; set; }
        public virtual String givenName { get; set; }
        public virtual String jobTitle { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual String mail { get; set; }
        public virtual String mailNickname { get; set; }
        public virtual String mobile { get; set; }

        public virtual String physicalDeliveryOfficeName { get; set; }
        public virtual String postalCode { get; set; }
        public virtual String proxyAddresses { get; set; }
        public virtual String sipProxyAddress { get; set; }
        public virtual String state { get; set; }
        public virtual String streetAddress { get; set; }
        public virtual String surname { get; set; }
        public virtual String telephoneNumber { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        public virtual string onPremisesProvisioningErrors { get; set; }
        public virtual string serviceProvisioningErrors { get; set; }

        public Contact()
        {
        }

        /// <summary>
        /// Reading a key that is absent from the dictionary throws KeyNotFoundException, which the
        /// catch logs; fields already assigned stay set and later ones keep their defaults.
        /// partitionId is not set here and stays 0.
        /// </summary>
        public Contact(int tenantId, Dictionary<String, object> ContactObject)
        {
            try
            {
                this.tenantId = tenantId;
                objectType = DirectoryObjectType.Contact.id;
                // A missing or non-Guid id throws here, before any other field is copied.
                id = new Guid(ContactObject["id"].ToString());
                displayName = ContactObject["displayName"]?.ToString();
                companyName = ContactObject["companyName"]?.ToString();
                department = ContactObject["department"]?.ToString(); // department
                givenName = ContactObject["givenName"]?.ToString();
                jobTitle = ContactObject["jobTitle"]?.ToString();
                mail = ContactObject["mail"]?.ToString();
                mailNickname = ContactObject["mailNickname"]?.ToString();
                surname = ContactObject["surname"]?.ToString();
                // addresses is turned back into text and parsed as a list of string dictionaries;
                // only the first entry fills the address fields, and a null or empty list leaves
                // them null.
                var addresses = ContactObject["addresses"] == null ? null : JsonConvert.DeserializeObject<List<Dictionary<String, String>>>(ContactObject["addresses"].ToString());
                var address = addresses?.FirstOrDefault();
                if (address != null)
                {
                    city = address["city"]?.ToString();
                    country = address["countryOrRegion"]?.ToString();
                    state = address["state"]?.ToString();
                    streetAddress = address["street"]?.ToString();
                    physicalDeliveryOfficeName = address["officeLocation"]?.ToString();
                    postalCode = address["postalCode"]?.ToString();
                }

                proxyAddresses = ContactObject["proxyAddresses"]?.ToString();
                // Each as-cast keeps the current default when the value is null or is not already
                // a boxed DateTime or Boolean, for example a date still held as a string.
                deletionTimestamp = ContactObject["deletedDateTime"] as DateTime? ?? deletionTimestamp;
                dirSyncEnabled = ContactObject["onPremisesSyncEnabled"] as Boolean? ?? dirSyncEnabled;
                lastDirSyncTime = ContactObject["onPremisesLastSyncDateTime"] as DateTime? ?? lastDirSyncTime;
                // imAddresses is checked with ContainsKey, so its absence does not end parsing the
                // way a missing key elsewhere would.
                if (ContactObject.ContainsKey("imAddresses"))
                    sipProxyAddress = ContactObject["imAddresses"]?.ToString();
                var phones = JsonConvert.DeserializeObject<List<Dictionary<String, String>>>(ContactObject["phones"]?.ToString());
                var phone = phones?.FirstOrDefault();
                // All three phone fields take the number of the first phone entry.
                if (phone != null)
                {
                    facsimileTelephoneNumber = phone["number"]?.ToString();
                    mobile = phone["number"]?.ToString();
                    telephoneNumber = phone["number"]?.ToString();
                }

                // Provisioning errors are stored as JSON text in columns mapped with length 4001.
                this.onPremisesProvisioningErrors = ContactObject["onPremisesProvisioningErrors"]?.ToJsonString();
                this.serviceProvisioningErrors = ContactObject["serviceProvisioningErrors"]?.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns true once any removed contact with a parseable Guid id is seen, even if it has
        /// no links. Returns false when none is found, or when an exception is caught and logged;
        /// in that case group counts are not recomputed.
        /// </summary>
        public static bool UpdateDeletedContactInfo(int tenantId, String objectType)
        {
            try
            {
                var result = false;
                // A set, so a group linked to several removed contacts is recounted only once.
                var groupIdsToUpdateOwnerMemberCount = new HashSet<Guid>();
                var contactsDeltaGroups = MSGraphdataRetriever.GetMsGraphData<Dictionary<String, dynamic>>(tenantId, objectType, true);
                foreach (var contactsDeltaGroup in contactsDeltaGroups)
                {
                    // Only entries carrying the "@removed" key count as deletions; null entries
                    // fail the null-conditional test and are skipped.
                    var deletedContacts = contactsDeltaGroup.value.Where(contactsData => contactsData?.ContainsKey("@removed") ?? false);

                    foreach (var deletedContact in deletedContacts)
                    {
                        if (deletedContact == null) continue;
                        if (!deletedContact.TryGetValue("id", out var deletedContactId) || deletedContactId == null)
                        {
                            Log.Warn("Deleted contact received without id");
                            continue;
                        }

                        if (!Guid.TryParse(deletedContactId.ToString(), out Guid contactGuid))
                        {
                            Log.Warn($"Invalid contact id format: {deletedContactId}");
                            continue;
                        }
                        result = true;
                        // Matches links in this tenant that have the contact on either end, as
                        // source or as target.
                        var condition = Restrictions.And(Restrictions.Eq("tenantId", tenantId),
                                Restrictions.Or(Restrictions.Eq(nameof(DirectoryLink.targetObjectId), contactGuid),
                                                Restrictions.Eq(nameof(DirectoryLink.sourceObjectId), contactGuid)));

                        var directoryLinks = DBService.FetchDatabaseItems<DirectoryLink>(condition);
                        foreach (var directoryLink in directoryLinks)
                        {
                            // The flag is set before HandleDirectoryLink, so the handler receives
                            // the link already marked deleted.
                            directoryLink.aad_isDeleted = true;
                            AzureSync.HandleDirectoryLink(directoryLink, false);
                            // Only links whose source is a group feed the recount, and they
                            // contribute that source object id.
                            if (directoryLink.sourceObjectType == DirectoryObjectType.Group.id)
                                groupIdsToUpdateOwnerMemberCount.Add(directoryLink.sourceObjectId);
                        }
                    }

                }
                // Runs once after all pages, with the collected set, which may be empty.
                Group.UpdateMembershipTypeCounts(tenantId, groupIdsToUpdateOwnerMemberCount);

                return result;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Compares partition, tenant and object id, the composite key in ContactMap; a null
        /// argument fails the partition comparison, so the result is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = (Contact)obj;
            if (item?.partitionId == this.partitionId && item?.tenantId == this.tenantId && item?.objectId == this.objectId)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Joins the key values with a separator, so partition 5 and tenant 12 give "5|12|"
            // followed by the object id text; the hash therefore agrees with Equals.
            var uniqueKey = String.Join("|",
                new List<object>
                {
                    this.partitionId,
                    this.tenantId,
                    this.objectId
                }
            );
            return uniqueKey.GetHashCode();
        }


        public virtual String GetTableName() => ContactMap.tableName;
    }

    public class ContactMap : ClassMapping<Contact>
    {
        /// <summary>
        /// Computed once when the mapping type is initialized, and returned by
        /// Contact.GetTableName.
        /// </summary>
        public static String tableName = DirectoryObject.GetTableName(typeof(Contact));
        public ContactMap()
        {

            Table(DirectoryObject.GetTableName(typeof(Contact)));
            // The composite key must stay in step with Equals and GetHashCode, which NHibernate
            // relies on to identify composite-key entities.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });


            this.Property(x => x.city);
            this.Property(x => x.companyName);
            this.Property(x => x.country);
            this.Property(x => x.deletionTimestamp);
            this.Property(x => x.department);
            this.Property(x => x.dirSyncEnabled);
            this.Property(x => x.displayName);
            this.Property(x => x.facsimileTelephoneNumber);
            this.Property(x => x.givenName);
            this.Property(x => x.jobTitle);
            this.Property(x => x.lastDirSyncTime);
            this.Property(x => x.mail);
            this.Property(x => x.mailNickname);
            this.Property(x => x.mobile);
            this.Property(x => x.objectType);
            this.Property(x => x.physicalDeliveryOfficeName);
            this.Property(x => x.postalCode);
            // Columns that hold joined address text or JSON get length 4001.
            this.Property(x => x.proxyAddresses, mapping => { mapping.Length(4001); });
            this.Property(x => x.sipProxyAddress);
            this.Property(x => x.state);
            this.Property(x => x.streetAddress);
            this.Property(x => x.surname);
            this.Property(x => x.telephoneNumber);
            this.Property(x => x.onPremisesProvisioningErrors, mapping => { mapping.Length(4001); });
            this.Property(x => x.serviceProvisioningErrors, mapping => { mapping.Length(4001); });
            // aad_isDeleted and aad_isSoftDeleted come from the base class; the constructor does
            // not set them.
            this.Property(x => x.aad_isDeleted);
            this.Property(x => x.aad_isSoftDeleted);
            // The four relationship counts are ints that the constructor never fills, so they stay
            // 0 unless assigned afterwards.
            this.Property(x => x.manager);
            this.Property(x => x.directReports);
            this.Property(x => x.memberOf);
            this.Property(x => x.members);

        }
    }
}
