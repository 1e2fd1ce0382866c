/*
 * Reads workflow definition files from a folder and installs each as a default workflow profile,
 * skipping any file whose version is not newer than the stored one. Each file's text is decrypted
 * unless this is a dev build. The whole JSON is then read as a WorkflowProfile, and its
 * "layoutInfo" and "layoutDetail" sections are read as a template and a board. An existing profile
 * keeps its ids, storage, reports and counters, has its layout and board updated in place, and is
 * flagged as no longer latest. A new profile gets a newly created layout and is pre-published.
 * Optional "notifies" entries are stored and linked into matching nodes before the profile itself
 * is preserved.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Collections.Generic;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.ReportBoard;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    public class WorkflowLoader
    {
		public static void LoadWorkflows(string folderPath)
		{
			Log.Info("Loading default workflows");

			// Only files with the .adj extension in the folder itself are read, in the order
			// Directory.GetFiles returns them.
			string[] array = Directory.GetFiles(folderPath, "*.adj");
			foreach (string filePath in array)
			{
				// A failure in one file is logged and the loop moves on, so one bad file does not
				// stop the rest.
				try
				{
					string workflowJson = "";

					// Release builds expect encrypted bytes, while dev builds read plain text.
					if(!ExcelUtil.isDevBuild)
						workflowJson = EncryptionService.DecryptData(File.ReadAllBytes(filePath));
					else
						workflowJson = File.ReadAllText(filePath);

					LoadWorkflowFromJson(workflowJson);
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
				}
			}
		}

		public static WorkflowProfile LoadWorkflowFromJson(string workflowJson)
		{
			Log.Info("Loading workflow from Json");
			// The same JSON is also read as a generic dictionary to reach sections that
			// WorkflowProfile does not hold. A missing "layoutInfo" or "layoutDetail" key throws,
			// and the caller's catch logs it.
			var settingsJson = workflowJson.DeserializeFromJson<Dictionary<string, object>>();
			ManagementObjectTemplate layout = settingsJson["layoutInfo"].ToJsonString().DeserializeFromJson<ManagementObjectTemplate>();
			Board layoutDetail = settingsJson["layoutDetail"].ToJsonString().DeserializeFromJson<Board>();

			WorkflowProfile profileInfo = workflowJson.DeserializeFromJson<WorkflowProfile>();

			WorkflowProfile existingProfile = ConfigurationProfileInfo.Get<WorkflowProfile>(profileInfo.profileId);
			if (existingProfile != null)
			{
				// For example, a stored version 3 skips a file with version 3 and returns null,
				// while a file with version 4 replaces it.
				if (existingProfile.version >= profileInfo.version) return null;
			}

			// These are the defaults for a fresh install; when a profile already exists, the
			// branch below overwrites the timestamps and counters.
			profileInfo.creationTime = profileInfo.updateTime = DateTime.UtcNow;
			profileInfo.isVersionNeeded = true;
			profileInfo.isPublic = true;
			profileInfo.isPrivate = false;
			profileInfo.isSelective = false;
			profileInfo.isDefault = true;
			profileInfo.grantAccessToAll = false;
			profileInfo.executedItemCount = 0;
			profileInfo.totalTimeSaved = 0;
			if (existingProfile != null)
			{
				profileInfo.creationTime = existingProfile.creationTime;
				profileInfo.updateTime = existingProfile.updateTime;
				profileInfo.tableName = existingProfile.tableName;
				profileInfo.persistentModel = existingProfile.persistentModel;
				profileInfo.inputReportId = existingProfile.inputReportId;
				profileInfo.outputReportId = existingProfile.outputReportId;
				profileInfo.relatedViews = existingProfile.relatedViews;
				profileInfo.batchReportIds = existingProfile.batchReportIds;
				profileInfo.executedItemCount = existingProfile.executedItemCount;
				profileInfo.totalTimeSaved = existingProfile.totalTimeSaved;

				// Reusing the stored layout and board ids makes the update change the existing
				// records instead of creating new ones.
				layout.profileId = existingProfile.layoutId;
				var existingLayout = ConfigurationProfileInfo.Get<ManagementObjectTemplate>(layout.profileId);
				layoutDetail.boardId = existingLayout.detailsId;
				profileInfo.reportBoardId = existingProfile.reportBoardId;
				Board createdBoard = ReportBoard.ReportBoard.Update(layoutDetail, FeatureType.Workflow);
				if (createdBoard != null)
				{
					layout.detailsId = layoutDetail.boardId;
					layout.numberOfPros = layoutDetail.totalItems;
					layout.PrepareUpdate(layout);
					DBService.Update(layout);
				}

				profileInfo.layoutId = layout.profileId;
				profileInfo.refreshLayoutInfo();

				// The previous profile stays stored but is flagged as not the latest version.
				existingProfile.isLatestVersion = false;
				DBService.Update(existingProfile);
			}
			else
			{
				profileInfo.persistentModel = null;
				profileInfo.tableName = null;
				// A zero id lets Create assign a new one.
				layout.profileId = 0;
				profileInfo.layoutId = ManagementObjectTemplateManager.Create(layout, layoutDetail);
				profileInfo.refreshLayoutInfo();
				WorkflowManager.PrePublishWorkflow(profileInfo);
			}

			if (settingsJson.ContainsKey("notifies"))
			{
				Dictionary<int, Notify> notifies = settingsJson["notifies"].ToJsonString().DeserializeFromJson<Dictionary<int, Notify>>();
				// Notify keys are ints while node keys are strings, hence the ToString calls. A
				// notify with no matching node is still preserved but is linked to nothing.
				Dictionary<string, WorkflowNode> nodes = profileInfo.nodes_json.DeserializeFromJson<Dictionary<string, WorkflowNode>>();
				foreach (KeyValuePair<int, Notify> notify in notifies)
				{
					int nodeId = notify.Key;
					Notify data = notify.Value;
					var notifyBasicInfo = (NotifyBasicInfo)(ConfigurationProfileInfo.PreserveObject(data));
					if (nodes.ContainsKey(nodeId.ToString()))
					{
						var workflowNode = nodes[nodeId.ToString()];
						workflowNode.emailUnit.NotifyId = notifyBasicInfo.NotifyId;
						workflowNode.emailUnit.NotifyVersion = notifyBasicInfo.NotifyVersion;
						workflowNode.emailUnit.NotifyStatusAndRecipientsInfo = notifyBasicInfo.NotifyStatusAndRecipientsInfo;
						workflowNode.emailUnit.IsNotifyEnabled = notifyBasicInfo.IsNotifyEnabled;
						workflowNode.emailUnit.RecipientsString = notifyBasicInfo.RecipientsString;
					}
				}
				// The edited nodes are written back because nodes_json is the field that gets
				// preserved.
				profileInfo.nodes_json = nodes.ToJsonString();
			}
			ConfigurationProfileInfo.PreserveObject(profileInfo);
			return profileInfo;
		}
	}

}
