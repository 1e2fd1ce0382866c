/*
 * Defines the row shape for a database view, plus the code that creates that view. The view joins
 * per-participant meeting rows to call sessions on tenant, meeting and participant/user id,
 * keeping only sessions flagged forUniqueParticipant = 1. It sums six per-user time columns for
 * each participant group. CreateView drops any object with the view's name before issuing CREATE
 * OR REPLACE VIEW, and it reports failure by returning false instead of throwing. Column names are
 * built with the same camel-to-underscore conversion the mapped tables use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Transform;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    /// <summary>
    /// One row per participant group, carrying summed seconds across that participant's flagged
    /// call sessions.
    /// </summary>
    public class MeetingWithParticipantDurationView
    {
        public virtual int TenantId { get; set; }
        public virtual string meetingId { get; set; }
        public virtual string channelId { get; set; }
        public virtual int meetingType { get; set; }
        public virtual string participantId { get; set; }
        public virtual int isParticipantIsExternal { get; set; }
        public virtual int participantIdentityType { get; set; }
        public virtual string participantDisplayName { get; set; }
        public virtual int participantUserType { get; set; }
        public virtual string participantTenantIdString { get; set; }
        public virtual string participantTenantDomainName { get; set; }

        public virtual long userCallDurationInSecs { get; set; }
        public virtual long userAudioTimeInSecs { get; set; }
        public virtual long userVideoTimeInSecs { get; set; }
        public virtual long userVideoBasedScreenSharingTimeInSecs { get; set; }
        public virtual long userScreenSharingTimeInSecs { get; set; }
        public virtual long userDataTimeInSecs { get; set; }

        public virtual string GetTableName()
        {
            return MeetingWithParticipantDurationViewMap.viewName;
        }
        /// <summary>
        /// Casts without a type check, so passing a non-null object of another type throws
        /// InvalidCastException. Equality covers five fields: tenant, meeting, meeting type,
        /// participant and user type.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            MeetingWithParticipantDurationView that = (MeetingWithParticipantDurationView)obj;
            if (TenantId == that.TenantId && meetingId == that.meetingId && meetingType == that.meetingType && participantId == that.participantId && participantUserType == that.participantUserType)
                return true;
            return false;
        }
        /// <summary>
        /// Hashes only four of the five equality fields, which keeps equal objects on equal hashes.
        /// For tenant 7, meeting "m", type 1 and participant "p", it hashes the string "7|m|1|p".
        /// </summary>
        public override int GetHashCode()
        {

            return string.Join("|", new List<Object> { TenantId, meetingId, meetingType, participantId }).GetHashCode();

        }

    }
    public class MeetingWithParticipantDurationViewMap
    {
        /// <summary>
        /// Returns true when the view was created. Any exception, from the drop or the create, is
        /// logged and turned into false.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // Removes an existing object of this name through DropTable before recreating it.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                Log.Info("Creating View '" + viewName + "'...");
                using (ISession session = DBService.GetSession())
                {
                    // The inner join drops participants that have no matching flagged session.
                    // Grouping on eight info columns yields one row per distinct combination of
                    // them. For example, flagged sessions of 30 and 45 seconds for one participant
                    // produce userCallDurationInSecs = 75. Each sum gets a bare alias so the
                    // view's columns carry the converted names.
                    string createView = $@"CREATE OR REPLACE VIEW {viewName} As 
                    select {GetColumnNameFormat("TenantId", MeetingWithParticipantInfoMap.tableName)} ,
                    {GetColumnNameFormat("meetingId", MeetingWithParticipantInfoMap.tableName)} ,
                    {GetColumnNameFormat("meetingType", MeetingWithParticipantInfoMap.tableName)} ,
                    {GetColumnNameFormat("participantId", MeetingWithParticipantInfoMap.tableName)} ,
                    {GetColumnNameFormat("participantUserType", MeetingWithParticipantInfoMap.tableName)} ,
                    {GetColumnNameFormat("participantTenantIdString", MeetingWithParticipantInfoMap.tableName)} ,
                    {GetColumnNameFormat("isParticipantIsExternal", MeetingWithParticipantInfoMap.tableName)} ,
                    {GetColumnNameFormat("participantTenantDomainName", MeetingWithParticipantInfoMap.tableName)} ,
                    {sumQuery(GetColumnNameFormat("userCallDurationInSecs", CallSessionMap.tableName))} as  {GetColumnNameFormat("userCallDurationInSecs")},
                    {sumQuery(GetColumnNameFormat("userAudioTimeInSecs", CallSessionMap.tableName))} as {GetColumnNameFormat("userAudioTimeInSecs")}  ,
                    {sumQuery(GetColumnNameFormat("userVideoTimeInSecs", CallSessionMap.tableName))} as {GetColumnNameFormat("userVideoTimeInSecs")},
                    {sumQuery(GetColumnNameFormat("userScreenSharingTimeInSecs", CallSessionMap.tableName))} as {GetColumnNameFormat("userScreenSharingTimeInSecs")},
                    {sumQuery(GetColumnNameFormat("userVideoBasedScreenSharingTimeInSecs", CallSessionMap.tableName))} as {GetColumnNameFormat("userVideoBasedScreenSharingTimeInSecs")},
                    {sumQuery(GetColumnNameFormat("userDataTimeInSecs", CallSessionMap.tableName))} as {GetColumnNameFormat("userDataTimeInSecs")}

                    FROM {MeetingWithParticipantInfoMap.tableName} JOIN {CallSessionMap.tableName} ON {GetColumnNameFormat("TenantId", MeetingWithParticipantInfoMap.tableName)}={GetColumnNameFormat("tenantId", CallSessionMap.tableName)}  
                    AND {GetColumnNameFormat("meetingId", MeetingWithParticipantInfoMap.tableName)} = {GetColumnNameFormat("meetingId", CallSessionMap.tableName)} 
                    AND {GetColumnNameFormat("participantId", MeetingWithParticipantInfoMap.tableName)} = {GetColumnNameFormat("userId", CallSessionMap.tableName)}
                    AND {GetColumnNameFormat("forUniqueParticipant", CallSessionMap.tableName)} = 1
                    group by {GetColumnNameFormat("TenantId", MeetingWithParticipantInfoMap.tableName)} , {GetColumnNameFormat("meetingId", MeetingWithParticipantInfoMap.tableName)} , 
                    {GetColumnNameFormat("meetingType", MeetingWithParticipantInfoMap.tableName)},
                    {GetColumnNameFormat("participantId", MeetingWithParticipantInfoMap.tableName)},
                    {GetColumnNameFormat("participantUserType", MeetingWithParticipantInfoMap.tableName)},
                    {GetColumnNameFormat("participantTenantIdString", MeetingWithParticipantInfoMap.tableName)},
                    {GetColumnNameFormat("isParticipantIsExternal", MeetingWithParticipantInfoMap.tableName)},
                    {GetColumnNameFormat("participantTenantDomainName", MeetingWithParticipantInfoMap.tableName)}
                    ";
                    // ExecuteUpdate is used because the statement is DDL and returns no rows.
                    session.CreateSQLQuery(createView).ExecuteUpdate();
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return true;

        }
        /// <summary>
        /// Wraps a column expression in an aggregate. For example, "t.x" becomes "sum (t.x)".
        /// </summary>
        private static string sumQuery(string name)
        {
            return "sum (" + name + ")";
        }
        /// <summary>
        /// Qualifies the converted column with a table name. With a null table name it falls back
        /// to the bare converted name.
        /// </summary>
        private static string GetColumnNameFormat(string name, string type)
        {
            if (type != null)
                return type + "." + StringUtil.CamelCaseToUnderscroreCase(name);
            return StringUtil.CamelCaseToUnderscroreCase(name);

        }
        /// <summary>
        /// Bare converted name, used for the aliases after "as" in the view.
        /// </summary>
        private static string GetColumnNameFormat(string name)
        {
            return StringUtil.CamelCaseToUnderscroreCase(name);

        }

        /// <summary>
        /// Same prefix and conversion as the mapped tables. Static field initialisers run before
        /// CreateView first reads this value.
        /// </summary>
        public static string viewName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MeetingWithParticipantDurationView).Name);
    }
}
