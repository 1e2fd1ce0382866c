/*
 * NotificationRule is an NHibernate-persisted rule that links a report to a set of
 * NotificationEvents, keyed by attribute id, and to a callback named by method, declaring type and
 * a "type id" reference string. A static dictionary caches rules by id. GetRule fills it on a
 * miss, and UpdateRule, UpdateStatus and DeleteRule each drop their own entry. AddRule gives the
 * rule an id and saves each event. It inserts the rule only once some event has saved, and may
 * then start a background execution. NotificationRuleMap maps the scalar properties and stores the
 * dynamic arguments and report details as JSON columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using NHibernate.Criterion;
using Microsoft.Extensions.Logging;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.DataBase;
using Newtonsoft.Json.Linq;
using System.Reflection.Emit;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
	public class NotificationRule
	{
		//ruleId => event object
		public static Dictionary<long, NotificationRule> ruleCache;
		private static readonly object ruleCacheLock = new object();
		static NotificationRule()
		{
			// Runs on first use of the type and preloads at most 1000 rules keyed by ruleId;
			// ToDictionary throws if two fetched rows share an id.
			ruleCache = DBService.FetchDatabaseItems<NotificationRule>(null,null,top:1000).ToList().ToDictionary(key=>key.ruleId);

		}

		#region "constructor"
		public NotificationRule()
		{
			// Created here so the dynamic-argument getters work on a new rule before NHibernate
			// assigns the persisted dictionary.
			dynamicArguments = new Dictionary<string, object>();
		}
		#endregion

		#region "Fields"
		public virtual long ruleId { get; set; }
		public virtual int reportId { get; set; }
		public virtual String callBackMethodClass { get;  set; }
		public virtual String callBackMethod { get; set; }
		public virtual String callBackReferId { get; set; }
		public virtual bool bufferNotification { get; set; }		// not implemented
		public virtual bool isActive { get; set; }
		public virtual string authorId
		{
			get
			{
                // callBackReferId has the form "{type full name} {id}" from GetCallBackRefrenceId,
                // so the second space-separated token is the reference id; "Foo.Asset 42" gives
                // "42".
                return callBackReferId.IsNullOrEmpty() ? null : callBackReferId.Split(' ')[1];
			}
		}
		/// <summary>
		/// Kept inside dynamicArguments, so it is persisted through that JSON column; when nothing
		/// is stored, the literal default scope string is returned.
		/// </summary>
		public virtual string dynamicScope { get => GetDynamicArgument("dynamicScope") != null ? GetDynamicArgument("dynamicScope").ToString() : "{'sid':1,'data':0}"; 
											 set => SetDynamicArgument("dynamicScope",value); }
		/// <summary>
		/// Also stored in dynamicArguments; Convert accepts whatever numeric type the stored value
		/// has, and a missing value reads as 0.
		/// </summary>
		public virtual long createdBy { get => GetDynamicArgument("createdBy")!= null? Convert.ToInt32(GetDynamicArgument("createdBy")) : 0;
										set => SetDynamicArgument("createdBy",value); }		// optional column to store values
		public virtual Dictionary<string, object> dynamicArguments { get; set; }
		public virtual ReportDetails reportDetails { get; set; }					// rule creator must set this value for correct column values
				
		public virtual int version { get;  set; }

		public virtual bool isFromClient {  get; set; }

		/// <summary>
		/// Backing store for lazy loading; it is not in NotificationRuleMap, so a freshly loaded
		/// rule starts with it null.
		/// </summary>
		public virtual Dictionary<int,NotificationEvent> _notificationEvents { get; set; }
		public virtual Dictionary<int, NotificationEvent> notificationEvents
		{
			get
			{
				// Loads events only for a rule with an id that did not come from the client;
				// otherwise it returns whatever was set, which may be null.
				if (_notificationEvents==null && ruleId!=0 && !isFromClient)
				{
					_notificationEvents = new Dictionary<int, NotificationEvent>();
					var eventList = DBService.FetchDatabaseItems<NotificationEvent>(Restrictions.Eq("ruleId", ruleId),null,1000)
								.OrderBy(x => x.propertyOrder).ToList();
					foreach (var eve in eventList)
					{
						// Events are keyed by attributeId, so a later event for the same attribute
						// replaces an earlier one, and the propertyOrder sort decides which
						// remains.
						_notificationEvents[eve.attributeId] = eve;
					}
				}
				return _notificationEvents;
			}
			set => _notificationEvents = value;		/* atrributeid of notification event, Event obj */
		}
		#endregion

		#region "Public Methods"
		public virtual object GetDynamicArgument(string key)
		{
			return dynamicArguments != null && dynamicArguments.ContainsKey(key) ? dynamicArguments[key] : null;
		}

		public virtual void SetDynamicArgument(string key, object value)
		{
			if (dynamicArguments == null)
				dynamicArguments = new Dictionary<string, object>();

			dynamicArguments[key] = value;
		}


		public virtual List<NotificationEvent> EventList()
		{
			return notificationEvents.Select(x => x.Value).ToList();
		}

        /// <summary>
        /// needed for online reminders and also duePersonnel.mails
        /// </summary>
        /// <returns></returns>
        public virtual string GetEasyReportFilterKey()
		{
            // Builds one "model|attribute;" segment per event, the same format AddRule appends to
            // keys; model "Asset" with attributes "dueDate" and "owner" gives
            // "Asset|dueDate;Asset|owner;".
            string keys = "";
            var reportConfig = ReportConfigCache.Get(reportId, 0);
            foreach (var notificationEvent in notificationEvents)
            {
                string key = string.Join('|', new string[] { reportConfig.persistentModel, notificationEvent.Value.attributeName })+";";
                keys= keys+key;
            }
            return keys;
		}
		#endregion

		#region "Rule specific methods"
        public static List<NotificationRule> GetAddedRules<T>(object refrenceId) where T : class
        {
            // Matches on the "type id" string, so it returns every rule registered for that typed
            // reference, up to 1000.
            List<NotificationRule> rules = DBService.FetchDatabaseItems<NotificationRule>(Restrictions.Eq("callBackReferId", GetCallBackRefrenceId<T>(refrenceId)), null, 1000).ToList();
            return rules;
        }

        public static NotificationRule New(ReportDetails reportDetails, NotificationEvent notifEvent)
		{
			// Returns an unsaved rule with ruleId 0 and a single event; AddRule must be called to
			// persist it.
			return new NotificationRule()
			{
				reportId = reportDetails.reportId,
				reportDetails = reportDetails,
				isActive = true,
				notificationEvents = new Dictionary<int, NotificationEvent>() { { notifEvent.attributeId, notifEvent} },
			};
		}

		public virtual bool AddRule<T>(Func<NotificationCallBackArguments, bool> callBackFunction, object refrenceId,long _createdBy, 
			bool autoExecute = true, List<string> keys=null,bool isDefault=false,List<string> errorMsg = null) where T : class
		{
			var successCount = 0;
			var isRuleAdded = false;
			// Default rules keep no callback, so referId is null and the callback fields stay
			// unset.
			var referId = isDefault ? null : callBackFunction.GetMethodInfo();
		    string persistentModel = ReportConfigCache.Get(this.reportId, 0).persistentModel;
            // The check runs before any sequence value is taken, so a rejected report leaves the
            // id generator untouched.
            if (!NotificationService.GetIsNotificationEnabledReport(this.reportId))
			{
				errorMsg?.Add($"Given Report Id is not supported for reminder sending reportInfo - {this.reportId} : {persistentModel}");
				return false;
			}
			try
			{
				if (isDefault)	// use negative default ids for system rules
					ruleId = ruleId * -1;
				else
				{
					// get new Id
					ruleId = NotificationService.NOTIFICATION_RULE_START_INDEX + SequenceIdGenerator.GetNext<NotificationRule>();
					callBackMethod = referId?.Name;
					callBackMethodClass = referId?.DeclaringType.FullName;
					callBackReferId = GetCallBackRefrenceId<T>(refrenceId);
					this.createdBy = _createdBy;
				}

				foreach (var evt in notificationEvents)
				{
					if (isDefault)
						evt.Value.eventId = evt.Value.eventId * -1;

					// successCount counts only saved events, and keys receive entries only for
					// those events on non-default rules.
					if (evt.Value.SaveEvent(this,isDefault,errorMsg))
					{
						if(!isDefault)
						{
                            if (keys != null)
                                keys.Add($"{persistentModel}|{evt.Value.attributeName};");
						}
						successCount++;
					}
				}
				if(successCount>0) 
				{						
					// The rule row is written only after at least one event is saved, so a rule
					// never exists without events through this path.
					DBService.Insert(this);
					isRuleAdded = true;

					if (this.isActive && autoExecute)
					{
						// Execution runs on a background task, so AddRule returns true before
						// notifications are processed.
						ExecuteTask();
					}
					Log.Info($"NotificationRule Saved RuleId:{this.ruleId} and reportId:{this.reportId}");
					return true;
				}
				else
				{
					errorMsg?.Add("Rule not added due to no valid events present or defined incorrectly.");
					if(!isDefault)
						SequenceIdGenerator.SetPrevious<NotificationRule>();	// adjust incremented index in above
				}
			}
			catch (Exception e)
			{
				if(errorMsg != null)
				{
					if(isDefault)
						errorMsg?.Add($"Failed to add Default Notification. Is error in rule? {!isRuleAdded}. Total events - {notificationEvents.Keys.Count}. Event added - {successCount}");
					else
						errorMsg?.Add($"Rule added - {isRuleAdded}. total events - {notificationEvents.Keys.Count}. Event added - {successCount}");
                }
				Log.Exception(e);
				//error in adding some events, delete if any got added for this rule
				foreach (var evt in notificationEvents)		// not errorMsg append should disturb this loop; thats why we follow this way 
				{
					evt.Value.DeleteEvent(); 
					successCount--;
					if (successCount <= 0)
						break;
				}
			}
			return false;
		}

		public virtual void ExecuteTask()
		{
			// The task is started and not awaited; any exception stays inside it and is only
			// logged.
			new System.Threading.Tasks.Task(() =>
			{
				try
				{
					NotificationService.ExecuteNotificationRule(this, true, false);

					Log.Preview($"Successfully Executed rule - {ruleId}");
				}
				catch (Exception e)
				{
					Log.Exception(e,$"Unable to execute notification rule - {ruleId}");
				}
			}).Start();
		}

		public virtual void UpdateRule()
		{
			/* get previous rule*/
			NotificationRule prevRule = DBService.FetchDatabaseFirstItem<NotificationRule>(Restrictions.Eq("ruleId", ruleId));
			var eventlist = this.EventList();
			// Except compares events by NotificationEvent's own equality, so stored events missing
			// from the current set are deleted.
			foreach (var evt in prevRule.EventList().Except(eventlist).ToList())
			{
				//remove deleted events
				evt.DeleteEvent();
            }	
			foreach (var evt in eventlist)
			{
				// may be new or updated
				evt.UpdateEvent(this);
			}
			// The cache entry is dropped before the update, so the next GetRule reloads the
			// changed rule from the database.
			NotificationRule.ClearFromCache(ruleId);
            DBService.Update(this);
			if (isActive)
			{
				ExecuteTask();
                Log.Preview("NotificationRule sucessfully initialized.");
            }
		}

		public static void DeleteRule<T>(object refId) where T : class
		{
			// might be more than one,
			var oldList = GetAddedRules<T>(refId);
			foreach(var oldRule in oldList)
			{
				oldRule.DeleteRule();
			}
		}

		public virtual void DeleteRule()
		{
			foreach (var evt in notificationEvents)									// first delete events
			{
				evt.Value.DeleteEvent();	// this will take care from not deleting, if any event is still used by other rules.
			}
			// Dropping the cache entry keeps GetRule from returning the deleted rule.
			ClearFromCache(ruleId);
			DBService.Delete(this);													// then delete the rule
		}
		public virtual List<string> GetEventAttributeNames()
		{
			return notificationEvents.Values.Select(x => x.attributeName).ToList();
		}

		public static void ClearFromCache(long ruleId)
		{
			// ruleCache is a plain Dictionary, so access to it is guarded by ruleCacheLock.
			lock (ruleCacheLock)
			{
				if(ruleCache.ContainsKey(ruleId))
				{
					ruleCache.Remove(ruleId);
				}
			}
		}

		public static void UpdateStatus<T>(object refId, bool status) where T : class
		{
			// might be more than one, shnould be one
			var oldList = GetAddedRules<T>(refId);
			foreach (var rule in oldList)
			{
				rule.UpdateStatus(status);
			}
		}

		public virtual void UpdateStatus(bool status)
		{
			this.isActive = status;
			foreach (var evt in notificationEvents)									// Update status of events too if rule is updated
			{
				// Events are unscheduled for both status values; when the rule is enabled,
				// ExecuteTask below schedules them again.
				evt.Value.UnscheduleEvents(false);	
			}
			ClearFromCache(ruleId);
			DBService.Update(this);
			if (status)
			{
				ExecuteTask();
			}
		}

		public static string GetCallBackRefrenceId<T>(object id)
		{
			// The reference id is built as "{typeof(T).FullName} {id}", so Foo.Asset with 42
			// yields "Foo.Asset 42".
			return string.Format("{0} {1}", typeof(T).FullName, id);
		}

		public static NotificationRule GetRule(long id)
		{
			// Id 0 marks an unsaved rule and is never looked up.
			if (id == 0) return null;
			lock (ruleCacheLock)
			{
				if (!ruleCache.ContainsKey(id))
				{
					// The database is read while the lock is held, so concurrent misses for the
					// same id fetch it once; an id that is not found is not cached and is queried
					// again on every call.
					NotificationRule rule = DBService.FetchDatabaseFirstItem<NotificationRule>(Restrictions.Eq("ruleId", id));
					if (rule == null)
					{
						Log.Error($"Notification rule with id - {id} not found.");
						return null;
					}
					ruleCache.Add(id, rule);
				}
				return ruleCache[id];
			}
		}
		#endregion
		public override bool Equals(object obj)
		{
			if (obj is NotificationRule)
			{
				NotificationRule rule = (NotificationRule)obj;
				// Identity rests only on ruleId, so two unsaved rules with id 0 compare equal;
				// GetHashCode follows the same id to stay consistent with Equals.
				return rule?.ruleId == this.ruleId;
			}
			return false;
		}
		public override int GetHashCode()
		{
			return ruleId.ToString().GetHashCode();
		}
	}
	public class NotificationRuleMap : ClassMapping<NotificationRule>
	{
		public NotificationRuleMap()
		{
			Id(x => x.ruleId);
			Property(x => x.reportId);
			Property(x => x.callBackMethod);
			Property(x => x.callBackMethodClass);
			Property(x => x.callBackReferId);
			Property(x => x.isActive);
			Property(x => x.version);
			Property(x => x.bufferNotification);

			// authorId, notificationEvents and isFromClient have no mapping here; dynamicScope and
			// createdBy persist only as entries of this JSON dictionary.
			Property(x => x.dynamicArguments, map => { map.Type<JsonType<Dictionary<string, object>>>(); map.Column(col => col.SqlType("json")); });
			Property(x => x.reportDetails, map => { map.Type<JsonType<ReportDetails>>(); map.Column(col => col.SqlType("json")); });
		}
	}

}
