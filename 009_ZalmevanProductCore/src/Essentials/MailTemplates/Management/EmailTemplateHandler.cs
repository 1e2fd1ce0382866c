/*
 * Manages email templates end to end: it seeds default templates, layouts, macros, condition rules
 * and attachments from an Excel workbook into the database and static caches, supports draft,
 * publish, copy and delete of templates keyed by profileId, and renders a stored template into a
 * mail body, subject and attachments. The queries rely on id ranges: defaults lie between 100 and
 * ConfigurationProfileInfo.CustomProfileIdStartRange, saved custom templates lie above it, and
 * drafts carry negative ids, where the draft of template N is -N on the publish, update and delete
 * paths. GetTemplateBody pushes the HTML through a shared HtmlAgilityPack document in several
 * component steps, and DynamicContentChange then replaces macros delimited by MACRO_SEPARATOR and
 * formats them with DotLiquid. Thumbnails are PNG data URIs rendered through ChromeEngine and kept
 * in MemoryCache.Default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using HtmlAgilityPack;
using DotLiquid;
using NHibernate;
using NHibernate.Criterion;
using Hash = DotLiquid.Hash;
using Template = DotLiquid.Template;
using System.Net;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.HeadlessChrome;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Persistence;
using NPOI.HSSF.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// Mostly a static API. An instance holds only the working mailContent and the HtmlDocument
    /// that each instance step reloads, so every render builds a fresh instance and passes
    /// mailContent through the steps in a fixed order.
    /// </summary>
    public class EmailTemplateHandler
    {
        private static int tempkey = 1;
        /// <summary>
        /// Delimits macros inside template text and attachment paths. DynamicContentChange keeps
        /// resolving while at least two of these remain, and attachment entries that contain one
        /// are skipped when a real folder path is needed.
        /// </summary>
        public static char MACRO_SEPARATOR = '\a';
        /// <summary>
        /// Splits multi-value strings: the attachments and inlineImages path lists, the list Delete
        /// joins from attachment rows, and the data-condition-id attribute that names the rules of
        /// a conditional block.
        /// </summary>
        public static char SEPARATOR = '\b';
        /// <summary>
        /// Splits an 'Object]member' reference into the objectValues key before it and the property
        /// or field name after it. Used by selectedobject attributes and by macro names that are
        /// not display names.
        /// </summary>
        public static char fullNameSeparator = ']';
        /// <summary>
        /// Prefix given to custom macro display names by LoadTemplateMacroValues. In
        /// DynamicContentChange, a macro whose first dotted part equals this text is looked up
        /// directly in objectValues instead of through reflection.
        /// </summary>
        public static string CUSTOMCLASS = "Custom Attributes";
        /// <summary>
        /// Placeholder written for missing or blank values. DynamicContentChange lets callers
        /// override it with an 'emptyValue' key in objectValues, and a resolved value equal to this
        /// field skips Liquid formatting.
        /// </summary>
        public static string emptyValue = "-";
        /// <summary>
        /// Static caches shared by all callers for the life of the process, keyed by the
        /// TemplateMacros row id. LoadTemplateMacroValues assigns by indexer, so a repeated id
        /// keeps the last row.
        /// </summary>
        public static Dictionary<int, List<string>> templateClassCache = new Dictionary<int, List<string>>();
        public static Dictionary<int, List<MacroProps>> templatePropsCache = new Dictionary<int, List<MacroProps>>();
        /// <summary>
        /// Filled by LoadTemplateLayouts and read by GetTemplateLayouts, which hands out deep
        /// copies, so the cached layouts keep their text without product-name replacement.
        /// </summary>
        public static List<EmailTemplateLayouts> templateLayoutsCache = new List<EmailTemplateLayouts>();
        /// <summary>
        /// Keyed by moduleName and filled with Dictionary.Add, so each moduleName may appear only
        /// once, and a repeat throws ArgumentException.
        /// </summary>
        public static Dictionary<string, TemplateTypes> templateTypesCache = new Dictionary<string, TemplateTypes>();
        public static List<EmailTemplateConditionRules> templateConditionsCache = new List<EmailTemplateConditionRules>();
        /// <summary>
        /// Working HTML and subject of one render. Instance steps such as UpdateCustomContents and
        /// CheckAndConvertObjectToHtml read and rewrite mailContent in turn.
        /// </summary>
        public string mailContent;
        public string mailSubject;
        /// <summary>
        /// One parse tree reused by every instance method. Each call reloads it with LoadHtml, so a
        /// step's result survives only in the string it writes back.
        /// </summary>
        private HtmlDocument htmlDoc;
        /// <summary>
        /// Root for resolving default-template and layout file paths. It starts from the plugin
        /// configuration and Initialize replaces it.
        /// </summary>
        public static string ConfigDirectory = Plugin.Essentials.configDirectory;
        /// <summary>
        /// Set by Initialize. When true, GetById reads code files as plain text without
        /// product-name replacement, and GetTemplateContent keeps image src values instead of
        /// turning them into inline attachments.
        /// </summary>
        public static bool isFromWebsite = false;
        /// <summary>
        /// Process-wide MemoryCache.Default keyed by profileId as a string. Entries are whole
        /// EmailTemplateInfo objects carrying rendered thumbnails, so GetTemplatesByBaseTypeId
        /// returns the cached object, not the row it just read.
        /// </summary>
        static ObjectCache templateThumbnailsCache = MemoryCache.Default;
        public EmailTemplateHandler()
        {
            htmlDoc = new HtmlDocument();
        }

        /// <summary>
        /// Every loader reads the same workbook path. An exception that escapes a loader is logged
        /// here and skips all the loaders after it, so one bad sheet leaves the later caches and
        /// tables unloaded.
        /// </summary>
        public static void Initialize(string path, string configDirectory, bool isWebsite = false)
        {
            try
            {
                isFromWebsite = isWebsite;
                ConfigDirectory = configDirectory;
                // Plain concatenation, so path must bring its own leading separator; for example
                // 'C:\cfg' and '\mail.xlsx' give 'C:\cfg\mail.xlsx'.
                string fileFullPath = configDirectory + path;
                LoadDefaultTemplates(fileFullPath);
                LoadTemplateMacroValues(fileFullPath);
                LoadTemplateLayouts(fileFullPath, configDirectory);
                LoadTemplateConditions(fileFullPath);
                LoadDefaultAttachments(fileFullPath);
                LoadTemplateTypes(fileFullPath);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Rebuilds templateLayoutsCache from the EmailTemplateLayouts sheet. The cache is cleared
        /// first, so a failure partway through leaves only the rows loaded so far, and the catch
        /// logs the exception without rethrowing.
        /// </summary>
        public static void LoadTemplateLayouts(string fileFullPath, string essentialConfigPath)
        {
            try
            {
                templateLayoutsCache.Clear();

                ExcelLoader.LoadExcelSheet1<EmailTemplateLayouts>(fileFullPath, "EmailTemplateLayouts",
                    (layout) =>
                    {
                        var template = layout;
                        // Each of the three columns holds a path relative to essentialConfigPath.
                        // When that file exists its text replaces the column value; otherwise the
                        // column value is kept as it is, so the column can also hold inline text.
                        var contentFile = essentialConfigPath + "/" + template.content;
                        var contentCssFile = essentialConfigPath + "/" + template.contentCss;
                        var contentCodeFile = essentialConfigPath + "/" + template.contentCode;
                        if (!ExcelUtil.isDevBuild)
                        {
                            // Non-dev builds store code files under a mapped name. The part of the
                            // path after 'config\' is the guidMapper key, and the file actually
                            // read is '<guid>.adj' in the same folder; for example
                            // '.../config/layouts/a.js' gives the key 'layouts\a.js'. A path
                            // without a 'config\' segment makes [1] throw
                            // IndexOutOfRangeException.
                            string _filePath = contentCodeFile.Replace('/', '\\').Split("config\\")[1];
                            contentCodeFile = Path.GetDirectoryName(contentCodeFile) + "\\" + (ExcelUtil.coreBindings.guidMapper[_filePath]).ToString() + ".adj";
                        }
                        template.content = File.Exists(contentFile) ? File.ReadAllText(contentFile) : template.content;
                        template.contentCss = File.Exists(contentCssFile) ? File.ReadAllText(contentCssFile) : template.contentCss;
                        // The .adj file is read as bytes and decrypted. Dev builds read the
                        // original file as text.
                        template.contentCode = File.Exists(contentCodeFile) ? (ExcelUtil.isDevBuild ? File.ReadAllText(contentCodeFile) : EncryptionService.DecryptData(File.ReadAllBytes(contentCodeFile))) : template.contentCode;
                        // A thumbnail is rendered through ChromeEngine for every layout at load
                        // time, so loading time grows with the number of layouts.
                        template.thumbnail = GetThumbnailFromHtmlcontent(template.content);
                        templateLayoutsCache.Add(template);
                        return true;
                    });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Upserts each condition rule from the EmailTemplateConditionRules sheet through
        /// DBService.InsertIfUpdateFails. Every rule loaded from the workbook is stored with
        /// isDefault set to true.
        /// </summary>
        private static void LoadTemplateConditions(string filepath)
        {
            templateConditionsCache.Clear();
            ExcelLoader.LoadExcelSheet1<EmailTemplateConditionRules>(filepath, "EmailTemplateConditionRules",
                (condition) =>
                {
                    var generic = condition;
                    generic.isDefault = true;
                    DBService.InsertIfUpdateFails(generic);
                    return true;
                });
        }

        /// <summary>
        /// For each EmailTemplateInfo row, writes the info row and then a content row whose
        /// templateId equals the row's profileId. GetById and the other lookups join the two tables
        /// on that pair.
        /// </summary>
        private static void LoadDefaultTemplates(string filepath)
        {
            ExcelLoader.LoadExcelSheet1<EmailTemplateInfo>
            (filepath, "EmailTemplateInfo",
                (template) =>
                {
                    DBService.InsertIfUpdateFails(template);
                    LoadEmailContents(template);
                    return true;
                });
        }

        /// <summary>
        /// Copies the text columns of a workbook row into a content row. On failure it logs and
        /// returns false instead of throwing; LoadDefaultTemplates ignores the result and its
        /// lambda still returns true.
        /// </summary>
        private static bool LoadEmailContents(EmailTemplateInfo emailTemplateInfo)
        {
            try
            {
                EmailTemplateContent emailTemplateContent = new EmailTemplateContent();
                emailTemplateContent.templateId = emailTemplateInfo.profileId;
                emailTemplateContent.content = emailTemplateInfo.content;
                emailTemplateContent.contentCode = emailTemplateInfo.contentCode;
                emailTemplateContent.contentCss = emailTemplateInfo.contentCss;
                DBService.InsertIfUpdateFails(emailTemplateContent);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Upserts the default attachment rows. GetTemplateAttachments later reads them per
        /// template.
        /// </summary>
        private static void LoadDefaultAttachments(string filepath)
        {
            ExcelLoader.LoadExcelSheet1<EmailTemplateAttachments>
            (filepath, "EmailTemplateAttachments",
                (attachment) =>
                {
                    var generic = attachment;
                    DBService.InsertIfUpdateFails(generic);
                    return true;
                });
        }

        /// <summary>
        /// Fills templateClassCache and templatePropsCache from the TemplateMacros sheet. Every
        /// custom property is normalised so that its displayName starts with CUSTOMCLASS and its
        /// persistentModelName is CUSTOMCLASS.
        /// </summary>
        private static void LoadTemplateMacroValues(string filepath)
        {

            ExcelLoader.LoadExcelSheet1<TemplateMacros>
            (filepath, "TemplateMacros",
                (templateTypes) =>
                {
                    var generic = templateTypes;
                    templateClassCache[generic.id] = generic.classname;
                    if (generic.property != null)
                    {
                        foreach (var prop in generic.property)
                        {
                            // Example: a property with value 'dept' and no displayName becomes
                            // 'Custom Attributes.dept', and a displayName 'Department' becomes
                            // 'Custom Attributes.Department'. A displayName that already contains
                            // the prefix anywhere is left alone.
                            if (prop.displayName == null)
                            {
                                prop.displayName = (CUSTOMCLASS + "." + prop.value);
                            }
                            else if (!prop.displayName.Contains(CUSTOMCLASS))
                            {
                                prop.displayName = (CUSTOMCLASS + "." + prop.displayName);
                            }
                            prop.persistentModelName = CUSTOMCLASS;
                        }

                    }
                    // Stored even when property is null, so a lookup for this id can return null.
                    templatePropsCache[generic.id] = generic.property;
                    return true;
                });

        }

        /// <summary>
        /// Public and never cleared, so a second call over the same sheet, or a duplicate
        /// moduleName, makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static void LoadTemplateTypes(string filepath)
        {

            ExcelLoader.LoadExcelSheet1<TemplateTypes>
            (filepath, "TemplateTypes",
                (templateTypes) =>
                {
                    var generic = templateTypes;
                    templateTypesCache.Add(generic.moduleName, generic);
                    return true;
                });

        }

        /// <summary>
        /// Returns up to 1000 rows from every id range, drafts and defaults included, without
        /// content or thumbnails.
        /// </summary>
        public IEnumerable<EmailTemplateInfo> GetAll()
        {
            var templatesList = DBService.FetchDatabaseItems<EmailTemplateInfo>(top: 1000);
            return templatesList;
        }

        public static IEnumerable<EmailTemplateInfo> GetAllSavedTemplates()
        {
            // Custom templates only: ids above CustomProfileIdStartRange (saved) or below its
            // negation (drafts). With a start range S, the id S itself and every id from -S to S
            // are excluded.
            ICriterion criterion = Restrictions.Or
                (Restrictions.Gt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange),
                Restrictions.Lt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange * -1));
            var templatesList = DBService.FetchDatabaseItems<EmailTemplateInfo>(criterion, top: 1000);
            return templatesList;
        }

        /// <summary>
        /// Uses the same id filter as GetAllSavedTemplates, then one more query for the content
        /// rows and an in-memory join. Every template with content gets a freshly rendered
        /// thumbnail, and templateThumbnailsCache is neither read nor filled.
        /// </summary>
        public static IEnumerable<EmailTemplateInfo> GetAllTemplatesWithContents()
        {
            var templateList = DBService.FetchDatabaseItems<EmailTemplateInfo>(Restrictions.Or
                (Restrictions.Gt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange),
                Restrictions.Lt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange * -1)), top: 1000).ToList();
            var emailTemplateIds = templateList.Select(t => t.profileId).ToList();

            var templateContents = DBService.FetchDatabaseItems<EmailTemplateContent>
                (Restrictions.In("templateId", emailTemplateIds), top: 1000).ToList();

            foreach (var template in templateList)
            {
                // A linear search runs for each template, so the join costs templates × contents
                // comparisons. A template without a content row keeps its stored columns and gets
                // no thumbnail.
                var templateContent = templateContents.FirstOrDefault(t => t.templateId == template.profileId);
                if (templateContent != null)
                {
                    template.content = templateContent.content;
                    template.contentCode = templateContent.contentCode;
                    template.contentCss = templateContent.contentCss;
                    template.thumbnail = GetThumbnailFromHtmlcontent(template.content);
                }
            }
            return templateList;
        }
        /// <summary>
        /// Deep copies keep the cached layouts free of product-name replacement. If copying or
        /// replacement throws, the exception is logged and null is returned.
        /// </summary>
        public static IEnumerable<EmailTemplateLayouts> GetTemplateLayouts()
        {
            try
            {
                List<EmailTemplateLayouts> listToReturn = new List<EmailTemplateLayouts>();
                foreach (var templateLayout in templateLayoutsCache)
                {
                    var newTemplateLayoyt = templateLayout.DeepCopy();
                    newTemplateLayoyt.contentCode = ProductConfig.ReplaceProductName(newTemplateLayoyt.contentCode, false);
                    newTemplateLayoyt.content = ProductConfig.ReplaceProductName(newTemplateLayoyt.content, false);
                    listToReturn.Add(newTemplateLayoyt);
                }
                return listToReturn;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public IEnumerable<EmailTemplateInfo> GetAllDefaultTemplates()
        {
            // Default templates. Restrictions.Between includes both ends, so ids 100 and
            // CustomProfileIdStartRange themselves match here.
            ICriterion criterion = Restrictions.Between("profileId", 100, ConfigurationProfileInfo.CustomProfileIdStartRange);
            var templatesList = DBService.FetchDatabaseItems<EmailTemplateInfo>(criterion, top: 1000);
            return templatesList;
        }

        /// <summary>
        /// Loads the info row, overlays the content row, and for default ids treats the content
        /// fields as file paths under ConfigDirectory and swaps in the file text. Exceptions are
        /// logged and rethrown.
        /// </summary>
        public static EmailTemplateInfo GetById(int templateId, bool isThumbnailNeeded = false)
        {
            try
            {
                var template = DBService.FetchDatabaseFirstItem<EmailTemplateInfo>(Restrictions.Eq
                    ("profileId", templateId));
                var templateContent = DBService.FetchDatabaseFirstItem<EmailTemplateContent>(Restrictions.Eq
                    ("templateId", templateId));
                // The content fields come from the content table whenever a row exists. The
                // thumbnail is rendered only when asked for, because each render is a ChromeEngine
                // call.
                if (templateContent != null)
                {
                    template.content = templateContent.content;
                    template.contentCss = templateContent.contentCss;
                    template.contentCode = templateContent.contentCode;
                    if(isThumbnailNeeded)   template.thumbnail = GetThumbnailFromHtmlcontent(template.content);
                }

                // Strict bounds: only ids from 101 to CustomProfileIdStartRange - 1 are read from
                // files. The guidMapper path mapping of LoadTemplateLayouts applies here too,
                // except in dev builds and on website hosts.
                if (templateId > 100 && templateId < ConfigurationProfileInfo.CustomProfileIdStartRange)
                {
                    string contentFile = ConfigDirectory + "/" + template.content;
                    var contentCssFile = ConfigDirectory + "/" + template.contentCss;
                    var contentCodeFile = ConfigDirectory + "/" + template.contentCode;
                    if (!ExcelUtil.isDevBuild && !isFromWebsite)
                    {
                        string _filePath = contentCodeFile.Replace('/', '\\').Split("config\\")[1];
                        contentCodeFile = Path.GetDirectoryName(contentCodeFile) + "\\" + (ExcelUtil.coreBindings.guidMapper[_filePath]).ToString() + ".adj";
                    }


                    template.content = File.Exists(contentFile) ? File.ReadAllText(contentFile) : template.content;
                    template.contentCss = File.Exists(contentCssFile) ? File.ReadAllText(contentCssFile) : template.contentCss;
                    // Website hosts read the code file as plain text and skip product-name
                    // replacement in both content and code.
                    if (isFromWebsite) {template.contentCode = File.Exists(contentCodeFile) ? File.ReadAllText(contentCodeFile) : template.contentCode;}
                    else
                    {
                        // Other hosts decrypt the mapped .adj file in non-dev builds, then run
                        // ProductConfig.ReplaceProductName over content and code; contentCss gets
                        // no replacement.
                        template.contentCode = File.Exists(contentCodeFile) ? (ExcelUtil.isDevBuild ? File.ReadAllText(contentCodeFile) : EncryptionService.DecryptData(File.ReadAllBytes(contentCodeFile))) : template.contentCode;
                        template.content = ProductConfig.ReplaceProductName(template.content, false);
                        template.contentCode = ProductConfig.ReplaceProductName(template.contentCode, false);
                    }
                    if (isThumbnailNeeded) template.thumbnail = GetThumbnailFromHtmlcontent(template.content);
                }
                return template;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }
        /// <summary>
        /// A thumbnail stays cached until seven days pass without access. ObjectCache.Add leaves
        /// any existing entry for the same key in place, and this method returns true either way.
        /// </summary>
        private static bool AddThumnailCache(EmailTemplateInfo templateInfo)
        {
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.SlidingExpiration = TimeSpan.FromDays(7);
            templateThumbnailsCache.Add(templateInfo.profileId.ToString(), templateInfo, policy);
            return true;
        }
        /// <summary>
        /// Pages through custom templates derived from baseId, choosing saved ones, drafts or both,
        /// and attaches a thumbnail to each. Only templates missing from templateThumbnailsCache
        /// are rendered.
        /// </summary>
        public static IEnumerable<EmailTemplateInfo> GetTemplatesByBaseTypeId(int baseId, bool isAvoidDrafts, bool isAvoidCurrent, int avoidTemplateId, bool isGetOnlyDrafts, int page = 0, int size = 20, string orderByProp = "updateTime", bool resultInDesc = true)
        {
            Conjunction conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("baseId", baseId));
            // isAvoidDrafts takes precedence over isGetOnlyDrafts when both are set. With neither
            // set, the filter is the same saved-or-draft range as GetAllSavedTemplates.
            if (isAvoidDrafts)
            {
                conjunction.Add(Restrictions.Gt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange));
            }
            else if (isGetOnlyDrafts)
            {
                conjunction.Add(Restrictions.Lt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange * -1));
            }
            else
            {
                conjunction.Add(Restrictions.Or
                    (Restrictions.Gt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange),
                    Restrictions.Lt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange * -1)
                    ));
            }
            if (isAvoidCurrent)
            {
                conjunction.Add(Restrictions.Not(Restrictions.Eq("profileId", avoidTemplateId)));
            }

            ICriteria criteria = DBService.GetSession(false).CreateCriteria<EmailTemplateInfo>();
            criteria.Add(conjunction);
            // Only a name that is a real EmailTemplateInfo property reaches Order, so an unknown
            // orderByProp leaves the query unordered and never reaches the query as a sort column.
            bool isPropExist = typeof(EmailTemplateInfo).GetProperty(orderByProp) != null;
            if (!string.IsNullOrEmpty(orderByProp) & isPropExist)
            {
                if (resultInDesc)
                {
                    criteria.AddOrder(Order.Desc(orderByProp));
                }
                else
                {
                    criteria.AddOrder(Order.Asc(orderByProp));
                }
            }
            // Zero-based paging: page 2 with size 20 skips 40 rows and returns at most rows 41 to
            // 60.
            criteria.SetFirstResult(page * size);
            criteria.SetMaxResults(size);

            var emailTemplateInfo = criteria.List<EmailTemplateInfo>().ToList();

            List<int> emailTemplateInfoIds = emailTemplateInfo.Select(x => x.profileId).ToList();
            var finalTemplateToReturn = new List<EmailTemplateInfo>();
            List<int> idsNotInCache = new List<int>();

            // Cache hits are returned as stored in the cache, not as just read. The result lists
            // cache hits first and newly rendered templates after them, each group in query order,
            // so the requested ordering holds only within each group.
            emailTemplateInfoIds.ForEach(id => {
                if (templateThumbnailsCache.Contains(id.ToString()))
                {
                    finalTemplateToReturn.Add(templateThumbnailsCache.Get(id.ToString()) as EmailTemplateInfo);
                }
                else
                {
                    idsNotInCache.Add(id);
                }
            });
            if (idsNotInCache.Any())
            {
                var criterion = Restrictions.In("templateId", idsNotInCache);
                var emailtemplateContents = DBService.FetchDatabaseItems<EmailTemplateContent>
                    (criterion, top: 1000).ToDictionary(x => x.templateId, x => x.content);
                idsNotInCache.ForEach(id => {
                    var emailTemplateInfoObject = emailTemplateInfo.FirstOrDefault(x => x.profileId == id);
                    if (emailTemplateInfoObject != null)
                    {
                        string content;
                        var htmlContent = emailtemplateContents.TryGetValue(id, out content)
                            ? content : "";
                        emailTemplateInfoObject.thumbnail = GetThumbnailFromHtmlcontent(htmlContent);
                        // A template without a content row gets a thumbnail rendered from an empty
                        // string and is cached like the others.
                        AddThumnailCache(emailTemplateInfoObject);
                        finalTemplateToReturn.Add(emailTemplateInfoObject);
                    }
                });

            }
            return finalTemplateToReturn;
        }
        /// <summary>
        /// Returns the first profileId that matches criteria, read through a one-column projection.
        /// Returns null when nothing matches or the query throws.
        /// </summary>
        private static int? GetTemplateIdByCriteria(ICriterion criteria)
        {
            try
            {
                var templateIdProjection = Projections.ProjectionList().Add(Projections.Property("profileId"));
                var templateInfo = DBService.FetchDatabaseItemsByProjection<EmailTemplateInfo>
                    (criteria, templateIdProjection, top: 1000);
                if (templateInfo == null || !templateInfo.Any())
                {
                    return null;
                }
                return (int)templateInfo.First();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        /// <summary>
        /// Reads copyType from the first match. An empty result makes First throw, the catch logs
        /// it and returns 0, the same value that callers handle as copyType 0.
        /// </summary>
        private static int GetTemplateCopyTypeByCriteria(ICriterion criteria)
        {
            try
            {
                var copyTypeProjection = Projections.ProjectionList().Add(Projections.Property("copyType"));
                var templateCopyType = DBService.FetchDatabaseItemsByProjection<EmailTemplateInfo>
                    (criteria, copyTypeProjection, top: 1000);
                return (int)templateCopyType.First();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return 0;
            }
        }

        /// <summary>
        /// Chooses which template id the caller should open for templateId. Trace: if no saved
        /// template has baseId = templateId, the result is templateId. If the base copyType is 0,
        /// the result is the first derived id from any creator. Otherwise it is the derived id
        /// created by the logged-in user, or templateId when that user has none.
        /// </summary>
        public static ApiResponse GetIdOfDerivedTemplate(int templateId)
        {
            try
            {
                var finalCriterion = Restrictions.And(Restrictions.Eq
                            ("baseId", templateId), Restrictions.Gt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange));
                var emailTemplateList = DBService.FetchDatabaseItems<EmailTemplateInfo>(finalCriterion, top: 1000).ToList();
                if (emailTemplateList.Count <= 0)
                {
                    return ApiResponse.Success("OK", templateId);
                }


                var criterion = Restrictions.Eq("profileId", templateId);
                var copyType = GetTemplateCopyTypeByCriteria(criterion);
                if (copyType == 0)
                {
                    var templateCriteria = Restrictions.And(Restrictions.Eq
                            ("baseId", templateId), Restrictions.Gt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange));
                    var newTemplateId = GetTemplateIdByCriteria(templateCriteria);
                    return ApiResponse.Success("OK", newTemplateId);

                }
                var loggedInId = AppAuthenticator.GetLoggedInUserId();
                var customTemplateCriteria = Restrictions.And(Restrictions.And(Restrictions.Eq
                            ("baseId", templateId), Restrictions.Gt("profileId", ConfigurationProfileInfo.CustomProfileIdStartRange)),
                            Restrictions.Eq("createdBy", loggedInId));
                var customTemplateId = GetTemplateIdByCriteria(customTemplateCriteria);
                if (customTemplateId != null)
                {
                    return ApiResponse.Success("OK", customTemplateId);
                }
                return ApiResponse.Success("OK", templateId);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }

        public static ApiResponse CheckDerivedTemplateHasDraft(int templateId)
        {
            try
            {
                // Works like GetIdOfDerivedTemplate but over drafts: baseId = templateId and
                // profileId below zero, with the same copyType and creator rules. Returns
                // templateId when no such draft exists.
                var finalCriterion = Restrictions.And(Restrictions.Eq
                            ("baseId", templateId), Restrictions.Lt("profileId", 0));
                var emailTemplateList = DBService.FetchDatabaseItems<EmailTemplateInfo>(finalCriterion, top: 1000).ToList();
                if (emailTemplateList.Count <= 0)
                {
                    return ApiResponse.Success("OK", templateId);
                }


                var criterion = Restrictions.Eq("profileId", templateId);
                var copyType = GetTemplateCopyTypeByCriteria(criterion);
                if (copyType == 0)
                {
                    var templateCriteria = Restrictions.And(Restrictions.Eq
                            ("baseId", templateId), Restrictions.Lt("profileId", 0));
                    var newTemplateId = GetTemplateIdByCriteria(templateCriteria);
                    return ApiResponse.Success("OK", newTemplateId);

                }
                var loggedInId = AppAuthenticator.GetLoggedInUserId();
                var customTemplateCriteria = Restrictions.And(Restrictions.And(Restrictions.Eq
                            ("baseId", templateId), Restrictions.Lt("profileId", 0)),
                            Restrictions.Eq("createdBy", loggedInId));
                var customTemplateId = GetTemplateIdByCriteria(customTemplateCriteria);
                if (customTemplateId != null)
                {
                    return ApiResponse.Success("OK", customTemplateId);
                }
                return ApiResponse.Success("OK", templateId);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }


        /// <summary>
        /// Creates a private draft under a fresh negative id and writes both its info row and its
        /// content row; the response carries the new id. Any failure comes back as an error
        /// response instead of an exception.
        /// </summary>
        public static ApiResponse AddDraft(EmailTemplateInfo emailTemplateInfo)
        {
            try
            {
                // Negation keeps drafts out of the positive ranges that defaults and saved
                // templates use; for example, a next id of 1005 gives draft -1005.
                int templateId = ConfigurationProfileInfo.GetNextProfileId<EmailTemplateInfo>() * -1;
                emailTemplateInfo.profileId = templateId;

                DateTime date = DateTime.UtcNow;
                emailTemplateInfo.creationTime = date;
                emailTemplateInfo.updateTime = date;

                var account = AccountManager.GetLoggedInUserAccount();
                emailTemplateInfo.createdBy = account.id;
                emailTemplateInfo.adminName = account.displayName;
                emailTemplateInfo.isLatestVersion = true;
                emailTemplateInfo.isPrivate = true;
                emailTemplateInfo.profileType = (int)ConfigurationProfileType.EmailTemplateInfo;

                ConfigurationProfileDelegation.UpdateFilterWiseRecordForUsers(emailTemplateInfo);
                DBService.Insert(emailTemplateInfo, false);

                EmailTemplateContent emailTemplateContent = new EmailTemplateContent();
                emailTemplateContent.templateId = templateId;
                emailTemplateContent.content = emailTemplateInfo.content;
                emailTemplateContent.contentCode = emailTemplateInfo.contentCode;
                emailTemplateContent.contentCss = emailTemplateInfo.contentCss;
                DBService.Insert(emailTemplateContent, false);
                return ApiResponse.Success("OK", templateId);
            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to add draft " + ex.Message);
            }
        }

        /// <summary>
        /// Saves an edited draft by upsert. When no row exists yet for the draft id, it first
        /// copies the condition rules and attachment rows of the template at the positive id onto
        /// the draft id.
        /// </summary>
        public static ApiResponse UpdateDraft(EmailTemplateInfo emailTemplateInfo)
        {
            try
            {

                var prevTemplateInfo = GetById(emailTemplateInfo.profileId);
                DateTime date = DateTime.UtcNow;
                // GetById returns null for an id that has neither an info row nor a content row,
                // which marks a first save. Later saves keep the original creationTime.
                if (prevTemplateInfo != null)
                {
                    emailTemplateInfo.creationTime = prevTemplateInfo.creationTime;
                }
                else
                {
                    emailTemplateInfo.creationTime = date;
                    //Copy condition rules of base template to new template
                    var criterion = Restrictions.Eq("TemplateId", emailTemplateInfo.profileId * -1);
                    var emailTemplateConditionRules = DBService.FetchDatabaseItems<EmailTemplateConditionRules>
                        (criterion, top: 1000).Select(obj => { obj.TemplateId = emailTemplateInfo.profileId; return obj; }).ToList();
                    DBService.BulkInsert(emailTemplateConditionRules, false);

                    //Copy email template attachments of base template to new template
                    var emailTemplateAttachmentCriterion = Restrictions.Eq("templateId", emailTemplateInfo.profileId * -1);
                    var emailTemplateAttachments = DBService.FetchDatabaseItems<EmailTemplateAttachments>
                        (emailTemplateAttachmentCriterion, top: 1000).Select(obj => { obj.templateId = emailTemplateInfo.profileId; return obj; }).ToList();
                    DBService.BulkInsert(emailTemplateAttachments, false);

                }

                emailTemplateInfo.updateTime = date;
                var account = AccountManager.GetLoggedInUserAccount();
                // createdBy and adminName are overwritten with the current account on every save,
                // so they record the last editor. The creator matching in
                // CheckDerivedTemplateHasDraft follows that value.
                emailTemplateInfo.createdBy = account.id;
                emailTemplateInfo.adminName = account.displayName;

                DBService.InsertIfUpdateFails(emailTemplateInfo);


                EmailTemplateContent emailTemplateContent = new EmailTemplateContent();
                emailTemplateContent.templateId = emailTemplateInfo.profileId;
                emailTemplateContent.content = emailTemplateInfo.content;
                emailTemplateContent.contentCss = emailTemplateInfo.contentCss;
                emailTemplateContent.contentCode = emailTemplateInfo.contentCode;
                DBService.InsertIfUpdateFails(emailTemplateContent);
                return ApiResponse.Success("OK");

            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to update draft " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes a draft as a new saved template. emailTemplateInfo already carries the
        /// positive id; the report links, condition rules and attachment rows stored under the
        /// negated id are copied to it, and then Delete removes the draft.
        /// </summary>
        public static ApiResponse Add(EmailTemplateInfo emailTemplateInfo)
        {
            try
            {
                DateTime date = DateTime.UtcNow;
                emailTemplateInfo.creationTime = date;
                emailTemplateInfo.updateTime = date;

                var account = AccountManager.GetLoggedInUserAccount();
                emailTemplateInfo.createdBy = account.id;
                emailTemplateInfo.adminName = account.displayName;

                DBService.Insert(emailTemplateInfo, false);

                EmailTemplateContent emailTemplateContent = new EmailTemplateContent();
                emailTemplateContent.templateId = emailTemplateInfo.profileId;
                emailTemplateContent.content = emailTemplateInfo.content;
                emailTemplateContent.contentCss = emailTemplateInfo.contentCss;
                emailTemplateContent.contentCode = emailTemplateInfo.contentCode;
                DBService.Insert(emailTemplateContent, false);
                emailTemplateInfo.thumbnail = GetThumbnailFromHtmlcontent(emailTemplateInfo.content);
                // The thumbnail is rendered and cached under the new id before the draft's related
                // rows are copied.
                AddThumnailCache(emailTemplateInfo);

                //Copy email template report details of base template to new template
                var templateReports = GetTemplateReportDetails(emailTemplateInfo.profileId * -1);
                BulkInsertTemplateReportDetails(templateReports, emailTemplateInfo.profileId);

                //Copy condition rules of base template to new template
                var criterion = Restrictions.Eq("TemplateId", emailTemplateInfo.profileId * -1);
                var emailTemplateConditionRules = DBService.FetchDatabaseItems<EmailTemplateConditionRules>
                    (criterion, top: 1000).Select(obj => { obj.TemplateId = emailTemplateInfo.profileId; return obj; }).ToList();
                DBService.BulkInsert(emailTemplateConditionRules, false);


                //Copy email template attachments of base template to new template
                var emailTemplateAttachmentCriterion = Restrictions.Eq("templateId", emailTemplateInfo.profileId * -1);
                var emailTemplateAttachments = DBService.FetchDatabaseItems<EmailTemplateAttachments>
                    (emailTemplateAttachmentCriterion, top: 1000).Select(obj => { obj.templateId = emailTemplateInfo.profileId; return obj; }).ToList();
                DBService.BulkInsert(emailTemplateAttachments, false);

                //Delete Draft content

                Delete(emailTemplateInfo.profileId * -1);
                return ApiResponse.Success("OK");
            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to Add Template " + ex.Message);
            }
        }

        /// <summary>
        /// Duplicates a template under a new id, copies its attachment folder on disk and rewrites
        /// the paths to point at the copy. Only the info row is inserted by this method.
        /// </summary>
        public static ApiResponse Copy(int templateId)
        {
            try
            {
                var template = GetById(templateId);
                // The copy always gets a freshly allocated positive id, even when templateId is a
                // draft.
                int newCopyId = ConfigurationProfileInfo.GetNextProfileId<EmailTemplateInfo>();
                template.profileId = newCopyId;

                DateTime date = DateTime.UtcNow;
                template.name = "Copy of " + template.name;
                template.creationTime = date;
                template.updateTime = date;

                var account = AccountManager.GetLoggedInUserAccount();
                template.createdBy = account.id;
                template.adminName = account.displayName;

                // The folder of the first attachment entry without MACRO_SEPARATOR is copied
                // whole, or else the folder of the first inline image. Entries that contain
                // MACRO_SEPARATOR are skipped.
                if (!string.IsNullOrWhiteSpace(template.attachments) || !string.IsNullOrWhiteSpace(template.inlineImages))
                {
                    string filePath = "";

                    if (!string.IsNullOrWhiteSpace(template.attachments))
                    {
                        var attachments = template.attachments.Split(SEPARATOR);
                        foreach (var attachment in attachments)
                        {
                            if (attachment.IndexOf(MACRO_SEPARATOR) > -1)
                            {
                                continue;
                            }

                            filePath = attachment;
                            break;
                        }
                    }
                    else
                    {
                        // With no attachments, the first inline image decides which folder is
                        // copied.
                        filePath = template.inlineImages.Split(SEPARATOR)[0];
                    }

                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        // Example: a path ending '\1005\a.pdf' with templateId 1005 and newCopyId
                        // 1010 gives source '...\1005' and destination '...\1010'. Files that
                        // already exist at the destination are overwritten.
                        var sourcePath = filePath.Substring(0, filePath.LastIndexOf('\\'));
                        var destPath = sourcePath.Replace("\\" + templateId.ToString(), "\\" + newCopyId.ToString());
                        Directory.CreateDirectory(destPath);
                        var files = Directory.GetFiles(sourcePath);
                        foreach (var file in files)
                        {
                            string name = Path.GetFileName(file);
                            string dest = Path.Combine(destPath, name);
                            File.Copy(file, dest, true);
                        }

                        // Both lists are rewritten by replacing the '\id\' segment, so only whole
                        // folder names between backslashes change.
                        template.attachments = template.attachments.Replace("\\" + templateId.ToString() + "\\", "\\" + newCopyId.ToString() + "\\");
                        template.inlineImages = template.inlineImages.Replace("\\" + templateId.ToString() + "\\", "\\" + newCopyId.ToString() + "\\");
                    }
                }

                DBService.Insert(template, false);

                return ApiResponse.Success("OK", newCopyId);
            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to Copy Template " + ex.Message);
            }
        }

        /// <summary>
        /// Copies everything from oldTemplateId onto an existing newTemplateId: attachment folder,
        /// paths, report links, condition rules, attachment rows and content, replacing what the
        /// target had. Both ids must resolve through GetById, and the response returns the updated
        /// target.
        /// </summary>
        public static ApiResponse CopyTemplateAsset(int oldTemplateId, int newTemplateId, bool deepClone = false)
        {
            try
            {
                // GetById resolves default ids from files, so copying from a default writes its
                // file text into the target's content row.
                var template = GetById(oldTemplateId);
                var newTemplate = GetById(newTemplateId);
                // deepClone also copies the name (prefixed with 'copy of '), the subject and the
                // description; otherwise the target keeps its own values.
                if (deepClone)
                {
                    newTemplate.name = "copy of " + template.name;
                    newTemplate.subject = template.subject;
                    newTemplate.description = template.description;
                }
                // The target's path lists are cleared first, so when the source has no files the
                // target ends up with none.
                newTemplate.attachments = "";
                newTemplate.inlineImages = "";


                if (!string.IsNullOrWhiteSpace(template.attachments) || !string.IsNullOrWhiteSpace(template.inlineImages))
                {
                    string filePath = "";

                    if (!string.IsNullOrWhiteSpace(template.attachments))
                    {
                        var attachments = template.attachments.Split(SEPARATOR);
                        foreach (var attachment in attachments)
                        {
                            if (attachment.IndexOf(MACRO_SEPARATOR) > -1)
                            {
                                continue;
                            }

                            filePath = attachment;
                            break;
                        }
                    }
                    else
                    {
                        filePath = template.inlineImages.Split(SEPARATOR)[0];
                    }

                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        var sourcePath = filePath.Substring(0, filePath.LastIndexOf('\\'));
                        // Folders are named by the absolute id, so draft -1005 writes into folder
                        // '1005', the same folder template 1005 uses.
                        var destPath = sourcePath.Replace("\\" + oldTemplateId.ToString(), "\\" + Math.Abs(newTemplateId).ToString());
                        Directory.CreateDirectory(destPath);
                        var files = Directory.GetFiles(sourcePath);
                        foreach (var file in files)
                        {
                            string name = Path.GetFileName(file);
                            string dest = Path.Combine(destPath, name);
                            File.Copy(file, dest, true);
                        }

                        newTemplate.attachments = template.attachments?.Replace("\\" + oldTemplateId.ToString() + "\\", "\\" + Math.Abs(newTemplateId).ToString() + "\\");
                        newTemplate.inlineImages = template.inlineImages?.Replace("\\" + oldTemplateId.ToString() + "\\", "\\" + Math.Abs(newTemplateId).ToString() + "\\");
                    }
                }

                DBService.InsertIfUpdateFails(newTemplate);

                // The target's existing report links are deleted before the source's links are
                // inserted, so repeated calls don't pile up duplicates.
                DeleteTemplateReportDetails(newTemplateId);

                //Copy email template report details of base template to new template
                var templateReports = GetTemplateReportDetails(oldTemplateId);
                BulkInsertTemplateReportDetails(templateReports, newTemplateId);

                // Existing rules and attachment rows of the target are deleted so the source's
                // rows replace them.
                DBService.DeleteDatabaseItems<EmailTemplateConditionRules>(Restrictions.Eq("TemplateId", newTemplateId));
                DBService.DeleteDatabaseItems<EmailTemplateAttachments>(Restrictions.Eq("templateId", newTemplateId));


                //Copy condition rules of base template to new template
                var criterion = Restrictions.Eq("TemplateId", oldTemplateId);
                var emailTemplateConditionRules = DBService.FetchDatabaseItems<EmailTemplateConditionRules>
                    (criterion, top: 1000).Select(obj => { obj.TemplateId = newTemplateId; return obj; }).ToList();
                DBService.BulkInsert(emailTemplateConditionRules, false);

                //Copy email template attachments of base template to new template
                var emailTemplateAttachmentCriterion = Restrictions.Eq("templateId", oldTemplateId);
                var emailTemplateAttachments = DBService.FetchDatabaseItems<EmailTemplateAttachments>
                    (emailTemplateAttachmentCriterion, top: 1000).Select(obj => { obj.templateId = newTemplateId; return obj; }).ToList();
                DBService.BulkInsert(emailTemplateAttachments, false);

                // Copy htmlcontent to new template
                EmailTemplateContent emailTemplateContent = new EmailTemplateContent();
                emailTemplateContent.templateId = newTemplateId;
                emailTemplateContent.content = template.content;
                emailTemplateContent.contentCss = template.contentCss;
                emailTemplateContent.contentCode = template.contentCode;
                DBService.InsertIfUpdateFails(emailTemplateContent);

                return ApiResponse.Success("OK", newTemplate);
            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to Copy Asset " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes a draft back into the existing template with the same positive id. It keeps
        /// the stored creationTime, upserts info and content, refreshes the thumbnail, replaces
        /// condition rules and attachment rows with the draft's, adds the draft's report links, and
        /// then deletes the draft.
        /// </summary>
        public static ApiResponse Update(EmailTemplateInfo emailTemplateInfo)
        {
            try
            {

                var prevTemplateInfo = GetById(emailTemplateInfo.profileId);
                DateTime date = DateTime.UtcNow;
                emailTemplateInfo.creationTime = prevTemplateInfo.creationTime;
                emailTemplateInfo.updateTime = date;

                var account = AccountManager.GetLoggedInUserAccount();
                emailTemplateInfo.createdBy = account.id;
                emailTemplateInfo.adminName = account.displayName;

                DBService.InsertIfUpdateFails(emailTemplateInfo);


                EmailTemplateContent emailTemplateContent = new EmailTemplateContent();
                emailTemplateContent.templateId = emailTemplateInfo.profileId;
                emailTemplateContent.content = emailTemplateInfo.content;
                emailTemplateContent.contentCss = emailTemplateInfo.contentCss;
                emailTemplateContent.contentCode = emailTemplateInfo.contentCode;
                DBService.InsertIfUpdateFails(emailTemplateContent);
                emailTemplateInfo.thumbnail = GetThumbnailFromHtmlcontent(emailTemplateInfo.content);
                AddThumnailCache(emailTemplateInfo);

                // Delete comes before copy: the template's own rules are removed and the draft's
                // rules, read from id * -1, are inserted under the positive id. The same pattern
                // follows for attachment rows.
                DBService.DeleteDatabaseItems<EmailTemplateConditionRules>(Restrictions.Eq("TemplateId", emailTemplateInfo.profileId));

                //Copy condition rules of draft template to iself
                var criterion = Restrictions.Eq("TemplateId", emailTemplateInfo.profileId * -1);
                var emailTemplateConditionRules = DBService.FetchDatabaseItems<EmailTemplateConditionRules>
                    (criterion, top: 1000).Select(obj => { obj.TemplateId = emailTemplateInfo.profileId; return obj; }).ToList();
                DBService.BulkInsert(emailTemplateConditionRules, false);

                DBService.DeleteDatabaseItems<EmailTemplateAttachments>(Restrictions.Eq("templateId", emailTemplateInfo.profileId));
                //Copy email template attachments of draft template to itself
                var emailTemplateAttachmentCriterion = Restrictions.Eq("templateId", emailTemplateInfo.profileId * -1);
                var emailTemplateAttachments = DBService.FetchDatabaseItems<EmailTemplateAttachments>
                    (emailTemplateAttachmentCriterion, top: 1000).Select(obj => { obj.templateId = emailTemplateInfo.profileId; return obj; }).ToList();
                DBService.BulkInsert(emailTemplateAttachments, false);

                //Copy email template report details of base template to new template
                var templateReports = GetTemplateReportDetails(emailTemplateInfo.profileId * -1);
                BulkInsertTemplateReportDetails(templateReports, emailTemplateInfo.profileId);

                // Deleting the draft also removes its rows. The shared attachment folder survives
                // because the positive template still exists at that point (see Delete).
                Delete(emailTemplateInfo.profileId * -1);
                return ApiResponse.Success("OK");
            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to Update Template " + ex.Message);
            }
        }

        /// <summary>
        /// Removes a template's rows, and its attachment folder when the counterpart no longer
        /// exists. Default ids get a success-status response carrying a refusal message, and
        /// nothing changes. A positive id also deletes its draft by recursing on the negated id;
        /// the recursion stops there because a negative id fails the templateId &gt; 0 test.
        /// </summary>
        public static ApiResponse Delete(int templateId)
        {
            try
            {
                if (templateId > 100 && templateId < ConfigurationProfileInfo.CustomProfileIdStartRange)
                {
                    return new ApiResponse(ApiResponse.SUCCESS, "No access to Delete default template.");
                }
                var template = GetById(templateId, false);
                // Paths come from the attachment rows, not from the info row's attachments column.
                // They are joined with SEPARATOR so the folder search below can split them again.
                var capturedAttachments = string.Join(SEPARATOR,
                    GetTemplateAttachments(templateId).Select(obj => obj.urlPath));

                // Looks for the counterpart row: the draft of a template, or the template of a
                // draft. Trace for 1005 with draft -1005: the first call finds -1005, keeps the
                // folder and deletes 1005's rows; the recursive call for -1005 finds 1005 gone and
                // deletes the folder.
                var criterion = Restrictions.Eq("profileId", (templateId * -1));
                var emailTemplateList = DBService.FetchDatabaseItems<EmailTemplateInfo>(criterion, top: 1000).ToList();
                var isDraftActive = false;
                if (emailTemplateList.Count > 0)
                {
                    isDraftActive = true;
                }

                if (!isDraftActive && (!string.IsNullOrWhiteSpace(capturedAttachments) || !string.IsNullOrWhiteSpace(template.inlineImages)))
                {
                    string filePath = "";

                    if (!string.IsNullOrWhiteSpace(capturedAttachments))
                    {
                        var attachments = capturedAttachments.Split(SEPARATOR);
                        foreach (var attachment in attachments)
                        {
                            // Only a rooted path without MACRO_SEPARATOR counts as a real file
                            // location; the first such path decides the folder.
                            if (Path.IsPathRooted(attachment) && attachment.IndexOf(MACRO_SEPARATOR) == -1)
                            {
                                filePath = attachment;
                                break;
                            }
                        }
                    }
                    else
                    {
                        filePath = template.inlineImages.Split(SEPARATOR)[0];
                    }

                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        // The folder is the path up to its last backslash. Directory.Delete with
                        // true removes it along with every file inside.
                        var directoryPath = filePath.Substring(0, filePath.LastIndexOf('\\'));
                        if (Directory.Exists(directoryPath)) Directory.Delete(directoryPath, true);
                    }
                }

                DBService.CheckTableExists("EmailTemplateInfo");
                // Report definitions linked only to this template are deleted with it, followed by
                // the link rows.
                DeleteReprtDetails(templateId);
                DBService.DeleteDatabaseItems<EmailTemplateInfo>(Restrictions.Eq("profileId", templateId));
                DBService.DeleteDatabaseItems<EmailTemplateContent>(Restrictions.Eq("templateId", templateId));
                DBService.DeleteDatabaseItems<EmailTemplateConditionRules>(Restrictions.Eq("TemplateId", template.profileId));
                DBService.DeleteDatabaseItems<EmailTemplateAttachments>(Restrictions.Eq("templateId", template.profileId));
                if (templateId > 0)
                {
                    Delete(templateId * -1);
                }
                return ApiResponse.Success("OK");
            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to Delete Template " + ex.Message);
            }
        }

        /// <summary>
        /// Sends plain content to a comma-separated address list. It is declared async void but
        /// contains no await, so the body runs on the caller's thread and the caller cannot observe
        /// failures.
        /// </summary>
        public static async void SendTextMail(MailType mailType, string toAddress, string mailSubject, string mailContent)
        {
            try
            {
                MailOperations.SendMail(mailType, toAddress.ToList(','), mailSubject, mailContent);
            }
            catch (Exception ex)
            {
                // Logged only: rethrown from an async void method, the error ended the process.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Runs on a fresh handler, so the HtmlDocument and mailContent belong to this call alone.
        /// Macro substitution runs last, so macro text inside HTML inserted by earlier steps is
        /// replaced too. Conditional blocks are evaluated against objectValues before any
        /// substitution. template.content must not be null, because ToString is called on it.
        /// </summary>
        public static string GetTemplateBody(EmailTemplateInfo template,
            Dictionary<string, dynamic> objectValues, Dictionary<string, dynamic> customContentByElementId = null, Dictionary<string, List<List<dynamic>>> listObjectValues = null, Dictionary<int, List<List<dynamic>>> ListReportObjectValues = null, bool needEscapeHtml = false)
        {
            EmailTemplateHandler emailTemplateHandler = new EmailTemplateHandler();
            emailTemplateHandler.mailContent = template.content.ToString();

            // Custom contents are applied to the raw template first, so the later steps see the
            // replaced cells.
            emailTemplateHandler.UpdateCustomContents(customContentByElementId);

            // Loop expansion renders each cloned item through GetTemplateBody itself, so nested
            // loops work by recursion.
            emailTemplateHandler.mailContent = emailTemplateHandler.ConvertLoopComponent(emailTemplateHandler.mailContent, objectValues);

            emailTemplateHandler.CheckAndConvertObjectToHtml(objectValues, listObjectValues);

            emailTemplateHandler.CheckAndConvertReportToHtml(objectValues, ListReportObjectValues);

            // Rules are looked up by this template's id, so rendering a draft (negative id) uses
            // the draft's own rules.
            var filters = GetConditionRules(template.profileId);
            emailTemplateHandler.mailContent = emailTemplateHandler.CompileConditionalBlocks
                (emailTemplateHandler.mailContent, objectValues, filters);

            emailTemplateHandler.mailContent = DynamicContentChange(emailTemplateHandler.mailContent, objectValues, needEscapeHtml: needEscapeHtml);
            return emailTemplateHandler.mailContent;
        }

        /// <summary>
        /// Macros in the subject are substituted before the conditional pick, in plain-text mode,
        /// so values are never HTML-encoded. CompileConditionalBlocks then returns the text of one
        /// condition block, or the subject unchanged when it has none.
        /// </summary>
        public static string GetTemplateSubject(EmailTemplateInfo template,
            Dictionary<string, dynamic> objectValues, string customSubject = "")
        {
            // A non-empty customSubject replaces the stored subject; otherwise template.subject
            // must not be null.
            string mailSubject = !(customSubject.IsNullOrEmpty()) ? customSubject : template.subject.ToString();
            EmailTemplateHandler emailTemplateHandler = new EmailTemplateHandler();
            var filters = GetConditionRules(template.profileId);
            mailSubject = DynamicContentChange(mailSubject, objectValues, false, true);
            mailSubject = emailTemplateHandler.CompileConditionalBlocks
                (mailSubject, objectValues, filters, true);
            return mailSubject;
        }

        /// <summary>
        /// filePath is appended as a type 1 attachment, which GetAttachmentList reads from disk as
        /// given, with no macro substitution.
        /// </summary>
        public static Dictionary<string, byte[]> GetAttachments(int templateId
            , Dictionary<string, dynamic> objectValues, string filePath = null)
        {
            var attachments = GetTemplateAttachments(templateId);

            if (!filePath.IsNullOrEmpty())
            {
                var mailAttachment = new EmailTemplateAttachments();
                mailAttachment.urlPath = filePath;
                mailAttachment.type = 1;
                attachments.Add(mailAttachment);
            }
            Dictionary<string, byte[]> fileAttachments = new Dictionary<string, byte[]>();
            if (attachments != null || attachments.Count > 0)
            {
                fileAttachments = GetAttachmentList(attachments, objectValues);
            }
            return fileAttachments;
        }
        /// <summary>
        /// Unpacks the request into the positional overload.
        /// </summary>
        public static EmailNotifyInfo GetTemplateContent(EmailTemplateRequest emailTemplateRequest)
        {
            return GetTemplateContent(emailTemplateRequest.Template, emailTemplateRequest.ObjectValues,
                            emailTemplateRequest.ListObjectValues, emailTemplateRequest.FilePath, emailTemplateRequest.CustomContentByElementId,
                            emailTemplateRequest.CustomSubject, emailTemplateRequest.ListReportObjectValues, emailTemplateRequest.needEscapeHtml);
        }


        /// <summary>
        /// Assembles body, inline image attachments, subject and file attachments into one
        /// EmailNotifyInfo. Any exception is logged and null is returned, so callers must check for
        /// null.
        /// </summary>
        public static EmailNotifyInfo GetTemplateContent(EmailTemplateInfo template,
            Dictionary<string, dynamic> objectValues, Dictionary<string, List<List<dynamic>>> listObjectValues = null,
            string filePath = null, Dictionary<string, dynamic> customContentByElementId = null,
            string customSubject = "", Dictionary<int, List<List<dynamic>>> ListReportObjectValues = null, bool needEscapeHtml = false)
        {
            try
            {
                EmailNotifyInfo emailNotifyInfo = new EmailNotifyInfo();

                // Adds a default ProductGeneralProperties under its full type name so macros on
                // that object resolve; this changes the caller's dictionary. With a null
                // objectValues the comparison is not true, so the step is skipped.
                if (objectValues?.ContainsKey(typeof(ProductGeneralProperties).FullName) == false)
                {
                    ProductGeneralProperties generalProperties = new ProductGeneralProperties();
                    objectValues.Add(typeof(ProductGeneralProperties).FullName, generalProperties);
                }

                var mailTemplateHandler = new EmailTemplateHandler();
                emailNotifyInfo.Content.Body = GetTemplateBody(template, objectValues, customContentByElementId, listObjectValues, ListReportObjectValues, needEscapeHtml);
                // Website hosts keep the image src values. Other hosts move local images into
                // inline attachments referenced by cid.
                if(!isFromWebsite)
                {
                    var convertedObj = mailTemplateHandler.ConvertInlineImagetoAttachment(emailNotifyInfo.Content.Body);
                    emailNotifyInfo.Content.Body = convertedObj.Item1;
                    emailNotifyInfo.Attachments.InlineAttachments = convertedObj.Item2;
                }
                
                // The subject is built after the body from the same objectValues, which by now
                // include ProductGeneralProperties.
                emailNotifyInfo.Content.Subject = GetTemplateSubject(template, objectValues, customSubject);
                emailNotifyInfo.Attachments.FileAttachments = GetAttachments(template.profileId, objectValues, filePath);
                return emailNotifyInfo;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Renders template templateId with objectValues and sends it to the comma-separated
        /// addresses. The stopwatch covers only loading and rendering, because it stops before
        /// MailOperations.SendMail.
        /// </summary>
        public static async void SendMail(MailType mailType, string toAddress,
            int templateId, Dictionary<string, dynamic> objectValues, Dictionary<string, List<List<dynamic>>> listObjectValues = null, string filePath = null)
        {
            try
            {
                var stopWatch = Stopwatch.StartNew();
                var template = GetById(templateId, false);
                var emailNotifyInfo = GetTemplateContent(template, objectValues, listObjectValues, filePath);
                stopWatch.Stop();
                MailOperations.SendMail(mailType, toAddress.ToList(',')
                    , null, null, emailNotifyInfo.Content.Subject,
                    emailNotifyInfo.Content.Body, emailNotifyInfo.Attachments.FileAttachments,
                    emailNotifyInfo.Attachments.InlineAttachments);
                Log.Info($"Mail Send Successfully by Template management. Time Taken (ms) : {stopWatch.ElapsedMilliseconds}");
            }
            catch (Exception ex)
            {
                // Logged only: rethrown from an async void method (a template id that doesn't exist, say), the
                // error ended the process.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Turns attachment rows into a map from file name to bytes. Type 0 paths first go through
        /// DynamicContentChange. Type 2 paths are downloaded over HTTP, all others are read from
        /// disk, and missing files are logged and skipped.
        /// </summary>
        public static Dictionary<string, byte[]> GetAttachmentList(List<EmailTemplateAttachments> attachments, Dictionary<string, dynamic> objectValues)
        {
            Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();
            foreach (var attachment in attachments)
            {
                string path = "";
                if (attachment.type == 0)
                {
                    string parsed = DynamicContentChange(attachment.urlPath, objectValues);
                    path = parsed;
                }
                else {
                    path = attachment.urlPath;
                }
                // One row can name several files separated by commas, for example a macro that
                // resolves to 'a.pdf,b.pdf'. Blank entries are skipped.
                var paths = path.Split(',');
                foreach(var _path in paths)
                {
                    if (!string.IsNullOrWhiteSpace(_path))
                    {
                        // The key is the text after the last backslash. A repeated name gets a
                        // counter before the extension: a second 'report.pdf' becomes
                        // 'report-1.pdf' and a third becomes 'report-2.pdf'.
                        string[] split = _path.Split('\\');
                        string fileName = split[split.Length - 1];
                        string key = fileName;
                        int count = 1;
                        while (count > 0)
                        {
                            if (data.ContainsKey(key))
                            {
                                var name = System.IO.Path.GetFileNameWithoutExtension(fileName);
                                var extension = System.IO.Path.GetExtension(fileName);
                                key = $"{name}-{count}{extension}";
                                count++;
                            }
                            else
                            {
                                break;
                            }
                        }
                        byte[] file = null;
                        // Downloads block the calling thread with Wait. A failed request surfaces
                        // as an AggregateException that propagates out of this method.
                        if (attachment.type == 2)
                        {
                            using (var httpClient = new HttpClient())
                            {
                                var res = httpClient.GetByteArrayAsync(_path);
                                res.Wait();
                                file = res.Result;
                            }
                            // A URL has no backslashes, so the key is still the whole URL; this
                            // reduces it to the file name, e.g. a URL ending in '/files/a.pdf'
                            // gives 'a.pdf'. Add throws if that name is already a key.
                            key = Path.GetFileName(new Uri(key).LocalPath);
                            data.Add(key, file);
                        }
                        else
                        {
                            if (File.Exists(_path))
                            {
                                var _t = File.ReadAllBytesAsync(_path);
                                _t.Wait();
                                file = _t.Result;
                                data.Add(key, file);
                            }
                            else
                            {
                                // Missing files are logged at Info level, and the message tells
                                // dynamic (type 0) paths apart from static ones.
                                if (attachment.type == 0)
                                {
                                    Log.Info("Dynamic attach file not found :- " + _path);

                                }
                                else
                                {
                                    Log.Info(" Static file not found :- " + _path);
                                }
                            }
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Returns the rewritten HTML together with the cid-named image bytes to attach. An element
        /// hidden by an inline style on itself or on an ancestor is left untouched, so hidden
        /// images are not attached.
        /// </summary>
        public (string, Dictionary<string, byte[]>) ConvertInlineImagetoAttachment(string mailContent)
        {
            htmlDoc.LoadHtml(mailContent);
            Dictionary<string, byte[]> filepaths = new Dictionary<string, byte[]>();
            try
            {
                // Every element with a src attribute is handled, not only img elements.
                var nodes = htmlDoc.DocumentNode.SelectNodes("//*[@src]");
                if (nodes != null)
                {
                    foreach (var node in nodes)
                    {
                        if (IsImageHidden(node))
                            continue;
                        var source = node.Attributes["src"].Value;
                        var srcText = "";

                        // Any src that contains 'http' stays a remote link; https is already
                        // covered by that test.
                        if (source.Contains("http") || source.Contains("https"))
                        {
                            srcText = source;
                        }
                        else if (source.Contains("data:"))
                        {
                            // Every data URI is replaced by the product image, attached once under
                            // ProductConfig.productImageName, whatever data the URI itself holds.
                            if (!filepaths.ContainsKey(ProductConfig.productImageName))
                            {
                                filepaths.Add(ProductConfig.productImageName, ProductConfig.imageAsByteArray);
                            }
                            var cid = "cid:" + ProductConfig.productImageName;
                            srcText = cid;
                        }
                        else
                        {
                            // Any other src is a path under the webapp folder of the install root.
                            // The name is the last '/' segment with spaces removed, and a repeat
                            // gets '-N' after the extension, so a second 'logo.png' becomes
                            // 'logo.png-1'. A missing file throws, which ends the loop and leaves
                            // the remaining sources unchanged.
                            var _url = Zalmevan.Configurations.ProductFolder.installedRoot + "\\webapp" + source;
                            var _split = _url.Split('/');
                            var name = _split[_split.Length - 1].Replace(" ", "");
                            var _name = name;
                            var newName = name.Split('.')[0];
                            int count = 1;
                            while (count > 0)
                            {
                                if (filepaths.ContainsKey(_name))
                                {
                                    _name = name + "-" + count.ToString();
                                    count++;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            name = _name;
                            filepaths.Add(name, File.ReadAllBytes(_url));
                            var cid = "cid:" + name;
                            srcText = cid;
                        }
                        node.Attributes["src"].Value = srcText;

                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // The HTML is serialised from htmlDoc even after an exception, so rewrites made before
            // it are kept.
            mailContent = htmlDoc.DocumentNode.OuterHtml;
            return (mailContent, filepaths);
        }

        /// <summary>
        /// Prepares HTML for a thumbnail render. It appends a style block that shows elements
        /// marked hideComponent-applied as a dashed, height-capped box labelled with their
        /// hideattribute, and makes relative image sources absolute on the configured endpoint so
        /// the renderer can load them.
        /// </summary>
        public string ConvertImagesForThumbnail(string mailContent)
        {
            var css = @"<style>   
        #templatePreviewMainContainer *[hideComponent-applied]{
            position:relative;
            overflow:hidden;
            display:block !important;
            max-height:100px;

        }

        #templatePreviewMainContainer table{
         max-width:600px;
          }
        #templatePreviewMainContainer [hideComponent-applied]::before{ 
          display: inline-block;
          position: absolute;
          top: 0px;
          left: 0px;
          width: 100%;
          height: 100%;
          content: attr(hideattribute);
          background: #f1f1f1;
          display: grid;
          align-items: center;
          justify-content: center;
          color: #979393cc;
          border: 2px dashed #97939387;
          font-size:20px;
          font-weight:bold;
          font-style:italic !important;
          z-index:2;
          box-sizing:border-box;
          padding:15px;    

        }</style>";
            // The style block is appended after the loaded document, so it ends up last in the
            // markup.
            var cssString = HtmlNode.CreateNode(css);
            htmlDoc.LoadHtml(mailContent);
            htmlDoc.DocumentNode.AppendChild(cssString);
            try
            {
                var nodes = htmlDoc.DocumentNode.SelectNodes("//*[@src]");

                if (nodes != null)
                {
                    foreach (var node in nodes)
                    {
                        var source = node.Attributes["src"].Value;
                        var srcText = "";
                        // Remote and data URIs are kept. Any other src is prefixed with the
                        // endpoint, so '/images/a.png' becomes endpoint + '/images/a.png'.
                        if (source.Contains("http") || source.Contains("https") || source.Contains("data:"))
                        {
                            srcText = source;
                        }
                        else
                        {
                            srcText = $"{ProductInfo.GetConfiguredEndpoint()}{source}";
                        }
                        node.Attributes["src"].Value = srcText;

                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            mailContent = htmlDoc.DocumentNode.OuterHtml;
            return mailContent;
        }
        /// <summary>
        /// Matches only the exact text 'display: none' with one space inside an inline style
        /// attribute. 'display:none' and stylesheet rules are not detected.
        /// </summary>
        bool IsImageHidden(HtmlNode node)
        {
            while (node != null)
            {
                var style = node.Attributes["style"];
                if (style != null && style.Value.Contains("display: none"))
                {
                    return true;
                }
                node = node.ParentNode; // Check parent nodes
            }
            return false;
        }
        /// <summary>
        /// Writes each value, unencoded, as the inner HTML of the first td under the element whose
        /// id is the key; unknown ids are ignored. If a matched element has no td, First throws,
        /// and the catch leaves mailContent as it was before any of these edits.
        /// </summary>
        public string UpdateCustomContents(Dictionary<string, dynamic> customContent)
        {
            try
            {
                htmlDoc.LoadHtml(mailContent);
                if (customContent != null)
                {
                    foreach (var content in customContent)
                    {
                        HtmlNode node = htmlDoc.GetElementbyId(content.Key);
                        if (node != null)
                        {
                            node.Descendants("td").First().InnerHtml = content.Value.ToString();
                        }
                    }
                    mailContent = htmlDoc.DocumentNode.OuterHtml;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return mailContent;
        }

        /// <summary>
        /// Evaluates the rules behind each element marked data-is-condition-applied against
        /// objectValues. In body mode a failing element is replaced by an empty span and the HTML
        /// is returned; in subject mode the text of one element is returned. On error it logs and
        /// returns content unchanged.
        /// </summary>
        public string CompileConditionalBlocks(string content,
            Dictionary<string, dynamic> objectValues, List<EmailTemplateConditionRules> filtersList, bool isSubjectCondition = false)
        {
            try
            {
                htmlDoc.LoadHtml(content);

                // Only elements with data-is-condition-applied take part. SelectNodes returns null
                // when there are none, and body mode then returns the re-serialised HTML.
                var conditionCheckedNodes = htmlDoc.DocumentNode.SelectNodes("//*[@data-is-condition-applied]");
                HtmlNode nodeListedFirst = null;
                HtmlNode conditionMatchedNode = null;
                if (conditionCheckedNodes != null)
                {
                    // Subject mode holds back the last element in document order as the fallback
                    // and checks the rest from first to last. With blocks A, B, C: the list is
                    // reversed to C, B, A; C is kept as fallback, leaving B, A, and the downward
                    // loop visits A then B. The first block that passes wins, else C's text is
                    // used.
                    if (isSubjectCondition)
                    {
                        var nodeList = conditionCheckedNodes.Cast<HtmlNode>().Reverse().ToList();
                        nodeListedFirst = nodeList.FirstOrDefault();
                        nodeList.RemoveAt(0);
                        var newNodeList = new HtmlNodeCollection(null);
                        foreach (var condition in nodeList)
                        {
                            newNodeList.Add(condition);
                        }
                        conditionCheckedNodes = newNodeList;
                    }
                    // Body mode walks the blocks in reverse document order, so a nested block is
                    // evaluated before an enclosing block that might replace it.
                    for (var i = conditionCheckedNodes.Count - 1; i >= 0; i--)
                    {
                        dynamic finalExpression = null;
                        var node = conditionCheckedNodes[i];
                        // data-condition-id lists one or more rule ids separated by SEPARATOR, and
                        // every one must pass.
                        string[] filterIds = node.Attributes["data-condition-id"].Value.Split(SEPARATOR);

                        foreach (var filterId in filterIds)
                        {
                            // A rule id missing from filtersList gives a null query, which is
                            // passed to QueryGenerator.ParseExpression as it is.
                            var query = filtersList.Where(r => r.conditionId.ToString() == filterId)
                               .Select(r => r.conditionRule).FirstOrDefault();

                            dynamic expression = QueryGenerator.ParseExpression(query, objectValues);
                            var evalResult = QueryGenerator.CompileQuery(expression);
                            // The first failing rule sets the result to false and skips the
                            // remaining ids; otherwise the results are combined with AND.
                            if (!evalResult)
                            {
                                finalExpression = System.Linq.Expressions.Expression.Constant(false);
                                break;
                            }
                            finalExpression = QueryGenerator.bind(finalExpression, System.Linq.Expressions.Expression.Constant(evalResult),
                                CriteriaType.AND);
                        }
                        // In subject mode the first passing block ends the search. In body mode a
                        // passing block stays in the document unchanged, attribute included.
                        if (QueryGenerator.CompileQuery(finalExpression))
                        {
                            if (isSubjectCondition)
                            {
                                conditionMatchedNode = conditionCheckedNodes[i];
                                break;
                            }
                            continue;
                        }
                        else
                        {
                            if (isSubjectCondition)
                            {
                                conditionCheckedNodes.RemoveAt(i);
                                continue;
                            }
                            // Swapping in an empty span removes the block and everything inside it
                            // from the mail.
                            var spanEle = HtmlNode.CreateNode("<span></span>");

                            node.ParentNode.ReplaceChild(spanEle, node);
                        }


                    }
                }
                if (isSubjectCondition)
                {
                    if (conditionMatchedNode == null && nodeListedFirst != null)
                    {
                        content = nodeListedFirst.InnerText;
                    }
                    else if (conditionMatchedNode != null)
                    {
                        content = conditionMatchedNode.InnerText;
                    }
                }
                else
                {
                    content = htmlDoc.DocumentNode.OuterHtml;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return content;
        }

        /// <summary>
        /// Fills every data-objectlist-box element from objectValues according to selectedcategory:
        /// '0' gives a bulleted list from a collection, '1' a name/value table from one object, and
        /// anything else a multi-column table.
        /// </summary>
        public string CheckAndConvertObjectToHtml(Dictionary<string, dynamic> objectValues,
            Dictionary<string, List<List<dynamic>>> listObjectValues)
        {
            try
            {
                htmlDoc.LoadHtml(mailContent);

                var nodes = htmlDoc.DocumentNode.SelectNodes("//*[@data-objectlist-box]");

                if (nodes != null)
                {
                    for (var i = nodes.Count - 1; i >= 0; i--)
                    {
                        var node = nodes[i];

                        var objectName = "";
                        int selectedCategory = 0;
                        // An element without selectedobject loses its first table and the method
                        // returns at once, so boxes earlier in the document are never processed.
                        if (node.Attributes["selectedobject"] == null)
                        {
                            node.Descendants("table").First().Remove();
                            mailContent = htmlDoc.DocumentNode.OuterHtml;
                            return mailContent;
                        }

                        // 'Order]items' selects objectValues['Order'] and its member items;
                        // without the separator the whole value is used. A key missing from
                        // objectValues gives an empty string.
                        if (node.Attributes["selectedobject"].Value.Contains(fullNameSeparator))
                        {
                            var _objectName = node.Attributes["selectedobject"].Value;
                            objectName = _objectName.Split(fullNameSeparator)[0];
                        }
                        else
                        {
                            objectName = node.Attributes["selectedobject"].Value;
                        }
                        // A missing selectedcategory falls through to the multi-column table
                        // branch.
                        var propertyType = node.Attributes["selectedcategory"]?.Value;

                        dynamic propertyInfo = objectName != "" && objectValues.ContainsKey(objectName)
                            ? objectValues[objectName] : "";


                        // The member named after fullNameSeparator is read by reflection and cast
                        // to IEnumerable; without a member, the value itself must be enumerable.
                        if (propertyType == "0")
                        {
                            var subProperties = node.Attributes["selectedobject"].Value.Contains(fullNameSeparator) ?
                            (propertyInfo.GetType().GetProperty(node.Attributes["selectedobject"].Value
                            .Split(fullNameSeparator)[1]).GetValue(propertyInfo) as System.Collections.IEnumerable)?
                            .Cast<dynamic>() : ((System.Collections.IEnumerable)propertyInfo).Cast<dynamic>();
                            // The list tag is the name of the first li's parent element, passed on
                            // so CreateListComponent rebuilds the same element.
                            var tag = node.Descendants("li").First().ParentNode.Name;
                            CreateListComponent(node, subProperties?.ToList(), tag);
                        }
                        else if (propertyType == "1")
                        {
                            if (node.Attributes["selectedobject"].Value.Contains(fullNameSeparator))
                            {
                                var subProperty = node.Attributes["selectedobject"].Value.Split(fullNameSeparator)[1];
                                var subObj = propertyInfo.GetType().GetProperty(subProperty).GetValue(propertyInfo, null);
                                propertyInfo = subObj;
                            }
                            CreateSingleObjectComponent(node, propertyInfo);
                        }
                        else
                        {
                            // A value already in listing shape is used directly. Otherwise
                            // listObjectValues must contain objectName, or the indexer throws
                            // KeyNotFoundException.
                            List<List<dynamic>> details = propertyInfo as List<List<dynamic>>;
                            if(details != null)
                            {
                                CreateMultipleObjectComponent(node, details);
                                continue;
                            }
                            CreateMultipleObjectComponent(node, listObjectValues[objectName]);
                        }
                    }
                }
                mailContent = htmlDoc.DocumentNode.OuterHtml;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return mailContent;
        }
        /// <summary>
        /// Fills a two-cell row: the first td's div gets the name and the second td's div the
        /// value, with collections shown as JSON. A blank value leaves the template text in place.
        /// </summary>
        private static string ObjectListingRowContentChange(HtmlNode row, string attrName, dynamic attrValue)
        {
            var _attrName = row.Descendants("td").First();
            _attrName.Descendants("div").First().InnerHtml = attrName;
            var _attrValue = row.Descendants("td").ElementAt(1);
            if (!string.IsNullOrWhiteSpace(string.Join("", attrValue)))
            {
                _attrValue.Descendants("div").First().InnerHtml = attrValue.ToString();
                if (attrValue.ToString().Contains("Dictionary") || attrValue.ToString().Contains("List"))
                {
                    _attrValue.Descendants("div").First().InnerHtml = ((object)attrValue).ToJsonString();
                }
            }
            return row.OuterHtml;
        }

        /// <summary>
        /// Fills data-report-box elements. With a selectedobject, one report table is filled: a
        /// numeric value is a report id whose definition is loaded, and any other value names a
        /// ReportDetails in objectValues. Without one, the enclosing table is cloned for each entry
        /// of ListReportObjectValues to build a mail with several reports.
        /// </summary>
        public string CheckAndConvertReportToHtml(Dictionary<string, dynamic> objectValues, Dictionary<int, List<List<dynamic>>> ListReportObjectValues = null)
        {
            try
            {
                htmlDoc.LoadHtml(mailContent);

                var reportNodes = htmlDoc.DocumentNode.SelectNodes("//*[@data-report-box]");
                if (reportNodes != null)
                {
                    for (var i = reportNodes.Count - 1; i >= 0; i--)
                    {
                        var node = reportNodes[i];
                        if (node.Attributes["selectedobject"] != null)
                        {
                            var objectName = node.Attributes["selectedobject"].Value;
                            if (int.TryParse(objectName, out int myReportId))
                            {
                                ExtendedReportDetails reportInfo = new ExtendedReportDetails();
                                var result = reportInfo.GetReportDetails(int.Parse(objectName));
                                if (result.data != null)
                                {
                                    // rowlimit caps the number of rows read. The attribute must be
                                    // present, because .Value is read directly; non-numeric text
                                    // parses as 0.
                                    long.TryParse(node.Attributes["rowlimit"].Value, out long rowlimit);
                                    var reportData = GetReportData((ReportDetails)result.data, rowlimit);
                                    CreateMultipleObjectComponent(node, reportData);
                                }

                            }
                            else
                            {
                                long rowlimit = 0;
                                long.TryParse(node.Attributes["rowlimit"].Value, out rowlimit);
                                // objectValues must hold objectName with a ReportDetails value;
                                // otherwise the key lookup or the conversion from dynamic throws.
                                ReportDetails reportDetails = objectValues[objectName];
                                var reportData = GetReportData(reportDetails, rowlimit);
                                CreateMultipleObjectComponent(node, reportData);
                            }

                        }
                        else
                        {
                            // Every report's page size comes from the rowlimit of the table around
                            // the first looping-link box, 50 by default. The link box gets one
                            // anchor per report.
                            long pageSize = 50;
                            if (htmlDoc.DocumentNode.SelectNodes("//*[@data-loopinglink-box]") != null)
                            {
                                var LinkBox = htmlDoc.DocumentNode.SelectNodes("//*[@data-loopinglink-box]")[0];
                                pageSize = long.TryParse(LinkBox.Ancestors("table").FirstOrDefault()?.Attributes["rowlimit"]?.Value, out long rowLimit) ? rowLimit : 50;
                                CreateLoopingLinkComponent(LinkBox, ListReportObjectValues);
                            }
                            // mainNode is the nearest table around the first report box. Each
                            // non-empty report gets a clone inserted before it, and mainNode is
                            // removed after the loop, so the output order follows the dictionary's
                            // order.
                            var mainNode = reportNodes[0].Ancestors("table").FirstOrDefault();
                            foreach (var item in ListReportObjectValues)
                            {
                                if (item.Value.Count == 0)
                                    continue;
                                var reportNode = mainNode.Clone();
                                // Row 0, cell 0 of each report's data is its ObjectTitle, which
                                // carries the name and total count used in the headings.
                                ObjectTitle titleInfo = item.Value[0][0];
                                int totalRecords = titleInfo.count;
                                var finalRecords = titleInfo.persistentModelDisplayName;
                                if (reportNode.SelectSingleNode(".//*[@title-textbox-1]") is not null)
                                {
                                    reportNode.SelectSingleNode(".//*[@title-textbox-1]").InnerHtml = reportNode.SelectSingleNode(".//*[@title-textbox-1]").InnerHtml.Replace("{reportName}", titleInfo.reportName);
                                    reportNode.SelectSingleNode(".//*[@title-textbox-2]").InnerHtml = reportNode.SelectSingleNode(".//*[@title-textbox-2]").InnerHtml.Replace("{count}", totalRecords.ToString() + " " + finalRecords);
                                    // The id is the report name without spaces, matching the
                                    // '#name' hrefs that CreateLoopingLinkComponent writes, so
                                    // each link jumps to its report.
                                    reportNode.Attributes["id"].Value = titleInfo.reportName.Replace(" ", "") ?? "";
                                }

                                // The 'showing' line stays only when rows were cut. With 120
                                // records and pageSize 50, {count} becomes '50 ' plus the display
                                // name; with 30 records the line is removed.
                                if (totalRecords > pageSize)
                                {
                                    reportNode.SelectSingleNode(".//*[@title-textbox-3]").InnerHtml = reportNode.SelectSingleNode(".//*[@title-textbox-3]").InnerHtml.Replace("{count}", pageSize.ToString() + " " + finalRecords);
                                }
                                else
                                {
                                    reportNode.SelectSingleNode(".//*[@title-textbox-3]").Remove();
                                }
                                // The returned width becomes the alert box's max-width, so the box
                                // lines up with the table.
                                var tableWidth = CreateMultipleObjectComponent(reportNode.SelectNodes(".//*[@data-report-box]")[0], item.Value, pageSize);
                                if (reportNode.SelectSingleNode(".//*[@alert-info-textbox]") is not null)
                                {
                                    // The alert table is rebuilt from edited markup: its fixed
                                    // 'max-width: 630px;' becomes the table width, and
                                    // align="right" is dropped.
                                    var alertInfoNode = reportNode.SelectSingleNode(".//*[@alert-info-textbox]").Ancestors("table").FirstOrDefault();
                                    var updatedAlertInfoNode = reportNode.SelectSingleNode(".//*[@alert-info-textbox]").Ancestors("table").FirstOrDefault().OuterHtml.Replace("max-width: 630px;", $"max-width:{tableWidth}px;");
                                    updatedAlertInfoNode = updatedAlertInfoNode.Replace($"align=\"right\"", "");
                                    HtmlNode HtmlAlertInfoNode = HtmlNode.CreateNode(updatedAlertInfoNode);
                                    alertInfoNode.ParentNode.ReplaceChild(HtmlAlertInfoNode, alertInfoNode);
                                }
                                mainNode.ParentNode.InsertBefore(reportNode, mainNode);
                            }
                            mainNode.Remove();
                        }
                    }
                }
                mailContent = htmlDoc.DocumentNode.OuterHtml;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return mailContent;
        }

        /// <summary>
        /// Expands each data-loop-box element once per item of a collection member. GetTemplateBody
        /// renders each clone's inner HTML with only that item in the value map; the clone is
        /// inserted before the original, which is removed afterwards.
        /// </summary>
        public string ConvertLoopComponent(string content, Dictionary<string, dynamic> objectValues)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(content);

            var nodes = doc.DocumentNode.SelectNodes("//*[@data-loop-box]");
            if (nodes != null)
            {
                for (var i = 0; i < nodes.Count; i++)
                {
                    var node = nodes[i];
                    // selectedobject must be present. An object key is taken only when the value
                    // contains '.', and it is the text before fullNameSeparator; the text after it
                    // names the collection member.
                    var selectedObject = node.Attributes["selectedobject"].Value;
                    string objectFirstName = "";
                    if (selectedObject.Contains("."))
                    {
                        objectFirstName = selectedObject.Split(fullNameSeparator)[0];
                    }
                    // A null value for the key skips the element and leaves it in place. A missing
                    // key throws KeyNotFoundException, which this method does not catch.
                    dynamic obj = objectFirstName != "" ? objectValues[objectFirstName] : "";


                    if (obj != null)
                    {
                        string property = selectedObject.Split(fullNameSeparator)[1];
                        // The member must be an IEnumerable, and each element becomes one clone.
                        var values = obj.GetType().GetProperty(property).GetValue(obj) as System.Collections.IEnumerable;
                        foreach (var value in values)
                        {

                            var newElement = node.Clone();
                            newElement.Attributes.Remove("data-loop-box");
                            var _template = new EmailTemplateInfo();
                            _template.content = newElement.InnerHtml;
                            var data = new Dictionary<string, dynamic>();

                            Type type = value.GetType();
                            // A key/value item is unwrapped: its value is stored under its runtime
                            // type's full name, so macros address it by type name, as they do
                            // top-level objectValues entries.
                            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                            {
                                // Get the value property of KeyValuePair
                                PropertyInfo valueProperty = type.GetProperty("Value");
                                object valueInstance = valueProperty.GetValue(value);

                                // Get the type name of the value
                                string valueTypeName = valueInstance.GetType().FullName;
                                data.Add(valueTypeName, valueInstance);
                                // A ReportDetails item also needs the outer ScheduledReportInfo,
                                // copied from objectValues; the indexer throws if the outer map
                                // lacks it.
                                if (valueTypeName == typeof(ReportDetails).FullName) {
                                    if(data?.ContainsKey(typeof(ScheduledReportInfo).FullName)==false)
                                    {
                                        data.Add(typeof(ScheduledReportInfo).FullName, objectValues[typeof(ScheduledReportInfo).FullName]);
                                    }
                                }
                            }
                            else
                            {
                                // If not, we assume the type name is FullName
                                string typeName = value.GetType().FullName;
                                data.Add(typeName, value);
                            }

                            // The inner render runs the whole pipeline, macro substitution
                            // included, against the item data. Its condition rules are looked up
                            // by the profileId of a fresh EmailTemplateInfo.
                            newElement.InnerHtml = GetTemplateBody(_template, data);
                            node.ParentNode.InsertBefore(newElement, node);
                        }
                        // The original loop element is removed only after all its clones are
                        // inserted before it, so the items keep their order.
                        node.Remove();
                    }
                }
            }
            content = doc.DocumentNode.OuterHtml;
            return content;
        }

        /// <summary>
        /// Rebuilds the list box from its first row. The first li serves as a pattern: its div text
        /// is set to each item and its markup appended, then the pieces are nested back as list
        /// tag, first td, tr, tbody and table. An empty or null collection removes the table.
        /// </summary>
        public static void CreateListComponent(HtmlNode node, IEnumerable<dynamic> obj, string tag)
        {
            var rowNode = node.Descendants("tr").First();
            var columnNode = node.Descendants(tag).First();
            var listNode = node.Descendants("li").First();
            var bodyNode = node.Descendants("tbody").FirstOrDefault();
            var tempItemNode = rowNode.Descendants("td").FirstOrDefault();
            string component = "";
            if (obj != null && obj.Count() > 0)
            {
                foreach (var item in obj)
                {
                    // newNode1 is the first li of the first row, the same node as listNode when
                    // the list sits in that row, so each OuterHtml snapshot carries the current
                    // item.
                    var newNode1 = rowNode.Descendants("li").ElementAt(0);
                    newNode1.Descendants("div").First().InnerHtml = item.ToString();
                    component += listNode.OuterHtml;
                }
                // Only the first cell of the row survives the rebuild, and it holds the list.
                columnNode.InnerHtml = component;
                tempItemNode.InnerHtml = columnNode.OuterHtml;
                rowNode.InnerHtml = tempItemNode.OuterHtml;
                bodyNode.InnerHtml = rowNode.OuterHtml;
                node.Descendants("table").First().InnerHtml = bodyNode.OuterHtml;
            }
            else
            {
                node.Descendants("table").First().Remove();
            }
        }

        /// <summary>
        /// Turns one object into a name/value table by stamping the first row once per entry: the
        /// th div gets the key or property name and the td div the value, JSON for collections and
        /// emptyValue for blanks. Null removes the table; an object without public properties
        /// leaves the pattern row unchanged.
        /// </summary>
        public static void CreateSingleObjectComponent(HtmlNode node, dynamic obj)
        {
            var rowNode = node.Descendants("tr").ElementAt(0);
            string listComponent = "";
            if (obj != null)
            {
                // An IDictionary gives one row per key, and the method returns here without taking
                // the property path.
                if (obj is System.Collections.IDictionary dict)
                {
                    foreach (dynamic key in dict.Keys)
                    {
                        dynamic _attrValue1 = dict[key];
                        var attrName1 = rowNode.Descendants("th").First();
                        attrName1.Descendants("div").First().InnerHtml = key.ToString();
                        var attrValue1 = rowNode.Descendants("td").ElementAt(0);
                        if (!string.IsNullOrWhiteSpace(string.Join("", _attrValue1)))
                        {
                            attrValue1.Descendants("div").First().InnerHtml = _attrValue1.ToString();
                            // ToString of a generic Dictionary or List returns its type name,
                            // which contains these words, so such values are shown as JSON
                            // instead.
                            if (_attrValue1.ToString().Contains("Dictionary") || _attrValue1.ToString().Contains("List"))
                            {
                                attrValue1.Descendants("div").First().InnerHtml = ((object)_attrValue1).ToJsonString();
                            }
                        }
                        else
                        {
                            attrValue1.Descendants("div").First().InnerHtml = emptyValue;
                        }

                        listComponent += rowNode.OuterHtml;
                    }
                    node.Descendants("table").First().InnerHtml = listComponent;
                    return;
                }
                var attributes = obj.GetType().GetProperties();
                if (attributes.Length <= 0)
                {
                    return;
                }
                foreach (var attribute in attributes)
                {
                    var attrName = rowNode.Descendants("th").First();
                    attrName.Descendants("div").First().InnerHtml = attribute.Name;
                    var attrValue = rowNode.Descendants("td").ElementAt(0);
                    if (!string.IsNullOrWhiteSpace(string.Join("", attribute.GetValue(obj, null))))
                    {
                        attrValue.Descendants("div").First().InnerHtml = attribute.GetValue(obj, null).ToString();
                        if (attribute.GetValue(obj, null).ToString().Contains("Dictionary") || attribute.GetValue(obj, null).ToString().Contains("List"))
                        {
                            attrValue.Descendants("div").First().InnerHtml = ((object)attribute.GetValue(obj, null)).ToJsonString();
                        }
                    }
                    else
                    {
                        attrValue.Descendants("div").First().InnerHtml = emptyValue;
                    }
                    listComponent += rowNode.OuterHtml;
                }
                node.Descendants("table").First().InnerHtml = listComponent;
            }
            else
            {
                node.Descendants("table").First().Remove();
            }
        }
        /// <summary>
        /// Builds a table from listing-shaped data. Row 0 is the header (cell 0 an ObjectTitle,
        /// cells 1 onward ObjectHeader with title and width), and rows 1 onward are data, whose
        /// cell 0 lines up with header cell 1. Returns the width used for max-width; it is 0 when
        /// the data is empty, and the table is then removed.
        /// </summary>
        public static int CreateMultipleObjectComponent(HtmlNode node, List<List<dynamic>> listObjectValues, long pageSize = 50)
        {
            string output = "";

            var headerNode = node.Descendants("thead").First();
            var rowNode = headerNode.Descendants("tr").First();
            var headerItemNode = rowNode.Descendants("th").First();
            string listComponent = "";
            int _attributesCount = 0;
            int _tableWidth = 0;
            int tabWidth = 0;
            if (listObjectValues != null && listObjectValues.Count > 0)
            {
                // Columns are added while the running width is under 2000, and there are at most
                // pageSize of them. Trace with widths 150, 200, 300: _tableWidth goes 0 → 190 →
                // 430 → 770, and tabWidth ends at 430, the total before the last column added.
                for (var j = 1; j < (listObjectValues[0].Count) && (j <= pageSize); j++)
                {
                    if (_tableWidth < 2000)
                    {
                        ObjectHeader _attrName = listObjectValues[0][j];
                        headerItemNode.Descendants("div").First().InnerHtml = _attrName.title;
                        tabWidth = _tableWidth;
                        listComponent += headerItemNode.OuterHtml.Replace("<th", "<th  style=\"width:" + _attrName.width.ToString() + "px\"");
                        _tableWidth += _attrName.width + 40;
                        _attributesCount++;
                    }
                }
                rowNode.InnerHtml = listComponent;
                headerNode.InnerHtml = rowNode.OuterHtml;
                output = headerNode.OuterHtml;

                var bodyNode = node.Descendants("tbody").ElementAt(0);
                var tmpBodyRowNode = "";
                // Writes at most pageSize data rows, since i starts at 1. Only the first
                // _attributesCount cells of each row are read, and a row shorter than that throws
                // ArgumentOutOfRangeException.
                for (var i = 1; i < listObjectValues.Count && (i <= pageSize); i++)
                {
                    var bodyRowNode = bodyNode.Descendants("tr").First();
                    var bodyItemNode = bodyRowNode.Descendants("td").First();
                    string listComponent2 = "";

                    for (int j = 0; j < _attributesCount; j++)
                    {
                        if (listObjectValues[i][j] != null)
                        {
                            // Text after the first '(' is shown in small grey: 'Alice (admin)'
                            // renders 'Alice ' followed by a span holding '(admin)'.
                            var stringSplits = listObjectValues[i][j].ToString().Split('(');
                            if (stringSplits.Length > 1)
                            {
                                var newInnerHtml = HtmlNode.CreateNode("<span style = 'font-size:12px; color:darkgray; padding-left:3px' >(" + stringSplits[1] + "</span >");
                                bodyItemNode.Descendants("div").First().InnerHtml = stringSplits[0] + newInnerHtml.OuterHtml;
                            }
                            else
                            {
                                bodyItemNode.Descendants("div").First().InnerHtml = listObjectValues[i][j].ToString();
                            }
                        }
                        else
                        {
                            bodyItemNode.Descendants("div").First().InnerHtml = emptyValue;
                        }
                        listComponent2 += bodyItemNode.OuterHtml;
                    }
                    bodyRowNode.InnerHtml = listComponent2;
                    tmpBodyRowNode += bodyRowNode.OuterHtml;
                }
                bodyNode.InnerHtml = tmpBodyRowNode;
                output += bodyNode.OuterHtml;
                node.Descendants("table").First().InnerHtml = output;
                // String edits on the finished table: every occurrence of width=" in its markup is
                // rewritten to carry tabWidth, and every style=" gets a max-width of tabWidth
                // prepended, including those inside cells.
                var updatedNode = node.Descendants("table").First().OuterHtml.Replace("width=\"", $"width=\"{tabWidth}px\"");
                updatedNode = updatedNode.Replace("style=\"", $"style=\"max-width:{tabWidth}px;");
                node.Descendants("table").First().ParentNode.InnerHtml = updatedNode;
            }
            else
            {
                node.Descendants("table").First().Remove();
            }
            return tabWidth;
        }

        /// <summary>
        /// Fills the looping-link box with one anchor per non-empty report: the href is '#' plus
        /// the name without spaces, and the value and text are the name. The list is nested back
        /// into the row and the box on every pass, so after the last pass the box holds all
        /// anchors.
        /// </summary>
        public static void CreateLoopingLinkComponent(HtmlNode node, Dictionary<int, List<List<dynamic>>> ListReportObjectValues)
        {
            var rowNode = node.Descendants("tr").First();
            var columnNode = node.Descendants("ul").First();
            var listNode = node.Descendants("li").First();
            string component = "";
            foreach (var item in ListReportObjectValues)
            {
                if (item.Value.Count == 0)
                    continue;
                ObjectTitle titleInfo = item.Value[0][0];
                var newNode = rowNode.Descendants("li").ElementAt(0);
                newNode.Descendants("a").First().Attributes["href"].Value = "#" + titleInfo.reportName.Replace(" ", "");
                newNode.Descendants("a").First().Attributes["value"].Value = titleInfo.reportName ?? "";
                newNode.Descendants("a").First().InnerHtml = titleInfo.reportName ?? "";
                component += newNode.OuterHtml;
                columnNode.InnerHtml = component;
                rowNode.InnerHtml = columnNode.OuterHtml;
                node.InnerHtml = rowNode.OuterHtml;
            }
        }
        /// <summary>
        /// Loads the template by id and renders its body. Unlike GetTemplateContent, it adds no
        /// ProductGeneralProperties default to objectValues.
        /// </summary>
        public static string getTemplateBody(int templateId, Dictionary<string, dynamic> objectValues)
        {
            EmailTemplateInfo emailTemplateInfo = GetById(templateId);
            return GetTemplateBody(emailTemplateInfo, objectValues);
        }

        /// <summary>
        /// Replaces every macro in content with its value. Each pass takes the first macro: from a
        /// mention element's macroProp if there is one, else the text between the first two
        /// MACRO_SEPARATOR characters. It looks up and formats the value, replaces the macro in
        /// content, and removes it from the scan copy output so the loop moves on.
        /// </summary>
        public static string DynamicContentChange(string content,
            Dictionary<string, dynamic> objectValues, bool ignoreNull = false, bool isPlainTextResult = false, bool needEscapeHtml = false)
        {
            HtmlDocument doc = new HtmlDocument();
            // Content is normalised through HtmlAgilityPack first, so content and macro text taken
            // from a parsed mention share one serialisation.
            doc.LoadHtml(content);
            content = doc.DocumentNode.OuterHtml;
            try
            {
                string output = content;
                // Loops while output still holds at least two MACRO_SEPARATOR characters, that is,
                // at least one complete macro.
                while (output.IndexOf(MACRO_SEPARATOR) > -1 &&
                    output.IndexOf(MACRO_SEPARATOR, output.IndexOf(MACRO_SEPARATOR) + 1) > -1)
                {
                    string macroval = "";
                    string macro = "";
                    // Default result for a missing or blank value: objectValues['emptyValue'] when
                    // given, else emptyValue.
                    string resultval = objectValues.ContainsKey("emptyValue") ? objectValues["emptyValue"].ToString() : emptyValue;

                    doc.LoadHtml(output);

                    // A mention element with macroProp stands for the macro. Its parent's whole
                    // markup is what gets replaced, and the separators around the property are
                    // trimmed off.
                    HtmlNode node = doc.DocumentNode.SelectSingleNode("//mention");
                    bool status = false;
                    if (node != null)
                    {
                        status = true;
                        var attrExists = node.Attributes.Contains("macroProp");
                        if (attrExists)
                        {
                            var findVal = node.Attributes["macroProp"].Value.ToString();
                            macroval = findVal.Trim(MACRO_SEPARATOR);
                            macro = node.ParentNode.OuterHtml;
                        }
                        else
                        {
                            status = false;
                        }
                    }

                    if (!status)
                    {
                        // Splitting on the separator puts the text between the first two
                        // separators at index 1; with S for MACRO_SEPARATOR, 'Hi SUser.nameS!'
                        // gives 'User.name'.
                        macroval = output.Split(new char[] { MACRO_SEPARATOR, MACRO_SEPARATOR })[1];
                        macro = MACRO_SEPARATOR + macroval + MACRO_SEPARATOR;
                    }

                    string tempmacroval = macroval;
                    int lastIndex = 0;
                    // Braced form: the text from the first '{' to the first '}' is the name,
                    // lastIndex is its length with braces, and the rest is the Liquid formula;
                    // '{User.name}| upcase' gives 'User.name', 11 and '| upcase'. Without braces
                    // the name ends at the first '|': 'User.name|upcase' gives lastIndex 9 and
                    // formula '|upcase'.
                    if (macroval.Contains('{') && macroval.Contains('}'))
                    {
                        int startIndex = macroval.IndexOf('{');
                        int endIndex = macroval.IndexOf('}');
                        macroval = macroval.Substring(startIndex, endIndex - startIndex + 1);

                        lastIndex = macroval.Length;
                        macroval = macroval.Replace("{", "").Replace("}", "");
                    }
                    else
                    {
                        var formulas = macroval.Split('|');
                        macroval = formulas[0];
                        lastIndex = macroval.Length;
                    }

                    // Member lookup applies unless the name contains ':' or starts with
                    // CUSTOMCLASS. The first dotted part is tried as a display name, so 'Mail
                    // sending account.x' maps to key 'sender'. Failing that, the name is split on
                    // fullNameSeparator into key and member.
                    if (macroval.Contains('.') && !macroval.Contains(':') && macroval.Split('.')[0] != CUSTOMCLASS)
                    {
                        var macroVals = macroval.Split('.');
                        string objectName = "";
                        if (GetPersistentModelNameByDisplayName(macroVals[0]) != null)
                        {
                            objectName = GetPersistentModelNameByDisplayName(macroVals[0]);
                        }
                        else
                        {
                            macroVals = macroval.Split(fullNameSeparator);
                            objectName = macroVals[0];
                        }

                        if (objectValues.ContainsKey(objectName))
                        {
                            var obj = objectValues[objectName];
                            Type type = obj.GetType();
                            // Properties are tried before fields. Collection-typed members become
                            // JSON, and a blank result keeps the empty placeholder.
                            if (type.GetProperty(macroVals[1]) != null)
                            {
                                var propertyval = type.GetProperty(macroVals[1]).GetValue(obj);
                                // PropertyInfo.ToString starts with the member's type name, so
                                // this tests the declared type for Dictionary or List.
                                if (type.GetProperty(macroVals[1]).ToString().Contains("Dictionary")
                                    || type.GetProperty(macroVals[1]).ToString().Contains("List"))
                                {
                                    propertyval = ((object)type.GetProperty(macroVals[1]).GetValue(obj)).ToJsonString();
                                }
                                if (!string.IsNullOrWhiteSpace(string.Join("", propertyval)))
                                {
                                    resultval = string.Join("", propertyval);
                                }
                            }
                            else if (type.GetField(macroVals[1]) != null)
                            {
                                var fieldVal = type.GetField(macroVals[1]).GetValue(obj);
                                if (type.GetField(macroVals[1]).ToString().Contains("Dictionary")
                                   || type.GetField(macroVals[1]).ToString().Contains("List"))
                                {
                                    fieldVal = ((object)type.GetField(macroVals[1]).GetValue(obj)).ToJsonString();
                                }
                                if (!string.IsNullOrWhiteSpace(string.Join("", fieldVal)))
                                {
                                    resultval = string.Join("", fieldVal);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Names with ':', custom-attribute names and names without '.' are looked
                        // up directly in objectValues.
                        if (objectValues.ContainsKey(macroval.Replace(CUSTOMCLASS, "")))
                        {
                            var propertyval = objectValues[macroval];
                            if (!string.IsNullOrWhiteSpace(string.Join("", propertyval)))
                            {
                                resultval = string.Join("", propertyval);
                            }
                        }
                    }

                    // Registers the MacroCustomFunctions filters with DotLiquid so that formulas
                    // can call them; this runs on every pass.
                    Template.RegisterFilter(typeof(MacroCustomFunctions));
                    // What remains after the name is the formula. &quot; entities from the HTML
                    // are turned back into quotes so that Liquid string arguments parse.
                    tempmacroval = tempmacroval.Remove(0, lastIndex);
                    if (tempmacroval.Contains("&quot;"))
                    {
                        tempmacroval = tempmacroval.Replace("&quot;", "\"");
                    }
                    var val = resultval;
                    // A value equal to emptyValue skips Liquid formatting and is written as it is.
                    if (resultval != emptyValue)
                    {
                        val = CustomizeMacro(tempmacroval, resultval, objectValues);

                    }
                    // With ignoreNull, a result of '-' or '0' leaves the macro text in content.
                    // The macro is still removed from output, so the loop continues.
                    if (ignoreNull)
                    {
                        if (val != "-" && val != "0")
                            content = content.Replace(macro, val);
                    }
                    else
                    {
                        // HTML-encoding applies only to body renders with needEscapeHtml set;
                        // subjects, passed with isPlainTextResult, are never encoded.
                        content = content.Replace(macro,
                            !isPlainTextResult && needEscapeHtml != false ? WebUtility.HtmlEncode(val) : val);
                    }
                    output = output.Replace(macro, "");
                }
                // Product-name replacement runs once over the final text, after all macros. An
                // exception skips this step and returns content as replaced so far.
                content = ProductConfig.ReplaceProductName(content, false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }


            return content;
        }
        /// <summary>
        /// Maps a macro's display-name prefix to an objectValues key. Two fixed spellings map to
        /// 'sender'; any other name maps to the first PersistentModelInfo whose displayName matches
        /// exactly, or to null.
        /// </summary>
        public static string GetPersistentModelNameByDisplayName(string userFriendlyName)
        {
            if (userFriendlyName.Equals("sender") || userFriendlyName.Equals("Mail sending account"))
            {
                return "sender";
            }
            return (PersistentModelInfo.Items.Values.Where(x => x.displayName == userFriendlyName).Select(k => k.name).FirstOrDefault());
        }

        /// <summary>
        /// Produces plain text from HTML: the document's InnerText, trimmed. When asked, each run
        /// of whitespace collapses to one space, so 'a\n\n  b' becomes 'a b'.
        /// </summary>
        public static string ConvertHTMLToText(string htmlString, bool removeContinuousSpacesAndNewlines = true)
        {
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(htmlString);
            var htmlDocText = doc.DocumentNode.InnerText.Trim();
            var reqPlainText = htmlDocText;
            if (removeContinuousSpacesAndNewlines)
                reqPlainText = Regex.Replace(reqPlainText, @"[\n\s]+", " ");
            return reqPlainText;
        }
        /// <summary>
        /// Runs the report and returns it in listing shape for CreateMultipleObjectComponent: row 0
        /// is an empty ObjectTitle followed by one ObjectHeader per profiled attribute, then one
        /// row per result item. pageSize is passed by ref, so GetReport may change it.
        /// </summary>
        public static List<List<dynamic>> GetReportData(ReportDetails reportDetails, long pageSize)
        {
            List<List<dynamic>> headerColumns = new List<List<dynamic>>();
            var reportData = (ReportsResult)ReportHelper.GetReport(-1, ref pageSize, reportDetails.reportId, reportDetails: reportDetails, resultFormatSettings: null, resultCountSettings: null);
            var userAttributes = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(-1L, 1, reportDetails.reportId, reportDetails);
            List<dynamic> list = new List<dynamic>();
            list.Add(new ObjectTitle() { reportName = "", count = 0, persistentModelDisplayName = "" });
            foreach (var item in userAttributes)
            {
                item.TryGetValue("attributeId", out dynamic attributeId);
                var _attributeId = (long)attributeId;
                item.TryGetValue("width", out dynamic width);
                // The header width falls back to 150 when the attribute has none or has 0.
                list.Add(new ObjectHeader() { title = Essentials.Configurations.Attributes.AttributesCache.GetAttributeDisplayName((int)_attributeId, reportDetails.reportId),
                    width = width == null || width == 0 ? 150 : width
                });
            }
            headerColumns.Add(list);
            Type viewModelType = reportData.pagedList.GetType();
            // Rows are read by reflection from the paged list's CompactItems property, which is
            // cast to List<Dictionary<int, object>> keyed by attribute id; the cast throws for any
            // other type.
            PropertyInfo CompactItemsProperty = reportData.pagedList.GetType().GetProperty("CompactItems");
            var viewModel = (List<Dictionary<int, object>>)CompactItemsProperty.GetValue(reportData.pagedList);
            foreach (var item in viewModel)
            {
                List<dynamic> columns = new List<dynamic>();
                foreach (var field in userAttributes)
                {
                    field.TryGetValue("attributeId", out dynamic fieldValue);
                    var _fieldValue = Convert.ToInt32(fieldValue);
                    // Cells are added in attribute order, only for attribute ids present in the
                    // item; ids are matched as int, converted from the attribute's stored value.
                    if (item.ContainsKey(_fieldValue))
                    {
                        columns.Add(item[_fieldValue]);
                    }
                }
                headerColumns.Add(columns);
            }
            return headerColumns;
        }
        /// <summary>
        /// Formats value with a Liquid expression built from the formula text: formula '| upcase'
        /// with value 'abc' renders '{{value| upcase}}' as 'ABC', and an empty formula returns the
        /// value itself. Macros inside the formula are resolved first by a recursive
        /// DynamicContentChange call.
        /// </summary>
        public static string CustomizeMacro(string formula, string value, Dictionary<string, dynamic> objectValues)
        {
            if (formula.Contains(MACRO_SEPARATOR))
            {
                formula = DynamicContentChange(formula, objectValues);
            }
            Hash parameters = Hash.FromAnonymousObject(new { value });
            Template template = Template.Parse("{{value" + formula + "}}");
            var result = template.Render(parameters);
            return result;
        }
        /// <summary>
        /// Copies up to 1000 condition rows of the template into a new list; an id without rules
        /// gives an empty list.
        /// </summary>
        public static List<EmailTemplateConditionRules> GetConditionRules(int templateId)
        {
            List<EmailTemplateConditionRules> data = new List<EmailTemplateConditionRules>();
            ICriterion criterion = Restrictions.Eq("TemplateId", templateId);
            var referenceValues = DBService.FetchDatabaseItems<EmailTemplateConditionRules>
                           (criterion, top: 1000);
            foreach (var attachment in referenceValues)
            {
                data.Add(attachment);
            }
            return data;
        }
        /// <summary>
        /// Links one report to one template. These link rows are what DeleteReprtDetails counts to
        /// decide whether a report is shared.
        /// </summary>
        public static void InsertTemplateReportDetails(int templateId, int reportId)
        {
            EmailTemplateAndReportRelation report = new EmailTemplateAndReportRelation();
            report.reportId = reportId;
            report.templateId = templateId;
            DBService.Insert(report);
        }
        public static List<EmailTemplateAndReportRelation> GetTemplateReportDetails(int templateId)
        {
            ICriterion criterion = Restrictions.Eq("templateId", templateId);
            var templateReports = DBService.FetchDatabaseItems<EmailTemplateAndReportRelation>
                           (criterion, top: 1000).ToList();
            return templateReports;
        }
        public static void DeleteTemplateReportDetails(int templateId)
        {
            ICriterion criterion = Restrictions.Eq("templateId", templateId);
            DBService.DeleteDatabaseItems<EmailTemplateAndReportRelation>(criterion);
        }

        /// <summary>
        /// Sets templateId on the passed objects in place before inserting them, so the caller's
        /// list now points at the new template.
        /// </summary>
        public static void BulkInsertTemplateReportDetails(List<EmailTemplateAndReportRelation> templateReports, int templateId)
        {
            templateReports.ForEach(report => report.templateId = templateId);
            DBService.BulkInsert<EmailTemplateAndReportRelation>(templateReports);
        }

        public static List<EmailTemplateAndReportRelation> GetTemplateReportDetailsByReportId(int reportId)
        {
            ICriterion criterion = Restrictions.Eq("reportId", reportId);
            var templateReports = DBService.FetchDatabaseItems<EmailTemplateAndReportRelation>
                           (criterion, top: 1000).ToList();
            return templateReports;
        }

        /// <summary>
        /// A report definition is deleted only when at most one link, this template's own,
        /// references it; shared reports are kept. The links of templateId are then removed.
        /// </summary>
        public static void DeleteReprtDetails(int templateId)
        {
            var templateReports = GetTemplateReportDetails(templateId);
            foreach (var report in templateReports)
            {
                var templateReports1 = GetTemplateReportDetailsByReportId(report.reportId);
                if (templateReports1.Count <= 1)
                {

                    DBService.DeleteDatabaseItems<ReportDetails>(Restrictions.Eq("id", report.reportId));
                }
            }
            DeleteTemplateReportDetails(templateId);
        }
        /// <summary>
        /// Returns up to 1000 attachment rows of the template in a new list, which is empty when
        /// there are none.
        /// </summary>
        public static List<EmailTemplateAttachments> GetTemplateAttachments(int templateId)
        {
            List<EmailTemplateAttachments> data = new List<EmailTemplateAttachments>();
            ICriterion criterion = Restrictions.Eq("templateId", templateId);
            var referenceValues = DBService.FetchDatabaseItems<EmailTemplateAttachments>
                           (criterion, top: 1000);
            foreach (var attachment in referenceValues)
            {
                data.Add(attachment);
            }
            return data;
        }

        /// <summary>
        /// Resolves the object behind a custom macro. For CUSTOMCLASS with no key of its own, the
        /// whole objectValues map is returned, since custom values sit at its top level. Any other
        /// name goes through the indexer, which throws KeyNotFoundException when the key is absent.
        /// </summary>
        public static dynamic GetValueforCustomMacro(string objName, Dictionary<string, dynamic> objectValues)
        {
            dynamic obj = null;
            if (objName == CUSTOMCLASS)
            {
                if (!objectValues.ContainsKey(objName))
                {
                    obj = objectValues;
                }
            }
            if (obj == null)
                obj = objectValues[objName];
            return obj;
        }

        /// <summary>
        /// Renders HTML to a PNG data URI at 630 by 520 through ChromeEngine, after
        /// ConvertImagesForThumbnail. Returns an empty string when the engine result contains
        /// NotCompatible or the call throws; a throw is logged as a warning.
        /// </summary>
        public static string GetThumbnailFromHtmlcontent(string content)
        {
            string filePath = "";
            try
            {
                content = new EmailTemplateHandler().ConvertImagesForThumbnail(content);
                filePath = $"data:image/png;base64,{ChromeEngine.ConvertHtmlToPngBase64(content, "--window-size=630,520")}";
                if (filePath.Contains("NotCompatible"))
                {
                    filePath = "";
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Exception : {ex.GetBaseException()}");
            }
            return filePath;
        }

        /// <summary>
        /// Reads the template through GetById, changes only its name and writes it back. Failures
        /// come back as an error response.
        /// </summary>
        public static ApiResponse UpdateTemplateName(string customName, int TemplateId)
        {
            try
            {
                var templateInfo = GetById(TemplateId);
                templateInfo.name = customName;
                DBService.Update(templateInfo, true);
                return ApiResponse.Success("OK");
            }
            catch (Exception ex)
            {
                return ApiResponse.Error("Failed to update Template name " + ex.Message);
            }
        }

        /// <summary>
        /// Builds listing-shape data for CreateMultipleObjectComponent: a header row with an empty
        /// ObjectTitle and one ObjectHeader per column at colWidth, then one row of values per
        /// item. A non-empty dictionaryList takes precedence; otherwise the columns are the public
        /// properties of the first input item. Empty inputs give an empty list.
        /// </summary>
        public static List<List<dynamic>> convertObjToListingObject<T>
            (IEnumerable<T> inputList, List<Dictionary<string, dynamic>> dictionaryList = null, int colWidth = 250)
        {
            var listingList = new List<List<dynamic>>();
            List<dynamic> header = new List<dynamic>();
            header.Add(new ObjectTitle() { reportName = "", count = 0, persistentModelDisplayName = "" });
            // Columns come from the first dictionary's keys. A later row that lacks a key gets a
            // null cell, which CreateMultipleObjectComponent shows as emptyValue.
            if (dictionaryList != null && dictionaryList.Count > 0)
            {
                Dictionary<string, dynamic> firstItems = dictionaryList.First();
                foreach (string colName in firstItems.Keys)
                {
                    header.Add(new ObjectHeader() { title = colName, width = colWidth });
                }
                listingList.Add(header);
                foreach (var item in dictionaryList)
                {
                    List<dynamic> columValues = new List<dynamic>();
                    foreach (string colName in firstItems.Keys)
                    {
                        item.TryGetValue(colName, out var item1);
                        columValues.Add(item1);
                    }
                    listingList.Add(columValues);
                }
            }
            else if (inputList != null && inputList.Any())
            {
                // Values of every item are read with the first item's PropertyInfo objects, so
                // each item must be of that runtime type or derive from it.
                PropertyInfo[] propertyInfos = inputList.First().GetType().GetProperties();
                foreach (var Prop in propertyInfos)
                {
                    header.Add(new ObjectHeader() { title = Prop.Name, width = colWidth });
                }
                listingList.Add(header);
                foreach (var item in inputList)
                {
                    List<dynamic> columValues = new List<dynamic>();
                    foreach (var Prop in propertyInfos)
                    {
                        var _val = Prop.GetValue(item);
                        columValues.Add(_val);
                    }
                    listingList.Add(columValues);
                }
            }
            return listingList;
        }
    }
}
