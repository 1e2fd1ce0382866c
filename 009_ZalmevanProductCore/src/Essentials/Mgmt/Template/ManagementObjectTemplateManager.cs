/*
 * Loads, creates and updates management object templates, each of which pairs a configuration
 * profile record with a report board that holds its layout. Load registers the boards from a
 * layout spreadsheet, then stores each template row that is new or has a higher version than the
 * stored one. CreateNewBlank, Create and Update first write the board, then copy its boardId into
 * the template's detailsId and its totalItems into numberOfPros before the template is persisted.
 * These three return -1 when an exception is caught, and Update also returns -2 when the board
 * sent in is not the one the stored template points to. ManagementObjectTemplateProperty reads the
 * per-item settings kept as JSON in a board item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class ManagementObjectTemplateManager
    {
        private const int productName = 1;

        /// <summary>
        /// Does nothing when the spreadsheet is missing. The same file is passed to
        /// ReportBoard.Initialize before any template row is read, because each row's detailsId is
        /// later looked up in ReportBoard.reportBoard.
        /// </summary>
        public static void Load(ModulesEnum module,int scopeType, string configDirectory, bool isFirstTimeSetup = false)
        {
            Zalmevan.Common.Utils.Log.Info("MgmtObjectTemplateManger class Called....");
            var path = Path.Combine(configDirectory, "management", "managementLayoutConfig.xls");

            if (ExcelLoader.FileExists(path))
            {
                Log.Info($"Loading Default Detailed View xls");
                ReportBoard.ReportBoard.Initialize(module, scopeType, path, "mangementLayoutConfig", null);
                LocalUtil.updateFileModifiedTime(path);

                // Each row is handled on its own: any exception is logged with the row and that
                // row is skipped, and the callback returns true whether or not the row was stored.
                ExcelLoader.LoadExcelSheet1<ManagementObjectTemplate>(path, "ManagementObjectTemplateInfo", mgmtObjectTemplate =>
                {
                    try
                    {
                        var existingEntry = ConfigurationProfileInfo.Get<ManagementObjectTemplate>(mgmtObjectTemplate.profileId,false);
                        // A row is stored only when no profile exists for its profileId or its
                        // version is strictly higher. For example, with stored version 2, a row at
                        // version 3 replaces it, while a row at version 2 or 1 is ignored.
                        if (existingEntry==null || mgmtObjectTemplate.version > existingEntry.version)
                        {
                            var mgmtObjectLayout = ReportBoard.ReportBoard.reportBoard[mgmtObjectTemplate.detailsId];
                            // When the lookup yields no layout, the row is skipped and any stored
                            // entry is kept, because the delete below happens only inside this
                            // branch.
                            if (mgmtObjectLayout != null)
                            {
                                if (existingEntry != null && mgmtObjectTemplate.version > existingEntry.version)
                                {
                                    // The older profile is removed before the new one is
                                    // preserved, so the same profileId is not stored twice.
                                    ConfigurationProfileInfo.Delete<ManagementObjectTemplate>(mgmtObjectTemplate.profileId);
                                }
                                ReportBoard.ReportBoard.CreateOrUpdate(mgmtObjectLayout, false);
                                // detailsId is replaced with the boardId of the board just
                                // written, so it may no longer hold the key that was read from the
                                // spreadsheet.
                                mgmtObjectTemplate.detailsId = mgmtObjectLayout.boardId;
                                mgmtObjectTemplate.numberOfPros = mgmtObjectLayout.totalItems;
                                // Templates seeded from the spreadsheet are always public and
                                // placed in the MoHub category.
                                mgmtObjectTemplate.isPublic = true;
                                mgmtObjectTemplate.templateCategory = TemplateCategory.MoHub;
                                var json = ConfigurationProfileInfo.PreserveObject(mgmtObjectTemplate);
                                Zalmevan.Common.Utils.Log.Info($"MGMT Object Template Created: {json}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Zalmevan.Common.Utils.Log.Error($"Default Layout create Failed: {mgmtObjectTemplate}, Exception: {ex.Message}");
                    }
                    return true;
                });
                Zalmevan.Common.Utils.Log.Info($"Created Default Layout from Default Detailed View xls");
            }
        }

        /// <summary>
        /// Builds a minimal board with one tab named tabName that holds one category with an empty
        /// item list, and gives it the MGMT service id. The board is created before the template so
        /// the template can point at its boardId. The template is prepared as new and written with
        /// DBService.Insert, not PreserveObject. Returns the template's profileId, or -1 if
        /// anything throws.
        /// </summary>
        public static int CreateNewBlank(string tabName="")
        {
            try
            {
                var mgmtObjectTemplateInfo = new ManagementObjectTemplate();
                var mgmtBoard = new ReportBoard.PersistentObjects.Board();
                var tab = new ReportBoard.PersistentObjects.BoardTab();
                tab.name = tabName;
                var category = new ReportBoard.PersistentObjects.BoardCategory();
                category.subMenu = new List<ReportBoard.PersistentObjects.BoardItem>();
                mgmtBoard.tabs = new List<ReportBoard.PersistentObjects.BoardTab>() { tab };
                tab.categoryList = new List<ReportBoard.PersistentObjects.BoardCategory>() { category };
                mgmtBoard.serviceId = (int)ReportModuleType.MGMT;

                ReportBoard.ReportBoard.Create(mgmtBoard,FeatureType.MGMT_OBJECT);
                mgmtObjectTemplateInfo.detailsId = mgmtBoard.boardId;
                mgmtObjectTemplateInfo.numberOfPros = mgmtBoard.totalItems;
                mgmtObjectTemplateInfo.PrepareNew<ManagementObjectTemplate>(ConfigurationProfileType.ManagementObjectTemplate,false);
                DBService.Insert(mgmtObjectTemplateInfo);
                return mgmtObjectTemplateInfo.profileId;
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
                return -1 ;
            }
        }

        public static int Create(ManagementObjectTemplate templateInfo, ReportBoard.PersistentObjects.Board templateDetails)
        {
            try
            {
                // Whatever serviceId the caller set is replaced with the product id of the current
                // microservice context.
                templateDetails.serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                ReportBoard.ReportBoard.Create(templateDetails, FeatureType.MGMT_OBJECT);
                templateInfo.detailsId = templateDetails.boardId;
                templateInfo.numberOfPros = templateDetails.totalItems;
                templateInfo.isPublic = true;
                // Create forces the template to be public and returns the result of PreserveObject
                // cast to int, or -1 on an exception.
                return (int)ConfigurationProfileInfo.PreserveObject(templateInfo);
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
                return -1;
            }
        }


        public static int Update(ManagementObjectTemplate templateInfo, ReportBoard.PersistentObjects.Board templateDetails)
        {
            try
            {
                // Proceeds only when VerifyDataTampering succeeds and yields the stored copy of
                // the template; otherwise the method falls through to -1.
                if (ConfigurationProfileInfo.VerifyDataTampering(templateInfo, out var persistentTemplateInfo))
                {
                    // A caller cannot point an existing template at a different board: a boardId
                    // that differs from the stored detailsId returns -2 before anything is
                    // written.
                    if (persistentTemplateInfo.detailsId != templateDetails.boardId)
                        return -2;

                    Log.Info("Updating board template " + templateDetails.ToJsonString());
                    var templateDetail2 = ReportBoard.ReportBoard.Update(templateDetails, FeatureType.MGMT_OBJECT);
                    // A null result from ReportBoard.Update leaves the template untouched and
                    // returns -1.
                    if (templateDetail2 != null)
                    {
                        templateInfo.detailsId = templateDetails.boardId;
                        // The item count comes from the board the caller passed in, not from the
                        // object returned by ReportBoard.Update.
                        templateInfo.numberOfPros = templateDetails.totalItems;


                        // PrepareUpdate receives the stored copy before the template is saved.
                        templateInfo.PrepareUpdate(persistentTemplateInfo);
                        return (int)ConfigurationProfileInfo.PreserveObject(templateInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
            }
            return -1;
        }

        internal static object AddManagementObjectTemplate(object obj)
        {
            // The cast runs before the insert, so an object that is not a ConfigurationProfileInfo
            // throws InvalidCastException and nothing is inserted.
            var data = (ConfigurationProfileInfo)obj;
            DBService.Insert(obj);

            // The profileId is read only after the insert has run and is returned boxed as object.
            return data.profileId;
        }

        internal static object UpdateManagementObjectTemplate(object obj)
        {
            var data = (ConfigurationProfileInfo)obj;
            DBService.Update(obj);
            return data.profileId;
        }
    }

    /// <summary>
    /// Holds a board item's display value and its hidden, read-only, mandatory and macro flags.
    /// ParseBoardItem builds one from the JSON in the item's data_json.
    /// </summary>
    internal class ManagementObjectTemplateProperty
    {
        public string value;
        public bool isHidden;
        public bool isReadOnly;
        public bool isMandatory;
        public bool isMacro;

        public static ManagementObjectTemplateProperty ParseBoardItem(ReportBoard.PersistentObjects.BoardItem boardItem)
        {
            return boardItem.data_json.DeserializeFromJson<ManagementObjectTemplateProperty>();
        }
    }
}
