/*
 * Stores Secure Score control results for each tenant and report date, and expands a tenant's
 * serialized control list into one row per control. UpdateControlScores reads the JSON held in a
 * TenantSecureScores record and stamps each control with that record's tenant and date. It then
 * copies control-specific settings into a few shared columns and fills in max score and
 * percentage. Every control is saved in one transaction while scores are summed per category. The
 * mapping class keys rows on tenant, report date and reference id, the same three values that
 * Equals and GetHashCode compare, so identity in memory and in the table agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using Zalmevan.Common;
namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// One row per control. Typed fields such as on, NotScored, passwordHistoryCount or UserCnt can
    /// be filled from JSON but are not mapped, so their values are kept only through the shared
    /// count, total, boolData1, boolData2 and dateData1 columns.
    /// </summary>
    public class TenantSecureScoresControlScores : UsageReport
    {
        public virtual string referenceId { get; set; }
        public virtual double score { get; set; }
        public virtual double maxScore { get; set; }
        public virtual string t_controlDetails { get; set; }
        /// <summary>
        /// Not mapped; only the string t_controlDetails is persisted.
        /// </summary>
        public virtual object controlDetails { get; set; }
        public virtual double scorePercent { get; set; }
        /// <summary>
        /// Shared columns: UpdateControlScores writes whichever of several control-specific numbers
        /// is present into count and total, so their meaning depends on the control.
        /// </summary>
        public virtual int? count { get; set; }
        public virtual int? total { get; set; }
        public virtual DateTime? dateData1 { get; set; }
        /// <summary>
        /// Holds one of on, the negation of NotScored, allowedSimplePassword, adopted or required,
        /// depending on which the control carries; boolData2 holds IntuneOn.
        /// </summary>
        public virtual bool? boolData1 { get; set; }
        public virtual bool? boolData2 { get; set; }
        public virtual string controlCategory { get; set; }
        /// <summary>
        /// Not mapped itself; UpdateControlScores copies it into referenceId, which is part of the
        /// key.
        /// </summary>
        public virtual string controlName { get; set; }
        public virtual string description { get; set; }
        public virtual bool IsEnforced { get; set; }
        public virtual string implementationStatus { get; set; }
        public virtual bool IsApplicable { get; set; }
        public virtual string controlState { get; set; }
        public virtual DateTime lastSynced { get; set; }
        public virtual double? scoreInPercentage { get; set; }
        public virtual string State { get; set; }
        public virtual bool? on { get; set; }
        public virtual bool? NotScored { get; set; }
        public virtual bool? allowedSimplePassword { get; set; }
        public virtual bool? adopted { get; set; }
        public virtual bool? IntuneOn { get; set; }
        public virtual bool? required { get; set; }
        public virtual int? passwordHistoryCount { get; set; }
        public virtual int? passwordTimeout { get; set; }
        public virtual int? maxPasswordAttempts { get; set; }
        public virtual int? minPasswordLength { get; set; }
        public virtual int? charSetsRequired { get; set; }
        public virtual int? expiry { get; set; }
        public virtual DateTime? Reviewed { get; set; }
        public virtual int? UserCnt { get; set; }
        public virtual int? AgentCnt { get; set; }
        public virtual int? UserCnt3DES { get; set; }
        public virtual int? AgentCnt3DES { get; set; }
        /// <summary>
        /// Equal only when the other object is exactly this type, so a subclass never matches, and
        /// tenantId, reportDate and referenceId all match; any exception is logged and treated as
        /// not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                if (obj == null || obj.GetType() != typeof(TenantSecureScoresControlScores)) return false;
                var compare = ((TenantSecureScoresControlScores)obj);
                var newObj = compare?.tenantId == tenantId && compare?.reportDate == reportDate && compare?.referenceId == referenceId;

                if (newObj) return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }
        /// <summary>
        /// Hashes the three key values joined with a pipe, so tenant 5, a date and control X hash
        /// the string "5|&lt;date text&gt;|X"; objects equal under Equals therefore hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            List<object> objectList = new List<object>
              {
                  tenantId,reportDate,referenceId
              };

            return string.Join("|", objectList).GetHashCode();
        }
        /// <summary>
        /// Returns the summed scores under the keys DataScore, DeviceScore, IdentityScore and
        /// AppsScore. A control that throws is logged and skipped without stopping the loop or the
        /// commit. A failure while deserializing, opening the session or committing is logged and
        /// returns whatever the dictionary holds by then, which is empty unless the failure came at
        /// commit. An empty control list still yields four zero totals.
        /// </summary>
        public static Dictionary<string, double> UpdateControlScores(int tenantId, TenantSecureScores tenantSecureScores)
        {
            Dictionary<string, double> controlCateryDict = new Dictionary<string, double>();
            try
            {
                double dataScore = 0;
                double deviceScore = 0;
                double identityScore = 0;
                double appsScore = 0;
                // The parent record carries all controls as one JSON array in t_controlScores;
                // each element becomes a separate entity.
                System.Collections.Generic.List<TenantSecureScoresControlScores> tenantSecureScoresControlScores = tenantSecureScores.t_controlScores.DeserializeFromJson<System.Collections.Generic.List<TenantSecureScoresControlScores>>();

                // One session and one transaction cover every control, so the rows are written
                // together at Commit.
                using (var session = DBService.GetSession())
                using (var session_trans = session.BeginTransaction())
                {
                    foreach (var cont in tenantSecureScoresControlScores)
                        try
                        {
                            // Category totals use exact, case-sensitive matches, and any other
                            // category is not summed. They are added before the later steps that
                            // can throw, so a control that fails afterwards still counts toward
                            // its total.
                            if (cont.controlCategory == "Data") { dataScore += cont.score; }
                            if (cont.controlCategory == "Device") { deviceScore += cont.score; }
                            if (cont.controlCategory == "Identity") { identityScore += cont.score; }
                            if (cont.controlCategory == "Apps") { appsScore += cont.score; }
                            System.Collections.Generic.Dictionary<string, object> objecttest = new System.Collections.Generic.Dictionary<string, object>();

                            // Key fields come from the parent record, not from the control JSON.
                            cont.tenantId = tenantSecureScores.tenantId;
                            cont.reportDate = tenantSecureScores.reportDate;

                            // Round-trips the control through JSON into a name-to-value dictionary
                            // so each optional field can be tested by name and checked for
                            // presence.
                            objecttest = cont.ToJsonString().DeserializeFromJson<System.Collections.Generic.Dictionary<string, object>>();

                            if (objecttest.ContainsKey("count") && objecttest["count"] != null) cont.count = Convert.ToInt32(objecttest["count"]);
                            if (objecttest.ContainsKey("total") && objecttest["total"] != null) cont.total = Convert.ToInt32(objecttest["total"]);
                            if (objecttest.ContainsKey("description") && objecttest["description"] != null) cont.description = objecttest["description"].ToString();
                            if (objecttest.ContainsKey("controlCategory") && objecttest["controlCategory"] != null) cont.controlCategory = objecttest["controlCategory"].ToString();
                            if (objecttest.ContainsKey("controlName") && objecttest["controlName"] != null) cont.controlName = objecttest["controlName"].ToString();
                            // boolData1 is assigned by several checks in this order. When more
                            // than one of these keys has a value, the last one wins, and NotScored
                            // is stored inverted.
                            if (objecttest.ContainsKey("on") && objecttest["on"] != null) cont.boolData1 = Convert.ToBoolean(objecttest["on"]);
                            if (objecttest.ContainsKey("NotScored") && objecttest["NotScored"] != null) cont.boolData1 = !Convert.ToBoolean(objecttest["NotScored"]);
                            if (objecttest.ContainsKey("allowedSimplePassword") && objecttest["allowedSimplePassword"] != null) cont.boolData1 = Convert.ToBoolean(objecttest["allowedSimplePassword"]);
                            if (objecttest.ContainsKey("adopted") && objecttest["adopted"] != null) cont.boolData1 = Convert.ToBoolean(objecttest["adopted"]);
                            if (objecttest.ContainsKey("IntuneOn") && objecttest["IntuneOn"] != null) cont.boolData2 = Convert.ToBoolean(objecttest["IntuneOn"]);
                            if (objecttest.ContainsKey("required") && objecttest["required"] != null) cont.boolData1 = Convert.ToBoolean(objecttest["required"]);
                            // Count is overwritten in the same way, and the UserCnt and 3DES pairs
                            // below can overwrite count and total again.
                            if (objecttest.ContainsKey("passwordHistoryCount") && objecttest["passwordHistoryCount"] != null) cont.count = Convert.ToInt32(objecttest["passwordHistoryCount"]);
                            if (objecttest.ContainsKey("passwordTimeout") && objecttest["passwordTimeout"] != null) cont.count = Convert.ToInt32(objecttest["passwordTimeout"]);
                            if (objecttest.ContainsKey("maxPasswordAttempts") && objecttest["maxPasswordAttempts"] != null) cont.count = Convert.ToInt32(objecttest["maxPasswordAttempts"]);
                            if (objecttest.ContainsKey("minPasswordLength") && objecttest["minPasswordLength"] != null) cont.count = Convert.ToInt32(objecttest["minPasswordLength"]);
                            if (objecttest.ContainsKey("charSetsRequired") && objecttest["charSetsRequired"] != null) cont.count = Convert.ToInt32(objecttest["charSetsRequired"]);
                            if (objecttest.ContainsKey("expiry") && objecttest["expiry"] != null) cont.count = Convert.ToInt32(objecttest["expiry"]);
                            if (objecttest.ContainsKey("Reviewed") && objecttest["Reviewed"] != null) cont.dateData1 = DateTime.Parse(objecttest["Reviewed"].ToString());

                            // Both keys must be present before either is read; a null value leaves
                            // the earlier count or total in place.
                            if (objecttest.ContainsKey("UserCnt") && objecttest.ContainsKey("AgentCnt"))
                            {
                                if (objecttest["UserCnt"] != null) cont.count = int.Parse(objecttest["UserCnt"].ToString());
                                if (objecttest["AgentCnt"] != null) cont.total = int.Parse(objecttest["AgentCnt"].ToString());
                            }

                            if (objecttest.ContainsKey("UserCnt3DES") && objecttest.ContainsKey("AgentCnt3DES"))
                            {
                                if (objecttest["UserCnt3DES"] != null) cont.count = int.Parse(objecttest["UserCnt3DES"].ToString());
                                if (objecttest["AgentCnt3DES"] != null) cont.total = int.Parse(objecttest["AgentCnt3DES"].ToString());
                            }

                            if (objecttest.ContainsKey("IsEnforced") && objecttest["IsEnforced"] != null) cont.IsEnforced = Convert.ToBoolean(objecttest["IsEnforced"]);
                            if (objecttest.ContainsKey("implementationStatus") && objecttest["implementationStatus"] != null) cont.implementationStatus = objecttest["implementationStatus"].ToString();
                            if (objecttest.ContainsKey("IsApplicable") && objecttest["IsApplicable"] != null) cont.IsApplicable = Convert.ToBoolean(objecttest["IsApplicable"]);
                            if (objecttest.ContainsKey("controlState") && objecttest["controlState"] != null) cont.controlState = objecttest["controlState"].ToString();
                            if (objecttest.ContainsKey("lastSynced") && objecttest["lastSynced"] != null) cont.lastSynced = Convert.ToDateTime(objecttest["lastSynced"]);
                            if (objecttest.ContainsKey("State") && objecttest["State"] != null) cont.State = objecttest["State"].ToString();

                            // Max score comes from the collector's per-tenant table keyed by
                            // control name, using the tenantId argument rather than the parent
                            // record's; without an entry, the deserialized maxScore stays.
                            if (UsageReportingDataCollector.secureMaxScore.ContainsKey(tenantId) && UsageReportingDataCollector.secureMaxScore[tenantId].ContainsKey(cont.controlName))
                                cont.maxScore = UsageReportingDataCollector.secureMaxScore[tenantId][cont.controlName];

                            // A supplied percentage is used as is; otherwise it is computed, so
                            // score 3 and maxScore 8 give 37.5. Because these are doubles, a
                            // maxScore of 0 gives Infinity or NaN instead of an exception.
                            if (objecttest.ContainsKey("scoreInPercentage") && objecttest["scoreInPercentage"] != null)
                                cont.scorePercent = Convert.ToDouble(objecttest["scoreInPercentage"]);
                            else
                            {
                                // Logged before referenceId is overwritten, so it shows the value
                                // from the JSON.
                                Log.Info("Control Score Percentage for " + cont.referenceId + " is calculated Manually");
                                cont.scorePercent = Math.Round((cont.score / cont.maxScore) * 100, 2);
                            }

                            // The control name becomes the third key column, so rows are
                            // identified by tenant, report date and control name.
                            cont.referenceId = cont.controlName;
                            session.SaveOrUpdate(cont);
                            }

                          catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                    controlCateryDict.Add("DataScore", dataScore);
                    controlCateryDict.Add("DeviceScore", deviceScore);
                    controlCateryDict.Add("IdentityScore", identityScore);
                    controlCateryDict.Add("AppsScore", appsScore);
                    session_trans.Commit();
                }
            }
            catch (Exception e)
            {
                Log.Exception( e );
            }
            return controlCateryDict;
        }
    }
    /// <summary>
    /// Only the properties listed here become columns, so controlName, controlDetails,
    /// scoreInPercentage and the raw per-control fields are not stored.
    /// </summary>
    public class TenantSecureScoresControlScoresMap : ClassMapping<TenantSecureScoresControlScores>
    {
        /// <summary>
        /// The table name is the shared report prefix plus the class name converted from camel case
        /// by the helper.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(TenantSecureScoresControlScores).Name);
        public TenantSecureScoresControlScoresMap()
        {
            base.Table(tableName);
            // Composite key matching Equals and GetHashCode; NHibernate compares composite
            // identifiers through those overrides.
            base.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.referenceId);
            }
            );
            Property(x => x.score);
            Property(x => x.maxScore);
            Property(x => x.scorePercent);
            // The long text columns are given length 4001.
            Property(x => x.t_controlDetails,mapping=>mapping.Length(4001));
            Property(x => x.count);
            Property(x => x.total);
            Property(x => x.dateData1);
            Property(x => x.boolData1);
            Property(x => x.boolData2);
            Property(x => x.controlCategory);
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.IsEnforced);
            Property(x => x.implementationStatus, mapping => mapping.Length(4001));
            Property(x => x.IsApplicable);
            Property(x => x.controlState);
            Property(x => x.lastSynced);
            Property(x => x.State);
        }
    }
}
