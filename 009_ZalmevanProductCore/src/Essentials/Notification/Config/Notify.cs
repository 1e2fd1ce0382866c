/*
 * A notification profile kept as a configuration profile. Notifies maps each NotifyType to a
 * loosely typed object, which is round-tripped through JSON into the info type registered for that
 * key; methods on it are then called by name through reflection. Static helpers load a profile by
 * id and version, list profiles through the report engine, rename them and record which module
 * objects use them. Insert and Update both go through InsertOrUpdateNotify. For internal profiles
 * it first adds this profile's id to the UsedProfiles of each base profile, then saves, then
 * returns a NotifyBasicInfo summary of status and recipients. Equality and hashing depend only on
 * profileId and version.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    public class Notify : ConfigurationProfileInfo
    {
        /// <summary>
        /// Ids of other Notify profiles whose names are reported as recipients lists. When this
        /// profile is internal, saving it adds its profileId to each of these profiles'
        /// UsedProfiles.
        /// </summary>
        public virtual HashSet<int> BaseProfileIds { get; set; } = new HashSet<int>();
        public virtual HashSet<int> UsedProfiles { get; set; } = new HashSet<int>(); // This set holds Ids of profiles who consuming this notify
        /// <summary>
        /// Types for which sending is switched on. An entry in Notifies whose type is missing here
        /// is still stored, but it is reported as off in the status info.
        /// </summary>
        public virtual HashSet<NotifyType> SendNotifyOn { get; set; } = new HashSet<NotifyType>();
        /// <summary>
        /// Values are read by serializing them and deserializing into the registered type, so each
        /// read yields a separate object. Changes to that object are kept only if it is written
        /// back, as UpdateName does.
        /// </summary>
        public virtual Dictionary<NotifyType, object> Notifies { get; set; } = new Dictionary<NotifyType, object>();

        /// <summary>
        /// True as soon as at least one type is switched on; IsNotifyEnabled and the saved summary
        /// both report this value.
        /// </summary>
        public virtual bool SendNotication
        {
            get
            {
                return SendNotifyOn.Count != 0;
            }
        }
        public virtual bool IsDeletable
        {
            get
            {
                return UsedProfiles.Count == 0;
            }
        }
        /// <summary>
        /// Recomputed on every access: it runs reflection over each Notifies entry and loads every
        /// base profile.
        /// </summary>
        public virtual string RecipientsString
        {
            get
            {
                return GetRecipientsString();
            }
        }
        public override bool isVersionNeeded => true;
        #region Constructors
        public Notify() { }

        /// <summary>
        /// isInternal defaults to true, and an internal profile registers itself with its base
        /// profiles when saved.
        /// </summary>
        public Notify(string name, string description, bool isInternal = true)
        {
            this.name = name;
            this.description = description;
            this.isInternal = isInternal;
            profileType = (int)ConfigurationProfileType.Notify;
        }
        #endregion

        #region Static Methods

        #region Notify Check
        /// <summary>
        /// False when the object has no notify id (0) or no profile is found for its id and
        /// version; otherwise whether any type is switched on.
        /// </summary>
        public static Boolean IsNotifyEnabled(INotify moduleObject)
        {
            if (moduleObject.NotifyId == 0)
                return false;

            Notify notify = Notify.Get(moduleObject.NotifyId, moduleObject.NotifyVersion);
            if (notify == null)
                return false;

            return notify.SendNotication;
        }
        #endregion

        #region Get

        public static Notify Get(INotify moduleObject)
        {
            return Notify.Get(moduleObject.NotifyId, moduleObject.NotifyVersion);
        }

        /// <summary>
        /// An id of 0 returns null without a lookup. A version of 0 loads by id alone through
        /// Get&lt;Notify&gt;; any other version is loaded through GetByVersion.
        /// </summary>
        public static Notify Get(int id, int version = 0)
        {
            if (id == 0)
                return null;

            if (version == 0)
            {
                return Get<Notify>(id);
            }
            return ConfigurationProfileInfo.GetByVersion<Notify>(id, version);
        }

        #endregion

        #region List
        /// <summary>
        /// Runs the report for the fixed list column id for the current delegated user, filtered by
        /// searchStr and any unsaved rules. totalCount is passed by reference, starting at 5000.
        /// Any exception is logged with the search string, and null is returned.
        /// </summary>
        public static dynamic List(String searchStr, List<ReportRule> reportRules = null)
        {
            try
            {
                ReportDetails reportDetail = new ReportDetails
                {
                    searchStr = searchStr,
                    unSavedFilterRules = reportRules
                };
                var totalCount = 5000L;
                var user = DelegationContext.GetCurrentContext().user;
                int listColumnId = 111000;
                return ReportHelper.GetReport(0, ref totalCount, listColumnId, null, user.id, reportDetail, new ResultFormatSettings { transform = true, returnPagedListAlone = false });
            }
            catch (Exception e)
            {
                Log.Exception(e, "searchStr:" + searchStr);
                return null;
            }
        }
        /// <summary>
        /// Narrows the list to profiles whose isDefault equals true.
        /// </summary>
        public static dynamic ListDefaultNotifies(String searchStr)
        {
            var reportRules = new List<ReportRule> { ReportRule.Create<Essentials.Notification.Config.Notify>(nameof(Essentials.Notification.Config.Notify.isDefault), ComparisonOperator.Equal, true) };
            return List(searchStr, reportRules);
        }
        #endregion

        #region Get Notify Info

        /// <summary>
        /// Returns null when no profile exists for the object's id and version, which includes an
        /// id of 0.
        /// </summary>
        public static T GetNotifyInfo<T>(INotify moduleObject) where T : class
        {
            Notify notify = Get(moduleObject.NotifyId, moduleObject.NotifyVersion);
            if (notify != null)
                return notify.GetNotifyInfo<T>();

            return null;
        }

        /// <summary>
        /// Maps T to its NotifyType through the register. If Notifies has that key, the stored
        /// value is converted to T through JSON, so the caller gets its own copy. Otherwise the
        /// result is null.
        /// </summary>
        public virtual T GetNotifyInfo<T>() where T : class
        {
            NotifyType type = NotifyTypeRegister.GetNotifyType(typeof(T));
            if (this.Notifies.ContainsKey(type))
            {
                return this.Notifies[type].ToJsonString().DeserializeFromJson<T>();
            }
            return null;
        }

        /// <summary>
        /// Joins, with ", ", each entry's non-empty simple recipients text, followed by the
        /// recipients-list summary when base profiles exist. Example: one entry whose text is "S"
        /// and one base profile gives "S, 1 Recipients List Selected".
        /// </summary>
        public virtual string GetRecipientsString()
        {
            List<string> recipients = new List<string>();

            foreach (var notify in Notifies)
            {
                Type notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notify.Key);

                // The stored value is converted to the registered type first, so the method is
                // called on a typed object, with no arguments.
                string recips = GenericUtil.InvokeMethod("GetSimpleRecipientsString", notifyInfoType, notify.Value.ToJsonString().DeserializeFromJsonUsingType(notifyInfoType), null).ToString();

                if (!recips.IsNullOrEmpty())
                {
                    recipients.Add(recips);
                }

            }

            List<object> recipientsListInfo = GetRecipientsListInfo(this);

            // Element 0 is the has-lists flag and element 2 the expanded text. With no base
            // profiles the flag is false, so the "No Recipients List Selected" text is never
            // appended here.
            if (recipientsListInfo != null && recipientsListInfo[0] is bool hasRecipientsList && hasRecipientsList && !((string)recipientsListInfo[2]).IsNullOrEmpty())
            {
                recipients.Add(((string)recipientsListInfo[2]));
            }
            string recipientsString = string.Join(", ", recipients);
            return recipientsString;
        }

        /// <summary>
        /// When the profile exists, it must hold an entry for notifyType; indexing a missing key
        /// throws KeyNotFoundException.
        /// </summary>
        public static object GetRecipientsByNotifyType(int Id, int version, NotifyType notifyType)
        {
            Notify notify = Notify.Get(Id, version);
            if (notify != null)
            {
                Type notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyType);
                return GenericUtil.InvokeMethod(nameof(INotifyInfo<INotifyContent, INotifyRecipients, INotifyAttachments, INotifyMetaData, INotifyExecutionResponse>.GetRecipients), notifyInfoType, notify.Notifies[notifyType].ToJsonString().DeserializeFromJsonUsingType(notifyInfoType), null);

            }
            return null;
        }

        /// <summary>
        /// Returns false when the profile is not found or any step throws; otherwise it returns the
        /// save status from Update.
        /// </summary>
        public static bool UpdateName(int id, int version, string updatedName)
        {
            try
            {
                Notify notify = Get(id, version);

                if (notify == null)
                    return false;

                // Iterates over a snapshot so the loop can write the typed objects back into
                // Notifies.
                foreach (var notifyInfo in notify.Notifies.ToList())
                {
                    Type notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyInfo.Key);

                    object obj = notifyInfo.Value.ToJsonString().DeserializeFromJsonUsingType(notifyInfoType);

                    // notify.name still holds the old name at this point, because it changes only
                    // after the loop; each info type can therefore replace old-name content with
                    // the new name.
                    GenericUtil.InvokeMethod(nameof(INotifyInfo<INotifyContent, INotifyRecipients, INotifyAttachments, INotifyMetaData, INotifyExecutionResponse>.UpdateNameBasedContent), notifyInfoType, obj, notify.name, updatedName);

                    // Storing the typed object keeps the changes made by UpdateNameBasedContent.
                    notify.Notifies[notifyInfo.Key] = obj;
                }

                notify.name = updatedName;

                // Update goes through InsertOrUpdateNotify, so base profiles are also updated and
                // a NotifyBasicInfo comes back.
                NotifyBasicInfo basicInfo = (NotifyBasicInfo)notify.Update(notify);

                return basicInfo.IsNotifySavedSuccessful;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        #endregion

        #endregion

        #region Overriden methods

        public override bool InitialSetup(dynamic obj, bool isClone = false)
        {
            return true;
        }
        public override dynamic Update(dynamic obj)
        {
            return InsertOrUpdateNotify(obj, true);
        }

        public override dynamic Insert(dynamic obj)
        {
            return InsertOrUpdateNotify(obj, false);
        }

        /// <summary>
        /// Single-property updates are not handled; the result is always false.
        /// </summary>
        public override Boolean UpdatePropertyValue(dynamic obj, String propertyName, dynamic propertyValue)
        {
            return false;
        }

        /// <summary>
        /// Returns true once the cast to Notify succeeds. A failed cast is logged and returns
        /// false.
        /// </summary>
        public override Boolean DeleteDependencies(dynamic deletedObject)
        {
            try
            {
                Notify profile = (Notify)deletedObject;

                if (!profile.isDraft)
                {
                    if (profile.isInternal)
                    {
                    }
                    else
                    {
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public override dynamic UpdateSourceDependency(dynamic sourceObject)
        {
            return sourceObject;
        }

        /// <summary>
        /// The base profiles' UsedProfiles are written before this profile is saved. The summary is
        /// then built from the in-memory object.
        /// </summary>
        private dynamic InsertOrUpdateNotify(dynamic obj, Boolean doUpdate)
        {
            Notify notify = (Notify)obj;

            UpdateUsedProfilesProperty(notify);

            var status = DBService.InsertOrUpdate(notify, doUpdate);

            return PrepareNotifyBasicInfo(notify, status);
        }

        /// <summary>
        /// Only internal profiles register themselves. HashSet.Add returns false for an id already
        /// present, so each base profile is written only the first time this profile is added to
        /// it.
        /// </summary>
        private void UpdateUsedProfilesProperty(Notify notify)
        {
            if (notify.isInternal)
            {
                foreach (int baseProfileId in notify.BaseProfileIds)
                {
                    var notifyInitial = Get(baseProfileId);
                    var newValueAdded = notifyInitial.UsedProfiles.Add(notify.profileId);
                    if (newValueAdded)
                        DBService.Update(notifyInitial, true);
                }
            }
        }

        /// <summary>
        /// When the save fails, only IsNotifySavedSuccessful is set (to false); the other fields
        /// keep their defaults.
        /// </summary>
        private dynamic PrepareNotifyBasicInfo(Notify notify, Boolean status)
        {
            NotifyBasicInfo notifyBasicInfo = new NotifyBasicInfo();

            if (status)
            {
                notifyBasicInfo.NotifyId = notify.profileId;
                notifyBasicInfo.IsNotifyEnabled = notify.SendNotication;
                notifyBasicInfo.RecipientsString = notify.RecipientsString;
                notifyBasicInfo.NotifyVersion = notify.version;
                notifyBasicInfo.NotifyStatusAndRecipientsInfo = PrepareNotifyStatusAndRecipientsInfo(notify);
                notifyBasicInfo.IsNotifySavedSuccessful = true;
            }
            else
                notifyBasicInfo.IsNotifySavedSuccessful = false;

            return notifyBasicInfo;
        }

        /// <summary>
        /// Keyed by NotifyType. The Template entry holds the recipients-list info: flag, count,
        /// expanded text, simple text, HTML. Each registered type present in Notifies gets enabled
        /// flag, recipient count, simple text, expanded text, HTML.
        /// </summary>
        private Dictionary<NotifyType, List<object>> PrepareNotifyStatusAndRecipientsInfo(Notify notify)
        {
            var result = new Dictionary<NotifyType, List<Object>>
            {
                //Template recipients info
                {NotifyType.Template, GetRecipientsListInfo(notify)}
            };
            foreach (NotifyType notifyType in NotifyTypeRegister.GetNotifyTypes())
            {
                Type notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyType);

                if (notify.Notifies.ContainsKey(notifyType))
                {
                    // Each of the four calls deserializes the stored value again from JSON.
                    var recipientCount = (int)GenericUtil.InvokeMethod(nameof(INotifyInfo<INotifyContent, INotifyRecipients, INotifyAttachments, INotifyMetaData, INotifyExecutionResponse>.TotalRecipients), notifyInfoType, notify.Notifies[notifyType].ToJsonString().DeserializeFromJsonUsingType(notifyInfoType));

                    var recipientString = Zalmevan.Common.Utils.GenericUtil.InvokeMethod("GetRecipientsString", notifyInfoType, notify.Notifies[notifyType].ToJsonString().DeserializeFromJsonUsingType(notifyInfoType)).ToString();

                    var simpleRecipientString = Zalmevan.Common.Utils.GenericUtil.InvokeMethod("GetSimpleRecipientsString", notifyInfoType, notify.Notifies[notifyType].ToJsonString().DeserializeFromJsonUsingType(notifyInfoType)).ToString();

                    var simpleRecipientStringAsHtml = Zalmevan.Common.Utils.GenericUtil.InvokeMethod("GetSimpleRecipientsStringAsHtml", notifyInfoType, notify.Notifies[notifyType].ToJsonString().DeserializeFromJsonUsingType(notifyInfoType)).ToString();

                    result.Add(notifyType, new List<object> { notify.SendNotifyOn.Contains(notifyType), recipientCount, simpleRecipientString, recipientString, simpleRecipientStringAsHtml });
                }
            }
            return result;
        }


        /// <summary>
        /// Loads each base profile by id to get its name. Example: lists "A" and "B" give simple
        /// text "2 Recipients Lists (A, B)" and expanded text "2 Recipients Lists Selected".
        /// </summary>
        private List<object> GetRecipientsListInfo(Notify notify)
        {
            List<string> recipientNotifyListNames = new List<string>();
            foreach (var profileId in notify.BaseProfileIds)
            {
                recipientNotifyListNames.Add(Get(profileId).name);
            }
            string simpleIdentisString;
            string expandedIdentisString;
            string simpleIdentisStringAsHtml;

            // With no base profiles, the simple and expanded text are the same fixed message.
            if (recipientNotifyListNames.Count == 0)
            {
                simpleIdentisString = expandedIdentisString = "No Recipients List Selected";
                simpleIdentisStringAsHtml = INotifyRecipients.GetSimpleRecipientsStringAsHtml("No Recipients List", "Selected");
            }
            else if (recipientNotifyListNames.Count == 1)
            {
                simpleIdentisString = recipientNotifyListNames[0];
                expandedIdentisString = $"{recipientNotifyListNames.Count} Recipients List Selected";
                simpleIdentisStringAsHtml = INotifyRecipients.GetSimpleRecipientsStringAsHtml("Recipients List", "Selected", recipientNotifyListNames.Count.ToString());
            }
            else
            {
                simpleIdentisString = $"{recipientNotifyListNames.Count} Recipients Lists ({recipientNotifyListNames.Join(", ")})";
                expandedIdentisString = $"{recipientNotifyListNames.Count} Recipients Lists Selected";
                simpleIdentisStringAsHtml = INotifyRecipients.GetSimpleRecipientsStringAsHtml("Recipients Lists", "Selected", recipientNotifyListNames.Count.ToString());
            }

            List<object> outputInfo = new List<object> {
                recipientNotifyListNames.Count != 0,
                recipientNotifyListNames.Count,
                expandedIdentisString,
                simpleIdentisString,
                simpleIdentisStringAsHtml
            };

            return outputInfo;
        }
        /// <summary>
        /// The profile returned is the one usage monitoring reports as most recently created for
        /// moduleType under the logged-in user's account.
        /// </summary>
        public static Notify GetLatestCreatedBasedOnModule(string moduleType)
        {
            return (Notify)ObjectUsageMonitoringDataProvider.GetLatestCreatedSourceObjectByUsedOnModule(typeof(Notify).FullName, moduleType, AccountManager.GetLoggedInUserAccount().id);
        }

        /// <summary>
        /// The removal for the old object is recorded before the addition for the new one.
        /// </summary>
        public static void UpdateObjectUsageMonitoring(INotify moduleObject, INotify oldModuleObject, bool updateBaseProfile = true)
        {
            UpdateObjectUsageMonitoring(oldModuleObject, ChangeType.Removed, updateBaseProfile);
            UpdateObjectUsageMonitoring(moduleObject, ChangeType.Added, updateBaseProfile);
        }

        /// <summary>
        /// Objects with NotifyId 0 are skipped. When updateBaseProfile is true, each base profile
        /// also records the change against the module object. Exceptions are logged and not
        /// rethrown, so callers are not told of failures.
        /// </summary>
        public static void UpdateObjectUsageMonitoring(INotify moduleObject, ChangeType changeType, bool updateBaseProfile = true)
        {
            try
            {
                if (moduleObject.NotifyId != 0)
                {
                    Notify notify = Get(moduleObject.NotifyId, moduleObject.NotifyVersion);

                    if (updateBaseProfile)
                    {

                        foreach (int baseProfileId in notify.BaseProfileIds)
                        {
                            var notifyParent = Get(baseProfileId);
                            ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(notifyParent, moduleObject, changeType);
                        }
                    }

                    ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(notify, moduleObject, changeType);
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        #endregion

        #region Equals
        /// <summary>
        /// The hash comes from the text "profileId|version"; for example, 12 and 3 hash "12|3",
        /// which matches what Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            List<dynamic> keyParamsToCheck = new List<dynamic>()
			{
                profileId,
				version
            };
            return (String.Join("|", keyParamsToCheck)).GetHashCode();
        }

        /// <summary>
        /// Requires the exact type Notify, so an instance of a subclass never equals a Notify.
        /// </summary>
        public override bool Equals(dynamic obj)
        {
            if (obj != null && obj.GetType() == typeof(Notify))
            {
                Notify notifySource = (Notify)obj;
                if (notifySource?.profileId == this.profileId && notifySource?.version == this.version)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
