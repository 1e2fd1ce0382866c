/*
 * Serves notification profiles over HTTP under api/notify. Most endpoints pass their query values
 * straight to Notify's static methods, the execution log or the usage-monitoring provider.
 * updateRecipientsIdentityInAllNotify loads every Notify and all non-deleted users, then matches
 * each user recipient by email. It fills in identity fields for matches, marks unmatched
 * recipients as custom, saves only the profiles that changed and returns their count.
 */
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.Notification.Controller
{
    [Route("api/notify")]
    [ApiController]
    public class NotifyController : ControllerBase
    {
        #region API

        #region Passive Calls

        [HttpGet]
        [Route("list")]
        public object List(string searchStr)
        {
            return Notify.List(searchStr);
        }

        [HttpGet]
        [Route("listDefaultNotifies")]
        public object ListDefaultNotifies(string searchStr)
        {
            return Notify.ListDefaultNotifies(searchStr);
        }

        /// <summary>
        /// A version of 0 loads by id alone, and an id of 0 gives null (see Notify.Get).
        /// </summary>
        [HttpGet]
        [Route("get")]
        public object Get(int id, int version)
        {
            return Notify.Get(id, version);
        }

        [HttpGet]
        [Route("getRecipientsByNotifyType")]
        public object GetRecipientsByNotifyType(int id, int version, NotifyType notifyType)
        {
            return Notify.GetRecipientsByNotifyType(id, version, notifyType);
        }

        [HttpPost]
        [Route("updateName")]
        public bool UpdateName(int id, int version, string updatedName)
        {
            return Notify.UpdateName(id, version, updatedName);

        }

        /// <summary>
        /// Maps each registered type's enum name to its integer value.
        /// </summary>
        [HttpGet]
        [Route("getNotifyTypes")]
        public object GetNotifyTypes()
        {
            var notifyTypes = new Dictionary<string, int>();

            foreach (NotifyType notifyType in NotifyTypeRegister.GetNotifyTypes())
            {
                notifyTypes.Add(notifyType.ToString(), (int)notifyType);
            }

            return notifyTypes;
        }

        [HttpGet]
        [Route("getNotifyHistories")]
        public object GetNotifyHistories(long executionId)
        {
            return NotifyExecutionLog.GetNotifyHistories(executionId);
        }

        /// <summary>
        /// Looks the profile up with version 0; returns null when it is not found.
        /// </summary>
        [HttpGet]
        [Route("getNotifyObjectUsedOnData")]
        public object GetNotifyObjectUsedOnData(int notifyId)
        {
            var notify = Notify.Get(notifyId);
            if (notify != null)
            {
                return ObjectUsageMonitoringDataProvider.GetUsedOnObjectsDisplayNames(notify);
            }
            return null;
        }

        [HttpGet]
        [Route("getLatestCreatedNotifyBasedOnModule")]
        public object GetLatestCreatedNotifyBasedOnModule(string usedOnObjectType)
        {
            return Notify.GetLatestCreatedBasedOnModule(usedOnObjectType);
        }

        /// <summary>
        /// Returns the number of profiles saved. It returns 0 when there are no profiles or when
        /// any exception occurs; in that case profiles already saved stay saved.
        /// </summary>
        [HttpPost]
        [Route("updateRecipientsIdentityInAllNotify")]
        public int UpdateRecipientsIdentityInAllNotify()
        {
            try
            {
                var updatedCount = 0;

                var notifications = DBService.FetchDatabaseItems<Notify>();
                if (notifications == null || !notifications.Any())
                {
                    Log.Info("No notifications found.");
                    return 0;
                }

                // Users are loaded once and reused for every recipient of every profile.
                var users = DBService.FetchDatabaseItems<ProductUser>(Restrictions.Eq(nameof(ProductUser.IsDeleted), false));
                foreach (var notification in notifications)
                {
                    var notifyUpdated = false;
                    foreach (var notifyType in notification.Notifies)
                    {
                        var notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyType.Key);
                        // Types with no registered info type are skipped.
                        if (notifyInfoType == null)
                        {
                            continue;
                        }

                        var notifyJson = notifyType.Value.ToJsonString();
                        // Only recipients with IsUser are returned. notifyInfo is the deserialized
                        // object they were read from, and it is what gets stored back when
                        // something changes.
                        var recipients = TryGetRecipients(notifyJson, notifyInfoType, out var notifyInfo, true);

                        if (recipients == null)
                        {
                            continue;
                        }

                        var recipientsWithIdentityUpdated = false;

                        foreach (var recipient in recipients)
                        {
                            // With no users loaded, no recipient changes.
                            if (users != null && users.Any())
                            {
                                // A candidate needs both Mail and UserPrincipalName non-blank and
                                // must match the email on either, ignoring case. A principal-name
                                // match is preferred. Example: recipient "a@x", user 1 with Mail
                                // "a@x", user 2 with principal name "A@X": user 2 is chosen.
                                var user = users
                                    .Where(u =>
                                        !string.IsNullOrWhiteSpace(u.Mail) &&
                                        !string.IsNullOrWhiteSpace(u.UserPrincipalName) &&
                                        (string.Equals(u.UserPrincipalName, recipient.Email, StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(u.Mail, recipient.Email, StringComparison.OrdinalIgnoreCase))
                                    )
                                    .OrderByDescending(u =>
                                        string.Equals(u.UserPrincipalName, recipient.Email, StringComparison.OrdinalIgnoreCase)
                                    )
                                    .FirstOrDefault();

                                if (user != null)
                                {
                                    recipient.IsCustom = false;
                                    recipient.DroidId = user.DroidId;
                                    recipient.ObjectId = user.ObjectId.ToString();
                                    recipient.TenantId = user.DataSourceTypeId;
                                    recipient.DisplayName = user.DisplayName;

                                    recipientsWithIdentityUpdated = true;
                                }
                                else if (!recipient.IsCustom)
                                {
                                    recipient.IsCustom = true;
                                    recipientsWithIdentityUpdated = true;
                                }
                            }

                        }
                        // The changed info object replaces the stored value for this type.
                        if (recipientsWithIdentityUpdated)
                        {
                            notification.Notifies[notifyType.Key] = notifyInfo;
                            notifyUpdated = true;
                        }
                    }
                    // Each changed profile is saved once, after all its types have been processed.
                    if (notifyUpdated)
                    {
                        DBService.Update(notification, true);
                        updatedCount++;
                    }
                }
                return updatedCount;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while updating recipients identity in all notify", true);
                return 0;
            }

        }

        /// <summary>
        /// Deserializes json into type and reads its public Recipients property by reflection. It
        /// then takes RecipientsWithIdentity when that value is an INotifyRecipients, filtering to
        /// IsUser when includeUsersOnly is set. Any missing step gives an empty list.
        /// </summary>
        private static List<RecipientIdentity> TryGetRecipients(string json, Type type, out object notifyInfo, bool includeUsersOnly)
        {
            notifyInfo = json.DeserializeFromJsonUsingType(type);

            var recipientsProperty = type.GetProperty("Recipients");
            var recipientsObject = notifyInfo == null ? null : recipientsProperty?.GetValue(notifyInfo);
            var RecipientsWithIdentity = (recipientsObject as Essentials.Notification.Interfaces.INotifyRecipients)?.RecipientsWithIdentity;

            List<RecipientIdentity> users = null;
            if (!includeUsersOnly)
            {
                users = RecipientsWithIdentity?.ToList();
            }
            else
            {
                users = RecipientsWithIdentity?.Where(x => x.IsUser)?.ToList();
            }
            if (users == null)
            {
                users = new List<RecipientIdentity>();
            }
            return users;
        }
        #endregion

        #endregion
    }
}
