/*
 * Exposes HTTP endpoints under api/database that drive the PostgreSQL upgrade flow. They read
 * PgsqlUpdateManager's availability and running flags, collect pre-check, dump-size and free-disk
 * data, and email enabled admins. The upgrade endpoint writes an upgrade config, records an audit
 * entry and then restarts the application through the installer. A separate anonymous endpoint
 * hands restore data to BackupRestoreController, but only while the app is in recovery mode.
 */
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Enums = Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
	[Route("api/database")]
	[ApiController]
    public class PgsqlController : ControllerBase
    {

		[HttpGet]
		[Route("upgrade/isRequired")]
		public bool IsRequired()
		{
			return PgsqlUpdateManager.isDbUpdateAvailable;
		}



		[HttpGet]
		[Route("upgrade/status")]
		public bool getUpgradeStatus()
		{
			return PgsqlUpdateManager.isRunning;
		}

		
		[HttpGet]
		[Route("restart")]
		[AllowSuperAdminOnly]
		public object Restart()
		{
			// Runs in the background so the HTTP response can be returned first. Once the
			// installer call with /restart returns, Environment.Exit(0) ends this process.
			Task.Run(() => { 
				ProcessUtil.ExecuteProcess($"{ProductFolder.packagesRoot}/webapp", "installer.exe", "/restart");
				Log.Info("Exiting...");
				Environment.Exit(0);
			});

			return Zalmevan.Configurations.Entities.ApiResponse.Success();
		}
		
		[HttpGet]
		[Route("upgrade/get")]
		[AllowSuperAdminOnly]
        public object get()
		{
			// Bundles the package pre-check, the approximate dump size and free space per drive
			// into one response object.
			var results = new Dictionary<string,object>(){
				{"preCheck",PgsqlUpdateManager.VerifyPackage()},
				{"reqSize" , BackupHelper.approxDumpSize() },
				{"drivesInfo", WindowsUtil.GetAllDrivesFreespace()}
			};
			
			return results;
		}

		[HttpGet]
		[Route("upgrade/notifySuperAdmins")]
		public ApiResponse NotifySuperAdmins()
		{
			try
			{
				// Builds a single comma-separated recipient string from the enabled admin emails.
				string sendTo = String.Join(",", AccountManager.GetEnabledAdminEmails(true).ToArray());
				// Fills mail template 3004 with the current and latest PostgreSQL versions and the
				// configured sending user.
				EmailTemplateHandler.SendMail(MailType.User, sendTo, 3004, new Dictionary<string, object>() { { "pgsqlOldVersion", PgsqlManager.GetPostgreSqlVersion() }, { "pgsqlNewVersion", PgsqlManager.latestPgVersion }, { "configuredEmail", MailOperations.GetMailSendingUser() } });

				// Stores the notify info against the logged-in user's id, and only after the mail
				// call returned without throwing.
				PgsqlUpdateManager.UpdateLastNotifyInfo(AppAuthenticator.GetLoggedInUserId());

				return Zalmevan.Configurations.Entities.ApiResponse.Success("Successfully notified to all super admins");
			}
			catch (Exception e)
			{
				Log.Exception(e, "Error occurred while notify super admins regarding dbupgrade");
				return Zalmevan.Configurations.Entities.ApiResponse.Error("Failed to  notify super admins");
			}
		}
		
		[HttpPost]
		[Route("upgrade/prepareUpgradeConfig")]
		[AllowSuperAdminOnly]
		public ApiResponse PrepareUpgradeConfig(string backupLocation , bool notifyAdmins)
		{
			// Refuses early when no upgrade is pending, so no config is written and no restart
			// happens.
			if(!PgsqlUpdateManager.isDbUpdateAvailable)
				return ApiResponse.Error("The database is already updated to the latest supported version.");

			bool ans = PgsqlUpdateManager.CreateUpgradeConfig(backupLocation,notifyAdmins);
			// A failed config write returns null rather than an ApiResponse.
			if(ans == false)
				return null;
			
			long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
			// The audit entry is written before Restart, because the restart ends the process
			// shortly afterwards.
			AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, Enums.ModulesEnum.OTHERS, Enums.SubModulesEnum.DBUPGRADE, Enums.ActionName.NONE,null, null, null, PgsqlManager.latestPgVersion);
			
			// Called as a plain method, so its return value is ignored and the exit happens
			// asynchronously after this response.
			Restart();
			
			return Zalmevan.Configurations.Entities.ApiResponse.Success();
		}

		[HttpPost]
		[Route("restore/prepareRestoreConfigForRecovery")]
		[AllowAnonymous]
		public ApiResponse CallFromRecoveryMode([FromBody] Dictionary<string, object> Data)
		{
			// AllowAnonymous lets callers in without authentication; this flag is the only check
			// before the restore config is prepared.
			if (!AppConfig.IsRecoveryMode)
				return ApiResponse.Error();
			
			// Created with new rather than by ASP.NET Core, so this instance has no
			// ControllerContext or HttpContext of its own.
			var backupRestoreController = new BackupRestoreController();

			return backupRestoreController.prepareRestoreConfig(Data);
		}
	}
}
