/*
 * Rebuilds the stored table of organizational-unit-to-GPO link rows for one domain tenant by
 * walking its Active Directory tree. UpdateOUgpoLink deletes the tenant's existing rows, binds to
 * the domain, and hands the root entry to ProcessContainer. ProcessContainer recurses depth-first
 * through child OUs and domainDNS containers. At each container it inserts rows for the GPOs
 * linked there, as parsed from gPLink by GetDirectGPOs, and for links inherited from ancestors.
 * Inherited links are filtered by block inheritance and link state, and the matching ADOUList row
 * gets an inherited count. Each child receives the surviving inherited list plus this container's
 * direct links.
 */
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using static Zalmevan.ActiveDirectory.Constants.ADCommonFunctions;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class ADOuGpoLinks : ADDirectoryObject
    {
        public virtual int Id { get; set; }
        public virtual string AdsPath { get; set; }
        public virtual string OU { get; set; }
        public virtual string OUParent { get; set; }
        public virtual string OUName { get; set; }
        public virtual Guid ParentId { get; set; }
        public virtual string schemaClassName { get; set; }
        public virtual string gPLink { get; set; }
        public virtual int gPOptions { get; set; }
        public virtual string displayName { get; set; }
        public virtual bool enforced { get; set; }
        public virtual bool linkEnabled { get; set; }
        public virtual Guid gpoObjectGiud { get; set; }
        public virtual int versionNumber { get; set; }
        public virtual int flags { get; set; }
        public virtual string gPCFileSysPath { get; set; }
        public virtual string objectCategory { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual DateTime? whenCreated { get; set; }
        public virtual bool inheritedStatus { get; set; }
        public virtual string Location { get; set; }


        public static void UpdateOUgpoLink(int domainid)
        {
            ADDomains domain = Zalmevan.ProductCore.Essentials.Caching.TableCache.Get<ADDomains>(domainid.ToString()).DeepCopy();
            try
            {
                // All rows for this tenant are removed first so a rerun does not duplicate them;
                // if the walk later throws, the table stays partially rebuilt.
                var condition = $"TenantId={domainid}";
                Zalmevan.ProductCore.Persistence.DBService.DeleteTableData(typeof(ADOuGpoLinks), condition);
                List<ADOuGpoLinks> inheritedGpos = new List<ADOuGpoLinks>();
                // The entry is bound with the decrypted stored password and stays open for the
                // whole recursive walk.
                using (DirectoryEntry des = ActiveDirectory.Constants.ADCommonFunctions.directoryEntry(domain.DomainName, domain.UserName, SecurityHelper.Decrypt(domain.PassWord), null))
                {
                    // The walk starts at the domain root with an empty inherited list.
                    ProcessContainer(des, inheritedGpos, domain);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Inserts direct and inherited link rows for one container, then recurses into its
        /// immediate OU or domainDNS children. It passes down a new list, so the caller's list
        /// stays unchanged for sibling containers.
        /// </summary>
        public static void ProcessContainer(DirectoryEntry container, List<ADOuGpoLinks> inheritedGPOs, ADDomains domain)
        {
            string ouname = container.Properties["name"].Value.ToString();
            // Entries 0 and 1 of the returned array become the OU and OUParent fields of every row
            // written for this container.
            var path = (string[])ActiveDirectory.Constants.ADCommonFunctions.PrepereOUwithADSPathHelp(container.Path.ToString(), domain.DistinguishedName);

            // The container's GUID tags every row written here and locates its ADOUList record.
            Guid objetGuid = new Guid((byte[])container.Properties[ActiveDirectory.Constants.ADCommonFunctions.oguidAttri][0]);
            List<ADOuGpoLinks> directLinks = GetDirectGPOs(container, domain);
            // FirstOrDefault yields null when no ADOUList row matches this tenant and GUID.
            ADOUList adouList = Zalmevan.ProductCore.Persistence.DBService.GetSession(false).CreateCriteria<ADOUList>()
                .Add(Restrictions.And(Restrictions.Eq(ActiveDirectory.Constants.ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ActiveDirectory.Constants.ADCommonFunctions.oguidAttri, objetGuid)))
                .List<ADOUList>().FirstOrDefault();

            var gpoOptionHere = 0;
            var gpopoptionValue = 2;
            try
            {
                // When gPOptions is absent the indexing throws, so gpoOptionHere stays 0; a value
                // of 1 is treated below as blocking inheritance.
                gpoOptionHere = (int)container?.Properties["gPOptions"][0];
            }
            catch (Exception)
            {
                gpopoptionValue = 2;
            }

            if (directLinks.Count > 0)
            {
                foreach (var adouGpoLinks in directLinks)
                {
                    adouGpoLinks.OU = path[0];
                    adouGpoLinks.OUParent = path[1];
                    adouGpoLinks.AdsPath = container.Path.ToString();
                    adouGpoLinks.OUName = container.Properties["name"][0].ToString();
                    adouGpoLinks.schemaClassName = container.SchemaClassName.ToString();
                    adouGpoLinks.gPOptions = gpoOptionHere;
                    adouGpoLinks.inheritedStatus = false;
                    ProductCore.Persistence.DBService.Insert(adouGpoLinks, false);
                }

                
            }

            // The parent's links plus this container's direct links form the list passed to
            // children; removals below only affect this copy.
            var currentInheritedLinks = new List<ADOuGpoLinks>(inheritedGPOs);
            currentInheritedLinks.AddRange(directLinks);
            int inheritedgpo = 0;
            if (inheritedGPOs.Count > 0)
            {


                // The loop runs over the parent's list, not the copy, so removing from the copy
                // inside the loop is allowed.
                foreach (var inheriedgpo in inheritedGPOs)
                {
                    // With inheritance blocked, only enforced links get through: a non-enforced
                    // parent link is neither stored here nor passed further down.
                    if (gpoOptionHere == 1 && inheriedgpo.enforced == false)
                    {
                        currentInheritedLinks.Remove(inheriedgpo);
                        continue;
                    }

                    // Disabled links are dropped here and for all descendants, even if enforced.
                    if (inheriedgpo.linkEnabled != true)
                    {
                        currentInheritedLinks.Remove(inheriedgpo);
                        continue;
                    }


                    inheritedgpo++;
                    inheriedgpo.inheritedStatus = true;
                    // These fields are overwritten on the same instance the parent holds, while
                    // Location keeps the name of the container where the link was defined.
                    inheriedgpo.ObjectGuid = objetGuid;
                    inheriedgpo.OU = path[0];
                    inheriedgpo.OUParent = path[1];
                    inheriedgpo.OUName = container.Properties["name"][0].ToString();
                    inheriedgpo.schemaClassName = container.SchemaClassName.ToString();
                    inheriedgpo.gPOptions = gpoOptionHere;
                    inheriedgpo.AdsPath = container.Path.ToString();

                    ProductCore.Persistence.DBService.Insert(inheriedgpo, false);

                }

                // The count is only updated when the parent passed links; the root's ADOUList row
                // is never updated here.
                adouList.inheritedGPOs = inheritedgpo;
                ProductCore.Persistence.DBService.Update(adouList, true);


            }

            using (DirectorySearcher searcher = new DirectorySearcher(container))
            {
                // OneLevel scope with this filter returns only direct child OUs and domainDNS
                // objects, so recursion depth follows OU nesting.
                searcher.Filter = "(|(objectClass=organizationalUnit)(objectClass=domainDNS))";
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.PropertiesToLoad.Add("name");

                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        using (DirectoryEntry childContainer = result.GetDirectoryEntry())
                        {
                            // The path check skips an entry equal to the container itself, which
                            // prevents endless recursion.
                            if (childContainer.Path != container.Path)
                            {
                                ProcessContainer(childContainer, currentInheritedLinks, domain);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Parses the container's gPLink attribute into one unsaved row per linked GPO, copying
        /// selected attributes from each bound GPO object. Returns an empty list when gPLink is
        /// absent.
        /// </summary>
        public static List<ADOuGpoLinks> GetDirectGPOs(DirectoryEntry container, ADDomains domain)

        {
            List<ADOuGpoLinks> links = new List<ADOuGpoLinks>();


            Guid objetGuid = new Guid((byte[])container.Properties[ActiveDirectory.Constants.ADCommonFunctions.oguidAttri][0]);
            string domainName;
            try
            {
                // If the domain name cannot be derived from the container path, the domain's
                // distinguished name is used instead.
                domainName = ActiveDirectory.Constants.ADCommonFunctions.getDomainNameUsingADSPath(container.Path);
            }
            catch
            {
                domainName = domain.DistinguishedName;
            }

            if (container.Properties.Contains("gPLink"))
            {
                var gPLink = container.Properties["gPLink"].Value.ToString();
                var gPLinkArray = gPLink.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var linkEntry in gPLinkArray)
                {
                    if (linkEntry.Contains(";"))
                    {
                        var gpoPath = linkEntry.Split(';');

                        var gpoDistinguishedName = gpoPath[0];
                        var isEnabled = gpoPath[1] == "0";
                        // A non-numeric option throws out of the whole walk and is logged by
                        // UpdateOUgpoLink.
                        var linkProperty = int.Parse(gpoPath[1]);

                        // The link's path is rebuilt with the resolved domain name before binding
                        // to the GPO object.
                        var newGpoDistinguishedname = ActiveDirectory.Constants.ADCommonFunctions.ModifyLdapPath(gpoDistinguishedName, domainName);
                        using (var singleGPOs = ActiveDirectory.Constants.ADCommonFunctions.rootEntry(domain, newGpoDistinguishedname, null))
                        {
                            // The row ties the linking container's GUID to the GUID of the bound
                            // GPO entry.
                            ADOuGpoLinks gpoLink = new ADOuGpoLinks() { TenantId = domain.id, ObjectGuid = objetGuid, gpoObjectGiud = singleGPOs.Guid };
                            string[] gpoproperties = { "displayName", "versionNumber", "flags", "gPCFileSysPath", "objectCategory", "whenChanged", "whenCreated" };


                            foreach (var singleGPOProperty in gpoproperties)
                            {
                                if (singleGPOs.Properties.Contains(singleGPOProperty))
                                {
                                    // Reflection requires each attribute name in gpoproperties to
                                    // match a property name of this class exactly, including case.
                                    var gposlinkproperty = gpoLink.GetType().GetProperty(singleGPOProperty);
                                    gposlinkproperty.SetValue(gpoLink, singleGPOs.Properties[singleGPOProperty][0]);

                                }
                                else
                                {
                                    var gposlinkproperty = gpoLink.GetType().GetProperty(singleGPOProperty);
                                    gposlinkproperty.SetValue(gpoLink, null);

                                }
                            }

                            // 0 - link Enabled, not enforced
                            // 1 - Link disabled, not enforced
                            // 2 - link Enabled, enforced
                            // 3 - Link disabled, enforced


                            if (linkProperty == 0 || linkProperty == 2)
                                gpoLink.linkEnabled = true;
                            // Option 3, for example, sets enforced but leaves linkEnabled false,
                            // so descendants drop it as disabled.
                            if (linkProperty == 2 || linkProperty == 3)
                                gpoLink.enforced = true;


                            // The path as written in gPLink is stored, not the rebuilt one used
                            // for binding.
                            gpoLink.gPLink = gpoDistinguishedName;
                            gpoLink.Location = container.Properties["name"][0].ToString();
                            links.Add(gpoLink);



                        }


                    }
                }
            }

            return links;

        }

    }
}
