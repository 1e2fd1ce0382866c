/*
 * Turns one audit-log field into the key of the object an audit event changed, through static
 * methods that share a (string, dynamic auditRow) signature. Most deserialize the field as a JSON
 * list of dictionaries and read one entry's value. Others query the database, or reuse the
 * administrative unit id that ScopedRoleEventCondition cached for the same audit row object. Most
 * failures yield Guid.Empty, but the two target readers let JSON and key errors reach their
 * caller.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Office365.Exchange.PersistentObjects;

namespace Zalmevan.Office365.ChangeManagement
{
    public class PrimaryKeyParse
	{
		/// <summary>
		/// Returns the ID of the second target entry, counting from 1, or Guid.Empty when the list
		/// has fewer than two entries; for [{ID:a},{ID:b}] the loop skips a and parses b.
		/// </summary>
		public static Guid GetObjectIdFromTarget(string auditLocation, dynamic auditRow)
		{
			var target = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(auditLocation);
			var auditLocationInt = 1;
			Guid memberId = Guid.Empty;

			foreach (var item in target)
			{ 
			   if(auditLocationInt == 2)
				{
					memberId = Guid.Parse(item["ID"].ToString());
					break;
				}
			   auditLocationInt++;
			}

			return memberId;
		}

		/// <summary>
		/// Parses the value of the first entry whose Name ends in ".ObjectID", or returns
		/// Guid.Empty when no entry matches.
		/// </summary>
		public static Guid GetSPARolesUserId(string modifiedProperties, dynamic auditRow)
		{
			try
			{
				var modifiedProps = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(modifiedProperties);
				foreach (var item in modifiedProps)
				{
					if (item.ContainsKey("Name") && item["Name"].ToString().EndsWith(".ObjectID"))
					{
						// NewValue is used unless it is blank, then OldValue; if both are blank
						// the value is null, Guid.Parse throws, and the catch returns Guid.Empty.
						var userIdValue = !string.IsNullOrWhiteSpace(item.GetValueOrDefault("NewValue")?.ToString()) ? item["NewValue"].ToString() : !string.IsNullOrWhiteSpace(item.GetValueOrDefault("OldValue")?.ToString()) ? item["OldValue"].ToString() : null;
						return Guid.Parse(userIdValue);
					}
				}
				return Guid.Empty;
			}
			catch (Exception ex)
			{
				Log.PuruleError(ex.ToJsonString());
				return Guid.Empty;
			}
		}

		/// <summary>
		/// Same scheme as GetSPARolesUserId, but Name must equal "AppRole.Id" exactly.
		/// </summary>
		public static Guid GetSPAppRoleId(string modifiedProperties, dynamic auditRow)
		{
			try
			{
				var modifiedProps = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(modifiedProperties);
				foreach (var item in modifiedProps)
				{
					if (item.ContainsKey("Name") && item["Name"].ToString().Equals("AppRole.Id"))
					{
						var appRoleId = !string.IsNullOrWhiteSpace(item.GetValueOrDefault("NewValue")?.ToString()) ? item["NewValue"].ToString() : !string.IsNullOrWhiteSpace(item.GetValueOrDefault("OldValue")?.ToString()) ? item["OldValue"].ToString() : null;
						return Guid.Parse(appRoleId);
					}
				}
				return Guid.Empty;
			}
			catch (Exception ex)
			{
				Log.PuruleError(ex.ToJsonString());
				return Guid.Empty;
			}
		}

		public static Guid GetScopedRoleAdministrativeUnitId(string correlationId, dynamic auditRow)
		{
			try
			{
				// A hit means IsAdministrativeUnitScope already resolved the unit for this same
				// row object, so the lookup is not repeated.
				if (ScopedRoleEventCondition.TryGetResolvedAdministrativeUnitId(auditRow, out Guid resolvedAdministrativeUnitId))
				{
					return resolvedAdministrativeUnitId;
				}

				// Without a cached value, the unit is resolved here from the second target entry,
				// with correlationId in the place where the condition passes InterSystemsId.
				var auditEvent = (AzureActiveDirectory)auditRow;
				var memberId = GetObjectIdFromTarget(auditEvent.T_Target, auditRow);
				if (memberId != Guid.Empty)
				{
					return AdministrativeUnitRoleAssignment.ResolveAdministrativeUnitId(auditEvent.TenantId, correlationId, auditEvent.Operation, memberId);
				}

				Log.PuruleError($"Member not found in scoped role audit {auditEvent.Id}: target {auditEvent.T_Target}");
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			return Guid.Empty;
		}

		/// <summary>
		/// Unlike the other modified-property readers, a value that doesn't parse is skipped and
		/// the scan moves on to the next Name ending in "TemplateId".
		/// </summary>
		public static Guid GetScopedRoleTemplateId(string modifiedProperties, dynamic auditRow)
		{
			try
			{
				var modifiedProps = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(modifiedProperties);
				foreach (var item in modifiedProps)
				{
					if (!item.ContainsKey("Name") || !item["Name"].ToString().EndsWith("TemplateId"))
					{
						continue;
					}

					string roleTemplateIdValue = item.GetValueOrDefault("NewValue")?.ToString();
					if (roleTemplateIdValue.IsNullOrEmpty())
					{
						roleTemplateIdValue = item.GetValueOrDefault("OldValue")?.ToString();
					}

					// Trimming double quotes lets a value stored as a quoted string still parse.
					if (Guid.TryParse(roleTemplateIdValue?.Trim('"'), out var roleTemplateId))
					{
						return roleTemplateId;
					}
				}
			}
			catch (Exception ex)
			{
				Log.PuruleError(ex.ToJsonString());
			}
			return Guid.Empty;
		}

		public static Guid GetMailboxGuidFromUPN(string upn, dynamic auditRow)
		{
			dynamic dataFromDB = null;
			var type = typeof(Mailbox);
			try
			{
				// A GUID input is matched against UserId; a parse failure or any other exception
				// here moves the search to UserPrincipalName or DisplayName in the catch.
				var mailboxId = Guid.Parse(upn);
				dataFromDB = DBService.FetchDatabaseItemsForType(type, Restrictions.Eq("UserId", mailboxId), null, 1000).FirstOrDefault();

			}
			catch
			{
				dataFromDB = DBService.FetchDatabaseItemsForType(type, Restrictions.Or(Restrictions.Eq("UserPrincipalName", upn), Restrictions.Eq("DisplayName", upn)), null, 1000).FirstOrDefault();
			}

			if (dataFromDB == null)
			{
				return Guid.Empty;
			}

			// The first match's Guid is returned, or Guid.Empty when neither query finds a row.
			return dataFromDB.Guid;

		}

		public static Guid GetTeamsGuidFromInternalId(string teamsInternalId, dynamic auditRow)
		{
			try
			{
				var restriction = Restrictions.Eq("internalId", teamsInternalId);
				Type type = typeof(Teams);
				dynamic dataFromDB = null;

				if (type != null)
				{
					dataFromDB = DBService.FetchDatabaseItemsForType(type, restriction, null, 1000)?.FirstOrDefault();
				}


				if (dataFromDB == null)
				{
					// With no live row, the same internalId restriction is tried on the snapshot
					// type that SnapshotConfig maps Teams to for OFFICE365, if one is mapped.
					type = SnapshotConfig.GetSnapshotType(type.FullName, Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack.SnapshotTable.OFFICE365);
					if (type != null)
					{
						dataFromDB = DBService.FetchDatabaseItemsForType(type, restriction, null, 1000)?.FirstOrDefault();
					}
				}


				if (dataFromDB != null)
				{
					return dataFromDB.id;
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			return Guid.Empty;

		}

		/// <summary>
		/// Any input that Guid.Parse rejects, null included, becomes Guid.Empty.
		/// </summary>
		public static Guid ConvertStringToGuid(string item, dynamic auditRow)
		{
			try
			{
				return Guid.Parse(item);
			}
			catch
			{

				return Guid.Empty;
			}
		}

		/// <summary>
		/// The check passes on the first pass, so only the first entry's ID is read and returned as
		/// a string; an empty list gives null.
		/// </summary>
		public static string GetDomainNameFromTarget(string auditLocation, dynamic auditRow)
		{
			var target = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(auditLocation);
			var auditLocationInt = 1;
			string modifiedId = null;

			foreach (var item in target)
			{
				if (auditLocationInt == 1)
				{
					modifiedId = item["ID"].ToString();
					break;
				}
				auditLocationInt++;
			}

			return modifiedId;
		}

		/// <summary>
		/// The first entry holding a KeyDescription key supplies KeyIdentifier; a missing or
		/// unparsable identifier is logged and yields Guid.Empty.
		/// </summary>
		public static Guid GetCredKeyIdFromModifiedProps(string modifiedProperties, dynamic auditRow)
		{
			try
			{
				var modifiedProps = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(modifiedProperties);
				foreach (var item in modifiedProps)
				{
					if (item.ContainsKey("KeyDescription"))
					{
						return Guid.Parse(item["KeyIdentifier"].ToString());
					}
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			return Guid.Empty;
		}

	}
}
