/*
 * Keeps alert labels, each a name, a color and a user-defined flag, in the database and offers
 * static helpers around them. Default labels are read from the AlertLabel.json config file,
 * attributed to a super admin and bulk-saved. LoadAlertLabelEnums then reads the non-user-defined
 * rows back and registers each as a common enum entry, so it only sees defaults already saved.
 * Lookups and writes catch their own exceptions, log them and return null or false. New ids come
 * from a counter kept in the cache.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertLabel
    {
        public virtual long id { get; set; }
        public virtual string name { get; set; }
        public virtual String color { get; set; }
        public virtual bool userDefined { get; set; }
        public virtual long addedBy { get; set; }
        public virtual DateTime createdDate { get; set; }
        public virtual DateTime modifiedDate { get; set; }


        public static void SaveDefaultAlertLabels(long superAdminId)
        {
            ExceptionUtil.Try(() =>
            {
                var defaultLabels = Plugin.Office365.ReadConfigFile<List<AlertLabel>>("AlertLabel.json");
                defaultLabels.ForEach((item) =>
                {
                    // Every label from the file is attributed to the given account, overwriting
                    // any addedBy the file carries.
                    item.addedBy = superAdminId;
                });

                DBService.BulkSaveOrUpdate(defaultLabels);
            });
        }

        public static void LoadAlertLabelEnums()
        {
            Log.Info("Adding Default Alert Labels as enums");

            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("userDefined", false));

            var alertLabels = DBService.FetchDatabaseItems<AlertLabel>(conjunction);
            foreach (var item in alertLabels)
            {
                EnumConfig enumItem = new EnumConfig();
                // The label name fills value, name and display name alike, so a label "Critical"
                // becomes an entry reading "Critical" three times, plus its color.
                enumItem.value = item.name;
                enumItem.name = item.name;
                enumItem.displayName = item.name;
                enumItem.color = item.color;
                CommonEnums.Add(nameof(AlertLabel), enumItem);
            }
        }


        public static void DeleteDefaultLabels()
        {
            // This is a raw condition, so it names the column user_defined rather than the
            // property userDefined.
            DBService.DeleteTableData(typeof(AlertLabel), "user_defined=false");
        }


        public static List<AlertLabel> GetAlertLabels(string searchStr = null)
        {
            List<AlertLabel> alertLabels = null;
            try
            {
                // A null search string passes a null criterion; otherwise the match is
                // case-insensitive on any substring, e.g. "crit" becomes "%crit%" and matches
                // "Critical". If the query throws, null is returned, not an empty list.
                AbstractCriterion aCriterion = searchStr != null ? Restrictions.InsensitiveLike("name", "%" + searchStr + "%") : null;
                alertLabels = DBService.FetchDatabaseItems<AlertLabel>(aCriterion).ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception in retrieving Alert Label");
            }
            return alertLabels;
        }


        public static AlertLabel GetAlertLabel(string name)
        {
            try
            {
                return DBService.FetchDatabaseItems<AlertLabel>(Restrictions.Eq("name", name)).FirstOrDefault();
            }
            catch(Exception ex)
            {
                Log.Exception(ex, "");
                return null;
            }
        }


        public static AlertLabel GetAlertLabel(long id)
        {
            try
            {
                return DBService.FetchDatabaseItems<AlertLabel>(Restrictions.Eq("id", id)).FirstOrDefault();
            }
            catch(Exception ex)
            {
                Log.Exception(ex, "");
                return null;
            }
        }



        public static bool AddNew(long createdBy, AlertLabel alertLabel)
        {
            bool isAltered = false;
            try
            {
                // The cache holds the last id handed out and ids start at 100, so a cached value
                // below 100 (say 0) gives 100 and a cached 105 gives 106.
                long nextId = CacheManager.Get<long>("AlertPolicyLabelId");

                alertLabel.id = nextId >= 100 ? nextId + 1 : 100;
                isAltered = DBService.Insert(alertLabel);

                // The counter moves on only after Insert returns, so an insert that throws leaves
                // it unchanged, while one returning false still advances it; if the audit call
                // then throws, the insert's result is still returned.
                CacheManager.Put("AlertPolicyLabelId", alertLabel.id, true);

                AccountAuditTracker.AddAccountAuditTrack(createdBy,
                    ModulesEnum.Reports,
                    SubModulesEnum.AlertLabel,
                    ActionName.Add,
                    targetName: alertLabel.name,
                    targetId: alertLabel.color,
                    detail: alertLabel);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception in retrieving Alert Label");
            }

            return isAltered;
        }

        public static bool Update(long createdBy, AlertLabel alertLabel)
        {
            bool isAltered = false;
            try
            {
                // A null label returns false with no database call or audit entry; otherwise the
                // audit entry is written whatever Update returned.
                if (alertLabel != null)
                {
                    isAltered = DBService.Update(alertLabel);
                    AccountAuditTracker.AddAccountAuditTrack(createdBy,
                      ModulesEnum.Reports,
                      SubModulesEnum.AlertLabel,
                      ActionName.Update,
                      targetName: alertLabel.name,
                      targetId: alertLabel.color,
                      detail: alertLabel);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception in updating Alert Label");
            }
            return isAltered;
        }

   
    }

    /// <summary>
    /// Only id, name, color and userDefined are mapped; addedBy, createdDate and modifiedDate are
    /// not persisted through this mapping.
    /// </summary>
    public class AlertLabelMap : ClassMapping<AlertLabel>
    {
        public AlertLabelMap()
        {
            Id(x => x.id);
            Property(x => x.name);
            Property(x => x.color);
            Property(x => x.userDefined);
        }
    }
}
