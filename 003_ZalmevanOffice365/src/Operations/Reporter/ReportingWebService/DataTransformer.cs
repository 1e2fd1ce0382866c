/*
 * Reshapes raw report rows from the database into per-group transform records, whose counter
 * properties are named after direction and event type, and then saves them. A static map from a
 * report type name to a transform routine lets Do dispatch by name, running the routine inside
 * ExceptionUtil.Try. Most routines read rows sorted so that each group comes in one unbroken run,
 * fill one transform object until the group key changes, write it, and write the last one after
 * the loop. Each property name is looked up through TypeDescriptor, and a name that is not found
 * is logged and skipped. Transform_MailDetailATP instead counts per local day in a dictionary, and
 * Transform_MailTrafficSummary has no entry in the map, so it runs only when called directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;

using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Quartz.Core;
using Zalmevan.Common;
using Zalmevan.Common.Constants;

using Zalmevan.Office365.Operations.Reporter.ReportingWebService.Config;
using static Zalmevan.Office365.Operations.CommonLib.Config.Office365Constants;

using System.ComponentModel;
using ReportRecord = Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService;

public class DataTransformer
{
	/// <summary>
	/// Keys are the short Type.Name of the ReportRecord nested types, so callers of Do must pass
	/// that short name rather than a full type name.
	/// </summary>
	private static Dictionary<string, Action<int, DateTime>> transformer;

	/// <summary>
	/// Runs before the class is first used, so Do always sees a populated map.
	/// </summary>
	static DataTransformer()
	{
		Initialize();
	}

	/// <summary>
	/// Builds a new dictionary each time, so calling it again replaces the map; indexer assignment
	/// also means a repeated key overwrites instead of throwing.
	/// </summary>
	public static void Initialize()
	{
		transformer = new Dictionary<string, Action<int, DateTime>>();
		transformer[typeof(ReportRecord.MailDetailATP).Name] = Transform_MailDetailATP;
		transformer[typeof(ReportRecord.MailTrafficTop).Name] = Transform_MailTrafficTop;
		transformer[typeof(ReportRecord.MailTraffic).Name] = Transform_MailTraffic;
		transformer[typeof(ReportRecord.MailTrafficATP).Name] = Transform_MailTrafficATP;
		transformer[typeof(ReportRecord.MailflowStatus).Name] = Transform_MailflowStatus;
		transformer[typeof(ReportRecord.MailTrafficPolicy).Name] = Transform_MailTrafficPolicy;
		transformer[typeof(ReportRecord.ConnectionbyClientType).Name] = Transform_ConnectionByClientType;
		transformer[typeof(ReportRecord.ConnectionbyClientTypeDetail).Name] = Transform_ConnectionByClientTypeDetail;
	}

	/// <summary>
	/// A type with no entry does nothing at all.
	/// </summary>
	public static void Do(string type, int tenantId, DateTime date)
	{
		if (transformer.ContainsKey(type))
			ExceptionUtil.Try(() => transformer[type](tenantId, date));
	}

	/// <summary>
	/// Builds one monthly MailTrafficTopTransform per Date and Name from the given tenant's rows on
	/// or after date; tenantId 0 matches only rows stored with TenantId 0.
	/// </summary>
	public static void Transform_MailTrafficTop(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		{
			// Sorting by Date then Name keeps each Date and Name pair together; without it a pair
			// split across the sequence would be inserted more than once.
			var items = session.Query<ReportRecord.MailTrafficTop>().OrderBy(s => s.Date).
			ThenBy(s => s.Name).ThenBy(s => s.EventTypeId).ThenBy(s => s.DirectionId)
			.Where(s => s.TenantId == tenantId && s.Date >= date);

			ReportRecord.MailTrafficTopTransform addedItem = null;
			// Property descriptors are read once from a throwaway instance and then looked up by
			// name for every row.
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.MailTrafficTopTransform());
			foreach (var item in items)
			{
				// A change of Date or Name closes the current group, which is inserted before a
				// new one starts.
				if (addedItem != null && (item.Date != addedItem.Date || item.Name != addedItem.Name))
				{
					DBService.Insert(addedItem, false);
					addedItem = null;
				}

				if (addedItem == null)
				{
					addedItem = new() { TenantId = tenantId, Period =(int)PeriodType.Monthly, Name = item.Name, Date = item.Date };
				}

				// DirectionId 0 gives "Ib" and any other value gives "Ob".
				var type = item.DirectionId == 0 ? "Ib" : "Ob";
				var eventType = (MailEventTypes)item.EventTypeId;

				var property = type + eventType.ToString();
				// The collection indexer returns null for an unknown name, so such rows are logged
				// and dropped; SetValue overwrites, so two rows mapping to one property keep the
				// later count.
				if (propertyDescriptor[property] != null)
					propertyDescriptor[property].SetValue(addedItem, item.MessageCount);
				else
					Log.Error($"'{property}' Property Not Found in MailTrafficTop");
			}
			// Writes the final group, which no key change would otherwise flush.
			if (addedItem != null)
				DBService.Insert(addedItem, false);
		}
	}

	/// <summary>
	/// Walks each local calendar day from date's day through today inclusive and saves one set of
	/// per-address and per-malware summary records for each day.
	/// </summary>
	public static void Transform_MailDetailATP(int tenantId, DateTime date)
	{
		var nextDate = DateTime.Now.Date;
		// date is converted to local time before truncation, so the first day is the local day
		// that contains it.
		var firstDate = date.ToLocalTime().Date;

		for (var transformOn = firstDate; transformOn <= nextDate; transformOn = transformOn.AddDays(1))
		{
			// The local day is turned into a UTC window of [start, start + 1 day); for example, at
			// UTC+2 the local midnight becomes 22:00 UTC on the day before.
			var expression = Restrictions.Where<ReportRecord.MailDetailATP>
			(x => x.TenantId == tenantId && x.Date >= transformOn.ToUniversalTime() && x.Date < transformOn.ToUniversalTime().AddDays(1));

			// Addresses and malware names share this one dictionary, so an address equal to a
			// malware name would add to the same record.
			var trafficSummaryTransform = new Dictionary<string, ReportRecord.MailTrafficSummaryTransform>();

			foreach (var item in DBService.FetchDatabaseItems<ReportRecord.MailDetailATP>(expression))
			{
				try
				{
					String recipient = null;
					// Inbound rows count against the lowercased recipient and outbound rows
					// against the sender; a null address becomes the empty-string key, and other
					// DirectionId values skip the address counters.
					if (item.DirectionId == 0)
					{
						recipient = item.RecipientAddress?.ToLower() ?? "";
						if (!trafficSummaryTransform.ContainsKey(recipient))
							trafficSummaryTransform.Add(recipient,
							new ReportRecord.MailTrafficSummaryTransform() { TenantId = tenantId, Date = transformOn, Name = recipient });

						var newItem = trafficSummaryTransform[recipient];

						newItem.TopMailRecipient++;
						// VerdictSourceId 2, 3 and 4 raise the spam, phish and malware counters;
						// any other value raises only the total mail count.
						trafficSummaryTransform[recipient].TopSpamRecipient += item.VerdictSourceId == 2 ? 1 : 0;
						trafficSummaryTransform[recipient].TopPhishRecipient += item.VerdictSourceId == 3 ? 1 : 0;
						trafficSummaryTransform[recipient].TopMalwareRecipient += item.VerdictSourceId == 4 ? 1 : 0;
					}
					else if (item.DirectionId == 1)
					{
						String sender = item.SenderAddress?.ToLower() ?? "";
						if (!trafficSummaryTransform.ContainsKey(sender))
							trafficSummaryTransform.Add(sender,
							new ReportRecord.MailTrafficSummaryTransform() { TenantId = tenantId, Date = transformOn, Name = sender });

						var newItem = trafficSummaryTransform[sender];

						newItem.TopMailSender++;
						trafficSummaryTransform[sender].TopSpamSender += item.VerdictSourceId == 2 ? 1 : 0;
						trafficSummaryTransform[sender].TopPhishSender += item.VerdictSourceId == 3 ? 1 : 0;
						trafficSummaryTransform[sender].TopMalwareSender += item.VerdictSourceId == 4 ? 1 : 0;
					}

					// Malware gets its own record keyed by its name exactly as stored, without
					// lowercasing; direction 0 adds to received and 1 to sent, while TopMalware
					// counts every direction.
					if (!string.IsNullOrEmpty(item.MalwareName))
					{
						if (!trafficSummaryTransform.ContainsKey(item.MalwareName))
						{
							trafficSummaryTransform.Add(item.MalwareName,
							new ReportRecord.MailTrafficSummaryTransform() { TenantId = tenantId, Date = transformOn, Name = item.MalwareName });
						}

						var newItem = trafficSummaryTransform[item.MalwareName];

						newItem.TopMalware++;
						if (item.DirectionId == 0) trafficSummaryTransform[item.MalwareName].TopMalwareReceived++;
						if (item.DirectionId == 1) trafficSummaryTransform[item.MalwareName].TopMalwareSent++;
					}
				}
				catch (Exception ex)
				{
					// A failing row is logged and the loop moves on, so one bad row does not lose
					// the rest of the day.
					Log.Exception(ex, "Exception occurs while traforming data " + item.ToJsonString(true));
				}
			}
			// Saves once per day, and a day with no rows passes an empty list.
			DBService.BulkSaveOrUpdate(trafficSummaryTransform.Values.ToList());
		}
	}

	/// <summary>
	/// Turns MailTrafficSummary rows, each holding one Category per row, into one
	/// MailTrafficSummaryTransform per tenant, SummaryDate and C1, all within a single transaction.
	/// </summary>
	public static void Transform_MailTrafficSummary(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		using (var transaction = session.BeginTransaction())
		{
			// Tenant id 0 means every tenant; the ordering below starts with TenantId, so
			// grouping uses tenant, Date and C1.
			var criterion = tenantId == 0 ? Restrictions.Ge("SummaryDate", date) : Restrictions.And(Restrictions.Ge("SummaryDate", date), Restrictions.Eq("TenantId", tenantId));

			// Category comes last in the sort only to order rows inside a group; the group break
			// uses the first three keys.
			var orderBy = new List<Order>() { Order.Asc("TenantId"), Order.Asc("SummaryDate"), Order.Asc("C1"), Order.Asc("Category") };

			ReportRecord.MailTrafficSummaryTransform addedItem = null;
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.MailTrafficSummaryTransform());

			foreach (var item in DBService.FetchDatabaseItems<ReportRecord.MailTrafficSummary>(criterion, orderBy))
			{
				// Keys match the first three sort columns, so each group is saved exactly once.
				if (addedItem != null && (item.TenantId != addedItem.TenantId || item.SummaryDate != addedItem.Date || item.C1 != addedItem.Name))
				{
					session.SaveOrUpdate(addedItem);
					addedItem = null;
				}

				if (addedItem == null)
				{
					addedItem = new()
					{
						TenantId = item.TenantId,
						Name = item.C1,
						Date = item.SummaryDate
					};
				}

				// Category names the property to set; categories containing "Hits" take C3 and all
				// others take C2, and a value that Convert.ToInt32 cannot parse throws here before
				// the commit.
				if (propertyDescriptor[item.Category] != null)
					propertyDescriptor[item.Category].SetValue(addedItem, item.Category.Contains("Hits") ? Convert.ToInt32(item.C3) : Convert.ToInt32(item.C2));
				else
					Log.Error($"'{item.Category}' Property Not Found in MailTrafficTop");
			}

			if (addedItem != null)
			{
				session.SaveOrUpdate(addedItem);
			}
			// Commits all saved groups together at the end.
			transaction.Commit();
		}
	}

	/// <summary>
	/// Builds one monthly MailTrafficTransform per date for the given tenant, setting a property
	/// for each event type and direction found on that date.
	/// </summary>
	public static void Transform_MailTraffic(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		{
			var items = session.Query<ReportRecord.MailTraffic>().OrderBy(s => s.Date).
			ThenBy(s => s.EventType).ThenBy(s => s.DirectionId)
			.Where(s => s.TenantId == tenantId && s.Date >= date);

			ReportRecord.MailTrafficTransform addedItem = null;
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.MailTrafficTransform());
			foreach (var item in items)
			{
				if (addedItem != null && item.Date != addedItem.Date)
				{
					DBService.Insert(addedItem, false);
					addedItem = null;
				}

				if (addedItem == null)
				{
					addedItem = new ReportRecord.MailTrafficTransform() { TenantId = tenantId, Period = (int)PeriodType.Monthly, Date = item.Date };
				}

				// Hyphens are removed, not turned into spaces, before the space-separated text is
				// camel-cased, which differs from the ATP routine below.
				var property = (item.DirectionId == 0 ? "Ib" : "Ob") + StringUtil.CharSeparatedToCamelCase(item.EventType.Replace("-", ""), ' ');

				if (propertyDescriptor[property] != null)
					propertyDescriptor[property].SetValue(addedItem, item.MessageCount);
				else
					Log.Error($"'{property}' Property Not Found in MailTraffic");
			}
			if (addedItem != null)
				DBService.Insert(addedItem, false);
		}
	}

	/// <summary>
	/// Groups MailTrafficATP rows by tenant, date and verdict source, sets a property per direction
	/// and event type, and also adds the counts into spam, phish or malware category totals;
	/// tenantId 0 covers all tenants.
	/// </summary>
	public static void Transform_MailTrafficATP(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		using (var transaction = session.BeginTransaction())
		{
			var criterion = tenantId == 0 ? Restrictions.Ge("Date", date) : Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Ge("Date", date));

			var orderBy = new List<Order>() { Order.Asc("TenantId"), Order.Asc("Date"), Order.Asc("VerdictSourceId"), Order.Asc("EventType"), Order.Asc("DirectionId") };

			ReportRecord.MailTrafficATPTransform addedItem = null;
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.MailTrafficATPTransform());
			foreach (var item in DBService.FetchDatabaseItems<ReportRecord.MailTrafficATP>(criterion, orderBy))
			{
				// Grouped by tenant, date and verdict source; the ordering puts VerdictSourceId right
				// after Date so each group arrives contiguously.
				if (addedItem != null && (item.TenantId != addedItem.TenantId || item.Date != addedItem.Date || item.VerdictSourceId != addedItem.VerdictSourceId))
				{
					session.SaveOrUpdate(addedItem);
					addedItem = null;
				}

				if (addedItem == null)
				{
					addedItem = new()
					{
						TenantId = item.TenantId,
						VerdictSourceId = item.VerdictSourceId,
						VerdictSource = item.VerdictSource,
						Date = item.Date
					};
				}

				// Any DirectionId other than 0 or 1 gets the "Io" prefix.
				var directionType = item.DirectionId == 0 ? "Ib" : item.DirectionId == 1 ? "Ob" : "Io";
				// Hyphens become spaces here, so each hyphen-joined part becomes its own
				// camel-case word.
				var property = directionType + StringUtil.CharSeparatedToCamelCase(item.EventType.Replace("-", " "), ' ');
				// The named property is overwritten with this row's count, while the category
				// totals below accumulate with += across the group.
				if (propertyDescriptor[property] != null)
					propertyDescriptor[property].SetValue(addedItem, item.MessageCount);
				else
					Log.Error($"'{property}' Property Not Found in MailTrafficATP");

				//Spam
				if (item.VerdictSourceId == 2 && property.ContainsAnyOf("Bulk",
				"Reputation",
				"Filter",
				"FingerprintMatching",
				"MixedAnalysisDetection"))
				{
					// Matching is by substring of the built property name, so one row can feed
					// several totals; a name holding both "Bulk" and "Filter" adds its count to
					// BulkSpam and FilteredSpam.
					addedItem.BulkSpam += property.Contains("Bulk") ? item.MessageCount : 0;
					addedItem.ReputationSpam += property.Contains("Reputation") ? item.MessageCount : 0;
					addedItem.FilteredSpam += property.Contains("Filter") ? item.MessageCount : 0;
					addedItem.OtherSpam += property.ContainsAnyOf("MixedAnalysisDetection", "FingerprintMatching") ? item.MessageCount : 0;
				}
				//Phish
				else if (item.VerdictSourceId == 3 && property.ContainsAnyOf("Spoof", "Filter",
				"Impersonation",
				"Reputation",
				"Detonation",
				"File",
				"URL",
				"Campaign",
				"FingerprintMatching",
				"MixedAnalysisDetection"))
				{
					// Both the phish and malware branches test "Reputation", "File" and "URL" the
					// same way, so the verdict source alone decides which set of totals a row
					// feeds.
					addedItem.SpoofPhish += property.Contains("Spoof") ? item.MessageCount : 0;
					addedItem.FilteredPhish += property.Contains("Filter") ? item.MessageCount : 0;
					addedItem.ImpersonationPhish += property.Contains("Impersonation") ? item.MessageCount : 0;
					addedItem.ReputationPhish += property.Contains("Reputation") ? item.MessageCount : 0;
					addedItem.DetonationPhish += property.Contains("Detonation") ? item.MessageCount : 0;
					addedItem.FilePhish += property.Contains("File") ? item.MessageCount : 0;
					addedItem.URLPhish += property.Contains("URL") ? item.MessageCount : 0;
					addedItem.CampaignAndOtherPhish += property.ContainsAnyOf("Campaign", "MixedAnalysisDetection", "FingerprintMatching") ? item.MessageCount : 0;
				}
				//Malware
				else if (item.VerdictSourceId == 4 && property.ContainsAnyOf("Engine",
				"Detonation",
				"Reputation",
				"File",
				"URL",
				"Campaign"))
				{
					addedItem.MalwareEngine += property.Contains("Engine") ? item.MessageCount : 0;
					addedItem.DetonationMalware += property.Contains("Detonation") ? item.MessageCount : 0;
					addedItem.ReputationMalware += property.Contains("Reputation") ? item.MessageCount : 0;
					addedItem.FileMalware += property.Contains("File") ? item.MessageCount : 0;
					addedItem.URLMalware += property.Contains("URL") ? item.MessageCount : 0;
					addedItem.CampaignMalware += property.Contains("Campaign") ? item.MessageCount : 0;
				}
				else if (item.VerdictSourceId.EqualsAnyOf(new int[] { 2, 3, 4 }))
				{
					// Only verdicts 2 to 4 with no matching keyword are logged; other verdict
					// sources still set their property but feed no totals.
					Log.Error($"'{property}' Property Not Matched to any of the Spam, Phish or Malware category");
				}
			}
			if (addedItem != null)
			{
				session.SaveOrUpdate(addedItem);
			}
			transaction.Commit();
		}
	}

	/// <summary>
	/// Builds one MailTrafficPolicyTransform per tenant, date and policy name, where the name comes
	/// from a DLP policy or, when that is empty, a transport rule.
	/// </summary>
	public static void Transform_MailTrafficPolicy(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		using (var transaction = session.BeginTransaction())
		{
			var criterion = tenantId == 0 ? Restrictions.Ge("Date", date) : Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Ge("Date", date));

			var orderBy = new List<Order>() { Order.Asc("TenantId"), Order.Asc("Date"), Order.Asc("DlpPolicy"), Order.Asc("TransportRule"), Order.Asc(("EventType")), Order.Asc("DirectionId") };

			ReportRecord.MailTrafficPolicyTransform addedItem = null;
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.MailTrafficPolicyTransform());
			foreach (var item in DBService.FetchDatabaseItems<ReportRecord.MailTrafficPolicy>(criterion, orderBy))
			{
				// The && binds tighter than ||, so a new group starts on a new tenant or date, or
				// when neither DlpPolicy nor TransportRule equals the current Name; a row matching
				// either one keeps filling the current group.
				if (addedItem != null && (item.TenantId != addedItem.TenantId || item.Date != addedItem.Date || item.DlpPolicy != addedItem.Name && item.TransportRule != addedItem.Name))
				{
					session.SaveOrUpdate(addedItem);
					addedItem = null;
				}

				if (addedItem == null)
				{
					// The same empty-DlpPolicy test sets both Name and PolicyType, so a row with
					// both values is filed as DLP under the DlpPolicy name.
					addedItem = new()
					{
						TenantId = item.TenantId,
						Name = !string.IsNullOrEmpty(item.DlpPolicy) ? item.DlpPolicy : item.TransportRule,
						PolicyType = !string.IsNullOrEmpty(item.DlpPolicy) ? enReportingPolicyType.DLP : enReportingPolicyType.TransportRule,
						Date = item.Date
					};
				}

				// Only two prefixes exist here, so a DirectionId of 2 would be written as "Ob"
				// rather than "Io".
				var type = item.DirectionId == 0 ? "Ib" : "Ob";

				// EventType is appended as stored, with no hyphen removal or camel casing.
				var property = type + item.EventType;
				if (propertyDescriptor[property] != null)
					propertyDescriptor[property].SetValue(addedItem, item.MessageCount);
				else
					Log.Error($"'{property}' Property Not Found in MailTrafficATP");
			}
			if (addedItem != null)
			{
				session.SaveOrUpdate(addedItem);
			}
			transaction.Commit();
		}
	}

	/// <summary>
	/// Writes one MailflowStatusTransform per tenant and date, inside one transaction; tenantId 0
	/// selects every tenant.
	/// </summary>
	public static void Transform_MailflowStatus(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		using (var transaction = session.BeginTransaction())
		{
			var criterion = tenantId == 0 ? Restrictions.Ge("Date", date) : Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Ge("Date", date));

			var orderBy = new List<Order>() { Order.Asc("TenantId"), Order.Asc("Date"), Order.Asc("EventType"), Order.Asc("DirectionId") };

			ReportRecord.MailflowStatusTransform addedItem = null;
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.MailflowStatusTransform());
			foreach (var item in DBService.FetchDatabaseItems<ReportRecord.MailflowStatus>(criterion, orderBy))
			{
				// One status row per tenant and date holding all event types for both directions.
				if (addedItem != null && (item.TenantId != addedItem.TenantId || item.Date != addedItem.Date))
				{
					session.SaveOrUpdate(addedItem);
					addedItem = null;
				}

				if (addedItem == null)
				{
					addedItem = new()
					{
						TenantId = item.TenantId,
						Date = item.Date
					};
				}

				var directionType = item.DirectionId == 0 ? "Ib" : item.DirectionId == 1 ? "Ob" : "Io";
				// As in the policy routine, EventType must already match the property suffix
				// exactly.
				var property = directionType + item.EventType;

				if (propertyDescriptor[property] != null)
					propertyDescriptor[property].SetValue(addedItem, item.MessageCount);
				else
					Log.Error($"'{property}' Property Not Found in MailTraffic");
			}
			if (addedItem != null)
			{
				session.SaveOrUpdate(addedItem);
			}
			transaction.Commit();
		}
	}

	/// <summary>
	/// Builds one ConnectionByClientTypeTransform per date for the given tenant, with one property
	/// per client type holding its count.
	/// </summary>
	public static void Transform_ConnectionByClientType(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		{
			var items = session.Query<ReportRecord.ConnectionbyClientType>().OrderBy(s => s.Date)
			.Where(s => s.TenantId == tenantId && s.Date >= date);

			ReportRecord.ConnectionByClientTypeTransform addedItem = null;
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.ConnectionByClientTypeTransform());
			foreach (var item in items)
			{
				if (addedItem != null && item.Date != addedItem.Date)
				{
					DBService.Insert(addedItem, false);
					addedItem = null;
				}

				if (addedItem == null)
				{
					addedItem = new() { TenantId = tenantId, Date = item.Date };
				}


				// ClientType is used verbatim as the property name; a later row with the same
				// ClientType on the same date overwrites the earlier count.
				if (propertyDescriptor[item.ClientType] != null)
					propertyDescriptor[item.ClientType].SetValue(addedItem, item.Count);
				else
					Log.Error($"'{item.ClientType}' Property Not Found in ConnectionByClientTypeTransform");
			}
			if (addedItem != null)
				DBService.Insert(addedItem, false);
		}
	}

	/// <summary>
	/// Like the routine above, but with one record per date and WindowsLiveID.
	/// </summary>
	public static void Transform_ConnectionByClientTypeDetail(int tenantId, DateTime date)
	{
		using (var session = DBService.GetSession(false))
		{
			// Sorting by WindowsLiveID within each Date keeps each pair together for the group
			// break below.
			var items = session.Query<ReportRecord.ConnectionbyClientTypeDetail>().OrderBy(s => s.Date).
			ThenBy(s => s.WindowsLiveID)
			.Where(s => s.TenantId == tenantId && s.Date >= date);

			ReportRecord.ConnectionByClientTypeDetailTransform addedItem = null;
			var propertyDescriptor = System.ComponentModel.TypeDescriptor.GetProperties(new ReportRecord.ConnectionByClientTypeDetailTransform());
			foreach (var item in items)
			{
				// A change of either Date or WindowsLiveID inserts the current record and starts a
				// new one.
				if (addedItem != null && (item.Date != addedItem.Date || item.WindowsLiveID != addedItem.WindowsLiveID))
				{
					DBService.Insert(addedItem, false);
					addedItem = null;
				}

				if (addedItem == null)
				{
					addedItem = new() { TenantId = tenantId, Date = item.Date, WindowsLiveID = item.WindowsLiveID };
				}

				if (propertyDescriptor[item.ClientType] != null)
					propertyDescriptor[item.ClientType].SetValue(addedItem, item.Count);
				else
					Log.Error($"'{item.ClientType}' Property Not Found in ConnectionByClientTypeDetailTransform");
			}
			if (addedItem != null)
				DBService.Insert(addedItem, false);
		}
	}
}
