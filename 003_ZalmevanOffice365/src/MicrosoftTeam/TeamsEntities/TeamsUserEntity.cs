/*
 * Keeps the Teams-side state of each directory user: profile fields copied from the user view, and
 * shift, presence and chat sync state. Those state properties are tagged with a Display group
 * name. The static constructor builds a cache of properties per group. Update(context) then writes
 * only that group's columns for the row matched by ScopeId and userId. The Persist, Populate and
 * ApplyFirstAvailable methods set group values and call Update for the matching group. SyncNow
 * starts the chat message sync job limited to this user.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Settings;
using Zalmevan.Office365.MicrosoftTeam.SyncJob;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;


namespace Zalmevan.Office365.MicrosoftTeam.TeamsEntities
{
    public class TeamsUserEntity : CostableAndSyncQueueableMonitoringEntity<UserMFADetailedView>
    {
        /// <summary>
        /// Identity of the user within a scope. Equals, GetHashCode and the row filter in Update
        /// all rely on it together with ScopeId.
        /// </summary>
        [MapFromEntity("objectId", true)]
        public virtual Guid userId { get; set; }

        [MapFromEntity("userPrincipalName")]
        public virtual string userPrincipalName { get; set; }

        [MapFromEntity("displayName")]
        public virtual string userDisplayName { get; set; }

        [MapFromEntity("isGuestUser")]
        public virtual bool isGuestUser { get; set; }

        [MapFromEntity("userDomainPart")]
        public virtual string userDomain { get; set; }

        [MapFromEntity("licenseMask")]
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }

        [MapFromEntity("department")]
        public virtual string department { get; set; }

        [MapFromEntity("jobTitle")]
        public virtual string jobTitle { get; set; }

        [MapFromEntity("city")]
        public virtual string city { get; set; }

        [MapFromEntity("country")]
        public virtual string country { get; set; }

        [MapFromEntity("state")]
        public virtual string state { get; set; }

        [MapFromEntity("companyName")]
        public virtual string companyName { get; set; }

        #region ShiftOperations
        [System.ComponentModel.DataAnnotations.Display(GroupName = "ShiftOperations")]
        public virtual DateTime shiftAnalysisProccessedDateTime { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "ShiftOperations")]
        public virtual bool isPreviousShiftPredictionCompleted { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "ShiftOperations")]
        public virtual DateTime PreviousShiftStartTime { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "ShiftOperations")]
        public virtual DateTime PreviousShiftEndTime { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "ShiftOperations")]
        public virtual int PreviousShiftId { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "ShiftOperations")]
        public virtual DateTime PreviousShiftDate { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "ShiftOperations")]
        public virtual bool isPreviousShiftEnded { get; set; }
        #endregion

        #region Presence

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Presence")]
        public virtual DateTime firstAvailableToday { get; set; }
        #endregion

        #region Chat

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual string chatDeltaLink { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual bool isNewToTheTable_byChatSyncContext { get; set; }

        /// <summary>
        /// Id of the recent chat with a user that has latest message
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual string recentChatWindowOfUser { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual string recentChatWindowCustomTopic { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual string recentChatWindowTopic { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual int recentChatWindowType { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual DateTime recentChatWindowLastMsgDateTime { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual DateTime nextSyncDateTime_exp { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual bool chatContentVisibility { get; set; }

        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual bool isInitialSyncExecuted { get; set; }

        /// <summary>
        /// Date time when the user's chat messages collection is started.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Chat")]
        public virtual DateTime messageCollectionStartTime { get; set; }

        /// <summary>
        /// Maps a Display GroupName ("ShiftOperations", "Presence" or "Chat") to the properties
        /// Update must write for that context. It stays null or partly filled if the static
        /// constructor fails.
        /// </summary>
        public static Dictionary<string, List<PropertyInfo>> contextSpecificPropertiesCache = null;

        static TeamsUserEntity()
        {
            try
            {
                // GetProperties returns public properties, inherited ones included. Any of them
                // carrying a DisplayAttribute joins its group's list.
                PropertyInfo[] entityProperties = typeof(TeamsUserEntity).GetProperties();
                contextSpecificPropertiesCache = new Dictionary<string, List<PropertyInfo>>();

                foreach (PropertyInfo entityProperty in entityProperties)
                {
                    System.ComponentModel.DataAnnotations.DisplayAttribute memberInfo = (System.ComponentModel.DataAnnotations.DisplayAttribute)Attribute.GetCustomAttribute(entityProperty, typeof(System.ComponentModel.DataAnnotations.DisplayAttribute));
                    if (memberInfo != null)
                    {
                        if (!contextSpecificPropertiesCache.ContainsKey(memberInfo.GroupName))
                            contextSpecificPropertiesCache[memberInfo.GroupName] = new List<PropertyInfo>();
                        contextSpecificPropertiesCache[memberInfo.GroupName].Add(entityProperty);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public virtual string GetTableName()
        {
            return TeamsUserEntityMap.tableName;
        }

        /// <summary>
        /// Two users are equal when ScopeType, ScopeId and userId all match. Other fields are
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            else
            {
                var other = (TeamsUserEntity)obj;
                if (ScopeType == other.ScopeType && ScopeId == other.ScopeId && userId == other.userId)
                    return true;
                else
                    return false;
            }
        }

        public override int GetHashCode()
        {
            // Hashes only ScopeId and userId joined with "|". Objects that are equal under Equals
            // therefore share a hash.
            List<object> combineHash = new List<object>() { ScopeId, userId };
            return (String.Join("|", combineHash)).GetHashCode();
        }

        /// <summary>
        /// Sets the same chat fields as Persist(ChatWindow) but writes nothing to the database. A
        /// null chat still marks the initial sync as done.
        /// </summary>
        public virtual void Populate(ChatWindow chat)
        {
            isInitialSyncExecuted = true;

            isNewToTheTable_byChatSyncContext = false;

            if (chat != null)
            {
                recentChatWindowOfUser = chat.id;
                recentChatWindowType = chat.chatTypeInt;

                recentChatWindowCustomTopic = chat.CustomTopicAlias;
                recentChatWindowTopic = chat.topic;
            }
        }

        public virtual void Persist(ChatWindow chat)
        {
            isInitialSyncExecuted = true;

            isNewToTheTable_byChatSyncContext = false;

            if (chat != null)
            {
                recentChatWindowOfUser = chat.id;
                recentChatWindowType = chat.chatTypeInt;

                recentChatWindowCustomTopic = chat.CustomTopicAlias;
                recentChatWindowTopic = chat.topic;
            }

            // nameof(Chat) gives the string "Chat", which matches the GroupName of the chat
            // properties. So all Chat-group columns of this row are written, not only the four set
            // above.
            Update(nameof(Chat));
        }

        /// <summary>
        /// Moves the shift-analysis watermark on UserContainer.EntityTable to the window covered by
        /// the presence entries. The start is taken from the first entry and the end from the last.
        /// </summary>
        public virtual void Persist(UserContainer UserContainer)
        {
            if (UserContainer.Linearavailability.Count() > 0)
            {
                DateTime presenceStartTime = UserContainer.Linearavailability.First().startTime;
                DateTime presenceEndTime = UserContainer.Linearavailability.Last().endTime;

                #region validateProccessedTime
                // Take a window of 24 hours and a sliding step of 15 minutes. If presence ends at
                // 18:40 and the watermark is more than 24 hours older, the new value is 18:40 the
                // day before, rounded down to 18:00, plus 15 minutes, which gives 18:15. Otherwise
                // the watermark becomes the presence start rounded down to the hour, so 09:25
                // becomes 09:00. Seconds are not cleared.
                if ((presenceEndTime - UserContainer.EntityTable.shiftAnalysisProccessedDateTime).TotalSeconds >= TeamsAnalyticsConstants.dateTimeTravelWindowSizeInHours * 60 * 60)
                    UserContainer.EntityTable.shiftAnalysisProccessedDateTime = (presenceEndTime.AddHours(-TeamsAnalyticsConstants.dateTimeTravelWindowSizeInHours).AddMinutes(-presenceEndTime.Minute)).AddMinutes(TeamsAnalyticsConstants.dateTimeTravelWindowSlidingStepSizeInMinutes);
                else
                    UserContainer.EntityTable.shiftAnalysisProccessedDateTime = presenceStartTime.AddMinutes(-presenceStartTime.Minute);

                // The watermark never falls before the start of the previous shift.
                if (UserContainer.EntityTable.shiftAnalysisProccessedDateTime <= UserContainer.EntityTable.PreviousShiftStartTime)
                    UserContainer.EntityTable.shiftAnalysisProccessedDateTime = UserContainer.EntityTable.PreviousShiftStartTime;
                #endregion
            }

            // Runs even when there are no presence entries. It writes this instance's
            // ShiftOperations values for the row matched by this instance's ScopeId and userId.
            Update("ShiftOperations");
        }

        /// <summary>
        /// Marks the entry as the first availability of its day when the stored value falls before
        /// that day's midnight. It stores the entry's full time and sets the FirstAvailableToday
        /// bit in ActivityType. For example, an enum value of 2 ORs in 4.
        /// </summary>
        public virtual void ApplyFirstAvailabledev(UserPresenceEntry userStat)
        {
            if (firstAvailableToday < userStat.Date.Date)
            {
                firstAvailableToday = userStat.Date;
                userStat.ActivityType = userStat.ActivityType | 1 << (int)ActivityToday.FirstAvailableToday;
                Update(nameof(Presence));
            }
        }

        /// <summary>
        /// Static form of the first-availability check, which compares against a first-seen time
        /// supplied by the caller. Any exception is logged, not thrown.
        /// </summary>
        public static void ApplyFirstAvailable(UserPresenceEntry userStat, DateTime previousFirstSeenDateTime, DateTime entityAddedDateTime)
        {
            try
            {
                #region Validate firstAvailable for today  
                if (previousFirstSeenDateTime < userStat.Date.Date)
                {
                    var isTodayAvailability = true;

                    if (isTodayAvailability)
                    {
                        userStat.ActivityType = userStat.ActivityType | 1 << (int)ActivityToday.FirstAvailableToday;

                        // A fresh instance is enough here, because Update writes only the Presence
                        // columns and matches the row by ScopeId and userId.
                        TeamsUserEntity entity = new TeamsUserEntity();
                        entity.ScopeId = userStat.TenantId;
                        entity.userId = userStat.UserId;
                        entity.firstAvailableToday = userStat.Date;

                        entity.Update(nameof(Presence));
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static bool CanCalculateFirstSeen(DateTime firstSeenDateTime, DateTime entityAddedDateTime) => firstSeenDateTime.Date != entityAddedDateTime.Date;

        /// <summary>
        /// Builds a SET list from the cached properties of the given context and runs it as an
        /// update on the row with this ScopeId and userId. An unknown context throws
        /// KeyNotFoundException inside the try, which is logged, and nothing is written.
        /// </summary>
        public virtual void Update(string context)
        {
            try
            {
                string setValue = "";

                foreach (PropertyInfo contextSpecificProperty in contextSpecificPropertiesCache[context])
                {
                    var value = contextSpecificProperty.GetValue(this);

                    string valueStr = null;

                    // Dates use a fixed invariant format with milliseconds and are quoted.
                    if (value is DateTime || value is DateTime?)
                    {
                        valueStr = "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "'";
                    }
                    else if (value == null)
                    {
                        // A null value is written as the SQL keyword, not as a quoted string.
                        valueStr = "Null";
                    }
                    else
                    {
                        // Other values are quoted with embedded single quotes doubled, so O'Neil
                        // becomes 'O''Neil'. A bool is written as 'True' or 'False'.
                        valueStr = "'" + value.ToString().Replace("'", "''") + "'";
                    }

                    // The column name is the property name converted to underscore case, so it has
                    // to match the mapped column names.
                    setValue += StringUtil.CamelCaseToUnderscroreCase(contextSpecificProperty.Name) + " = " + valueStr + ",";
                }
                // Removes the comma left after the last assignment.
                setValue = setValue.Trim(',');

                using (var session = DBService.GetSession(false))
                {
                    var batis = session.CreateCriteria<TeamsUserEntity>();

                    // Restricts the update to this entity's own row. Without these restrictions
                    // the update would apply to every row the criteria covers.
                    batis.Add(Restrictions.Eq("ScopeId", ScopeId)).Add(Restrictions.Eq(nameof(userId), this.userId));

                    batis.Update(setValue);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        #region
        public override void Prepare() { }
        #endregion

        /// <summary>
        /// Starts the chat message sync task for this user's scope, run as the current delegated
        /// user. The criterion restricts it to this userId. On success it returns true and a
        /// message naming the user; otherwise it returns the task's own message.
        /// </summary>
        public override (bool, string) SyncNow()
        {
            Dictionary<string, dynamic> additionalParams = new Dictionary<string, object>() { { TeamsChatMessageSyncJob.CriterionKey, Restrictions.Where<TeamsUserEntity>(u => u.userId == this.userId) } };
            var taskResult = TaskManager.Run<TeamsChatMessageSyncJob>(this.ScopeId, DelegationContext.GetCurrentContext().user.id, SyncSourceConfig.GetTaskName<TeamsChatMessageSyncJob>(), taskData: additionalParams);
            return (taskResult.isSuccess, taskResult.isSuccess ? $"Sync started successfully for '{this.Name}'." : taskResult.message);
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public override bool BeforeFullSync() => false;

        /// <summary>
        /// The returned text depends only on Name; the argument is not used.
        /// </summary>
        public override string GetEntitySyncingMessageFormat(string persistentModelInfoSingular)
        {
            return $"Currently syncing {this.Name}'s Messages";
        }
        #endregion
    }
}
