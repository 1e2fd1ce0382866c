/*
 * Builds NHibernate restriction sets for querying stored drive items, file permissions and
 * permission users, chosen by the type name passed to Get. The caller fills the properties the
 * chosen type needs before calling: drive and driveItemsId or driveItem for items, drive and
 * driveItemsId for permissions, and filePermissionCollection for permission users.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using NHibernate.Criterion;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{
    //Class for criteria to query from spod tables. Not thread safe due to public settable variables and lack of getter functions for variables.
    public class SpodCriteria
    {
        public DriveCollection drive { get; set; }

        public DriveItem driveItem { get; set; }

        public List<string> driveItemsId { get; set; }

        public FilePermissionCollection filePermissionCollection { get; set; }

        public FilePermissionUser filePermissionUser { get; set; }

        /// <summary>
        /// A type name not handled below yields an empty conjunction, which places no restriction
        /// at all.
        /// </summary>
        public Conjunction Get<T>(bool getBulk = true, bool includeDeleted = true) where T : class
        {
            Conjunction con = Restrictions.Conjunction();

            switch (typeof(T).Name)
            {
                case "DriveItem":
                    con.Add(Restrictions.Eq("tenantIdPk", drive.tenantId));
                    con.Add(Restrictions.Eq("siteIdPk", drive.siteId));
                    con.Add(Restrictions.Eq("driveIdPk", drive.driveId));
                    // With getBulk the ids come from driveItemsId; otherwise driveItem must be
                    // set.
                    if (getBulk)
                        con.Add(Restrictions.In("id", driveItemsId));
                    else
                        con.Add(Restrictions.Eq("id", driveItem.id));
                    break;

                case "FilePermissionCollection":
                    con.Add(Restrictions.Eq("tenantIdPk", drive.tenantId));
                    con.Add(Restrictions.Eq("siteIdPk", drive.siteId));
                    con.Add(Restrictions.Eq("driveIdPk", drive.driveId));

                    // driveItemsId must not be null here; a single id uses equality, more ids use
                    // an IN list.
                    if (driveItemsId.Count() == 1)
                        con.Add(Restrictions.Eq("fileIdPk", driveItemsId[0]));
                    else
                        con.Add(Restrictions.In("fileIdPk", driveItemsId));

                    // includeDeleted is only read for this type; false drops rows marked deleted.
                    if (!includeDeleted)
                        con.Add(Restrictions.Eq("isDeleted", false));

                    break;

                case "FilePermissionUser":
                    con.Add(Restrictions.Eq("tenantIdPk", filePermissionCollection.tenantIdPk));
                    con.Add(Restrictions.Eq("siteIdPk", filePermissionCollection.siteIdPk));
                    con.Add(Restrictions.Eq("driveIdPk", filePermissionCollection.driveIdPk));
                    con.Add(Restrictions.Eq("fileIdPk", filePermissionCollection.fileIdPk));
                    // Users are matched to their permission through the permission collection's
                    // own id.
                    con.Add(Restrictions.Eq("permissionIdPk", filePermissionCollection.id));
                    break;

                default:
                    break;
            }

            return con;
        }
    }
}
