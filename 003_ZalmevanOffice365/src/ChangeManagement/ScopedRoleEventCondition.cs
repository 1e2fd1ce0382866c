/*
 * Checks whether an Azure AD audit row is a successful scoped role event tied to an administrative
 * unit. The resolved unit id is cached under that row object so that
 * PrimaryKeyParse.GetScopedRoleAdministrativeUnitId can read it back instead of resolving it
 * again.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ChangeManagement.AzureAD;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using System;
using System.Runtime.CompilerServices;

namespace Zalmevan.Office365.ChangeManagement
{
	public class ScopedRoleEventCondition
	{
		/// <summary>
		/// Weak keys keep a cached id only as long as its row object lives; StrongBox wraps the
		/// Guid because the table needs reference-type values.
		/// </summary>
		private static readonly ConditionalWeakTable<object, StrongBox<Guid>> resolvedAdministrativeUnits = new ConditionalWeakTable<object, StrongBox<Guid>>();

		public bool IsAdministrativeUnitScope(PuRule puRule, dynamic auditRow, Type auditType)
		{
			try
			{
				var auditEvent = (AzureActiveDirectory)auditRow;
				if (auditEvent.ResultStatusId != (int)OperationStatusEnum.Success)
				{
					return false;
				}

				var memberId = PrimaryKeyParse.GetObjectIdFromTarget(auditEvent.T_Target, auditRow);
				if (memberId == Guid.Empty)
				{
					Log.PuruleError($"Member not found in scoped role audit {auditEvent.Id}: target {auditEvent.T_Target}");
					return false;
				}

				var administrativeUnitId = AdministrativeUnitRoleAssignment.ResolveAdministrativeUnitId(
					auditEvent.TenantId,
					auditEvent.InterSystemsId,
					auditEvent.Operation,
					memberId);

				if (administrativeUnitId == Guid.Empty)
				{
					return false;
				}

				// The id is cached only on success, so a later TryGetResolvedAdministrativeUnitId
				// call for this row returns it.
				resolvedAdministrativeUnits.AddOrUpdate(auditRow, new StrongBox<Guid>(administrativeUnitId));
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			return false;
		}

		public static bool TryGetResolvedAdministrativeUnitId(object auditRow, out Guid administrativeUnitId)
		{
			administrativeUnitId = Guid.Empty;
			// Lookup is by object reference, so only the same row instance finds a cached id.
			if (auditRow == null || !resolvedAdministrativeUnits.TryGetValue(auditRow, out StrongBox<Guid> resolvedAdministrativeUnitId))
			{
				return false;
			}

			administrativeUnitId = resolvedAdministrativeUnitId.Value;
			return true;
		}
	}
}
