/*
 * Serves the api/TemplateManagement HTTP endpoints for mail templates. Most calls are handed
 * straight to the static EmailTemplateHandler. Macro pick-lists are built by reflecting over
 * persistent model types: each requested class name is resolved to a Type, and every public
 * property and field becomes a MacroProps entry. The template-rendering endpoints build a
 * dictionary that maps a persistent model full name, or the key "sender", to an object, and pass
 * it to DynamicContentChange or SendMail. The controller holds no instance state; the shared state
 * is the handler's static caches (templateClassCache, templatePropsCache, templateTypesCache), and
 * GetCustomObjectProperties writes to one of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Collections;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management.FileHandler;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Http;
using Zalmevan.ProductCore.Essentials.Results;
using Zalmevan.Common.Extensions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Zalmevan.Configurations.Entities;
using Newtonsoft.Json;
using Zalmevan.Common;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management.Controllers;

/// <summary>
/// Multipart request bodies are capped at 15,000,000 bytes, which bounds how large an upload sent
/// to UploadFiles can be.
/// </summary>
[Route("api/TemplateManagement")]
[ApiController]
[RequestFormLimits(MultipartBodyLengthLimit = 15000000)]
public class MailTemplateController : ControllerBase
{
    [AcceptVerbs("GET")]
    [Route("GetAll")]
    public IEnumerable<EmailTemplateInfo> GetAll()
    {
        // ToList enumerates the handler's sequence once, here, rather than leaving it to run
        // during response serialization.
        return EmailTemplateHandler.GetAllSavedTemplates().ToList();
    }

    [AcceptVerbs("GET")]
    [Route("GetTemplatesByBaseTypeId")]
    public IEnumerable<EmailTemplateInfo> GetTemplatesByBaseTypeId(int baseId, bool isAvoidDrafts, bool isAvoidCurrent, int avoidTemplateId, bool isGetOnlyDrafts, int page, int size)
    {
        // The sort field is fixed to updateTime and the last flag to true, so callers control only
        // the filters and paging, never the ordering.
        return EmailTemplateHandler.GetTemplatesByBaseTypeId(baseId, isAvoidDrafts, isAvoidCurrent, avoidTemplateId, isGetOnlyDrafts, page, size, "updateTime", true).ToList();
    }

    [AcceptVerbs("GET")]
    [Route("GetLayouts")]
    public IEnumerable<EmailTemplateLayouts> GetLayouts()
    {
        return EmailTemplateHandler.GetTemplateLayouts();
    }

    [AcceptVerbs("GET")]
    [Route("GetTemplateTypes")]
    public Dictionary<string, TemplateTypes> GetTemplateTypes()
    {
        // Returns the live static cache dictionary itself, so the response shows whatever the
        // cache holds when it is serialized.
        return EmailTemplateHandler.templateTypesCache;
    }

    [AcceptVerbs("GET")]
    [Route("GetById")]
    public EmailTemplateInfo GetById(int templateId,bool isThumbnailNeeded)
    {
        return EmailTemplateHandler.GetById(templateId,isThumbnailNeeded);
    }

    [AcceptVerbs("GET")]
    [Route("GetIdOfDerivedTemplate")]
    public ApiResponse GetIdOfDerivedTemplate(int templateId)
    {
        return EmailTemplateHandler.GetIdOfDerivedTemplate(templateId);
    }

    [AcceptVerbs("GET")]
    [Route("CheckDerivedTemplateHasDraft")]
    public ApiResponse CheckDerivedTemplateHasDraft(int templateId)
    {
        return EmailTemplateHandler.CheckDerivedTemplateHasDraft(templateId);
    }

    [AcceptVerbs("POST")]
    [Route("AddDraft")]
    public ApiResponse AddDraft(EmailTemplateInfo emailTemplateInfo)
    {
        return EmailTemplateHandler.AddDraft(emailTemplateInfo);
    }

    [AcceptVerbs("POST")]
    [Route("UpdateDraft")]
    public ApiResponse UpdateDraft(EmailTemplateInfo emailTemplateInfo)
    {
        return EmailTemplateHandler.UpdateDraft(emailTemplateInfo);
    }

    [AcceptVerbs("POST")]
    [Route("Add")]
    public ApiResponse Add(EmailTemplateInfo emailTemplateInfo)
    {
        return EmailTemplateHandler.Add(emailTemplateInfo);
    }

    [AcceptVerbs("POST")]
    [Route("Copy")]
    public ApiResponse Copy(int templateId)
    {
        return EmailTemplateHandler.Copy(templateId);
    }

    [AcceptVerbs("POST")]
    [Route("CopyTemplateAsset")]
    public ApiResponse CopyTemplateAsset(int oldTemplateId,int newTemplateId,bool deepClone = false)
    {
        // deepClone is false when the request omits it.
        return EmailTemplateHandler.CopyTemplateAsset(oldTemplateId,newTemplateId,deepClone);
    }

    [AcceptVerbs("POST")]
    [Route("Update")]
    public ApiResponse Update(EmailTemplateInfo emailTemplateInfo)
    {
        return EmailTemplateHandler.Update(emailTemplateInfo);
    }

    [AcceptVerbs("POST")]
    [Route("Delete")]
    public ApiResponse Delete(int TemplateId)
    {
        return EmailTemplateHandler.Delete(TemplateId);
    }

    [AcceptVerbs("POST")]
    [Route("DBProperties")]
    public IList GetMacroProperties(string[] classobject)
    {
        // This route uses GetClassObjectsProperties, which expects full type names, not
        // GetObjectsProperties, which expects display names.
        return GetClassObjectsProperties(classobject);
    }
    /// <summary>
    /// Resolves each display name to a short class name, then to a Type. It checks
    /// ReportConfigCache.persistentModelTypes first and otherwise loads the type from two plugin
    /// assemblies. Each entry's value has the form short type name + "." + member name.
    /// </summary>
    public IList GetObjectsProperties(string[] classobject)
    {
        List<MacroProps> macroProps = new();
        foreach (string classObjectName in classobject)
        {
            Type persistentModelType = null!;
            string className = "";
            // The literal display name "Mail sending account" maps straight to class name Account
            // and skips the PersistentModelInfo lookup.
            if (classObjectName == "Mail sending account")
            {
                className = "Account";
            }
            else
            {
                // The input is trimmed but displayName is compared as stored; First throws
                // InvalidOperationException when nothing matches, and this method has no catch.
                var persistentModelInfo = PersistentModelInfo.Items.Values.Where(x => x.displayName == classObjectName.Trim()).First();
                className = persistentModelInfo.name;
            }
            // Both assemblies are found by simple name on every loop pass, and First throws if
            // either one is not loaded.
            var allAssembly = new System.Reflection.Assembly[]{
                AppEnvironment.Plugins.PluginManager.LoadedAssemblies.Select(x => x).Where(x => x.GetName().Name == "Zalmevan.Office365").First(),
                AppEnvironment.Plugins.PluginManager.LoadedAssemblies.Select(x => x).Where(x => x.GetName().Name == "Zalmevan.ProductCore").First()
            };

            if (ReportConfigCache.persistentModelTypes.ContainsKey(className))
            {
                persistentModelType = ReportConfigCache.persistentModelTypes[className];
            }
            else
            {
                // Every assembly is tried and a later hit overwrites an earlier one, so when both
                // define the class the second assembly in the array wins.
                foreach (var assembly in allAssembly)
                {
                    Type type = DotNetUtil.LoadType(assembly, className, className, true);
                    if (type != null)
                        persistentModelType = type;
                }
            }

            // GetProperties with no binding flags returns public instance and static properties,
            // including inherited ones.
            foreach (System.Reflection.PropertyInfo prop in persistentModelType.GetProperties())
            {
                MacroProps p = new();
                // For example, a property email on the account gives displayName "Mail sending
                // account.email" and value "Account.email".
                p.displayName = classObjectName + "." + prop.Name;
                p.value = persistentModelType.Name + "." + prop.Name;
                p.type = prop.PropertyType.Name;
                p.persistentModelName = persistentModelType.Name;
                if (prop.PropertyType.IsGenericType)
                {
                    // Generic arguments are recorded by short Name here, whereas
                    // GetClassObjectsProperties records FullName.
                    p.generictype1 = prop.PropertyType.GetGenericArguments()[0].Name;
                }

                // generictype2 is set only when there are at least two generic arguments;
                // Dictionary<string,int> gives String and Int32.
                if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericArguments().Length >= 2)
                {
                    p.generictype2 = prop.PropertyType.GetGenericArguments()[1].Name;
                }

                macroProps.Add(p);
            }

            // Public fields are listed as well, without any generic argument details.
            foreach (System.Reflection.FieldInfo prop in persistentModelType.GetFields())
            {
                MacroProps p = new();
                p.displayName = classObjectName + "." + prop.Name;
                p.value = persistentModelType.Name + "." + prop.Name;
                p.type = prop.FieldType.Name;
                p.persistentModelName = persistentModelType.Name;
                macroProps.Add(p);
            }
        }
        return macroProps;
    }

    /// <summary>
    /// Expects full type names. One try wraps the whole loop, so an exception for one name is
    /// logged and the entries already collected for earlier names are still returned.
    /// </summary>
    public IList GetClassObjectsProperties(string[] classobject)
    {
        List<MacroProps> macroProps = new();
        try
        {
            foreach (string c in classobject)
            {
                Type classObjectType = null!;
                string className = "", classDisplayName = "";

                if (c == "Mail sending account")
                {
                    // The sending account is resolved through its full type name, but its entries
                    // are keyed as "sender" further down.
                    className = "Zalmevan.ProductCore.Authentication.Account";
                    classObjectType = ReportConfigCache.GetPersistentModelTypeForFullName(className);
                    classDisplayName = c;
                }
                else
                {
                    classObjectType = ReportConfigCache.GetPersistentModelTypeForFullName(c);
                    // First throws when no PersistentModelInfo has a name equal to the type's
                    // FullName; the outer catch then ends the loop.
                    var persistentModelInfo = PersistentModelInfo.Items.Values.Where(x => x.name == classObjectType.FullName).First();
                    classDisplayName = persistentModelInfo.displayName;
                    className = persistentModelInfo.name;
                }

                foreach (System.Reflection.PropertyInfo prop in classObjectType.GetProperties())
                {
                    MacroProps p = new();
                    p.displayName = classDisplayName + "." + prop.Name;
                    // Account members become "sender.<member>"; any other type becomes FullName +
                    // fullNameSeparator + member. These are the keys the rendering endpoints use
                    // in their value dictionaries.
                    p.value = (c == "Mail sending account") ? ("sender." + prop.Name) : classObjectType.FullName + EmailTemplateHandler.fullNameSeparator + prop.Name;
                    p.type = prop.PropertyType.Name;
                    // "sender" here matches the dictionary key that ApplyMacroForInvite uses for
                    // the logged-in technician.
                    p.persistentModelName = (c == "Mail sending account") ? "sender" : classObjectType.FullName;
                    if (prop.PropertyType.IsGenericType)
                    {
                        // FullName is used so the client can tell generic argument types apart
                        // across namespaces.
                        p.generictype1 = prop.PropertyType.GetGenericArguments()[0].FullName;
                    }

                    if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericArguments().Length >= 2)
                    {
                        p.generictype2 = prop.PropertyType.GetGenericArguments()[1].FullName;
                    }

                    macroProps.Add(p);
                }

                // Fields get the same value and model-name scheme as properties, but without
                // generic arguments.
                foreach (System.Reflection.FieldInfo prop in classObjectType.GetFields())
                {
                    MacroProps p = new();
                    p.displayName = classDisplayName + "." + prop.Name;
                    p.value = (c == "Mail sending account") ? ("sender." + prop.Name) : classObjectType.FullName + EmailTemplateHandler.fullNameSeparator + prop.Name;
                    p.type = prop.FieldType.Name;
                    p.persistentModelName = (c == "Mail sending account") ? "sender" : classObjectType.FullName;
                    macroProps.Add(p);
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return macroProps;
    }

    [AcceptVerbs("POST")]
    [Route("DBCustomProperties")]
    public IList GetCustomObjectProperties(int selectedTemplateType)
    {
        // Makes sure ProductGeneralProperties is in the cached class list for this template type,
        // adding it at most once. The write goes to the shared static cache, so GetMacroClass and
        // later calls see it too.
        List<MacroProps> macroProps = new();
        try
        {
            if (EmailTemplateHandler.templateClassCache[selectedTemplateType] != null)
            {
                if (!EmailTemplateHandler.templateClassCache[selectedTemplateType].Contains(typeof(ProductGeneralProperties).FullName))
                {
                    EmailTemplateHandler.templateClassCache[selectedTemplateType].Add(typeof(ProductGeneralProperties).FullName);
                }
            }
            else
            {
                EmailTemplateHandler.templateClassCache[selectedTemplateType] = new List<string>() { typeof(ProductGeneralProperties).FullName };
            }
            // GetClassObjectsProperties always returns a List<MacroProps>, so the cast succeeds.
            macroProps = GetClassObjectsProperties(EmailTemplateHandler.templateClassCache[selectedTemplateType].ToArray()) as List<MacroProps>;
            // Extra per-type macro entries held in templatePropsCache are appended after the
            // reflected ones.
            if (EmailTemplateHandler.templatePropsCache[selectedTemplateType] != null)
            {
                macroProps.AddRange(EmailTemplateHandler.templatePropsCache[selectedTemplateType]);
            }
        }
        catch (Exception e)
        {
            // If anything throws, whatever was gathered so far is returned; a failure before the
            // reflection step returns an empty list.
            Log.Exception(e);
        }
        return macroProps;
    }

    [AcceptVerbs("POST")]
    [Route("Macroclass")]
    public IList GetMacroClass(int selectedTemplateType)
    {
        // Produces one name/display-name pair per class name cached for the template type, in
        // cache order.
        List<MacroClass> macroClass = new();
        try
        {
            if (EmailTemplateHandler.templateClassCache[selectedTemplateType] != null)
            {
                foreach (string c in EmailTemplateHandler.templateClassCache[selectedTemplateType])
                {
                    // Type.GetType resolves the cached string as a type name; the result is used
                    // only in the else branch.
                    Type type = Type.GetType(c);
                    if (c == "Mail sending account")
                    {
                        // The sending account gets the fixed name "Account" and keeps its literal
                        // display name.
                        MacroClass m = new()
                        {
                            name = "Account",
                            displayName = c
                        };
                        macroClass.Add(m);
                    }
                    else
                    {
                        // First throws when no model info matches. The catch then returns the
                        // classes collected before that point.
                        var persistentModelInfo = PersistentModelInfo.Items.Values.Where(x => x.name == type.FullName).First();
                        MacroClass m = new()
                        {
                            name = persistentModelInfo.name,
                            displayName = persistentModelInfo.displayName
                        };
                        macroClass.Add(m);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return macroClass;
    }

    [AcceptVerbs("POST")]
    [Route("MacroProperties")]
    public IList GetMacroFromPersistentModel(string[] persistentModel)
    {
        List<MacroProps> result = new();
        try
        {
            // Takes full type names, the same input the DBProperties route takes.
            result = GetClassObjectsProperties(persistentModel) as List<MacroProps>;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }


        return result;
    }

    [AcceptVerbs("POST")]
    [Route("Attachments")]
    public async Task<HttpResponseMessageResult> UploadFiles(int location, string tenantName, int TemplateId, bool setAsAttachment,string urlPath)
    {
        // There are two input paths: files posted in the form, or a comma-separated urlPath when
        // no files are posted. Files take precedence.
        HttpResponseMessage result = null!;
        List<EmailTemplateAttachments> attachments = null;
        try
        {
            IFormFileCollection Files = HttpContext.Request.Form.Files;
            if (Files.Count > 0)
            {
                // The integer location is cast to FileUploaderEnum to pick an uploader; a location
                // with no configured uploader gets a 400 response.
                if (EmailTemplateFileHandler.uploaderConfig.ContainsKey((FileUploaderEnum)location))
                {
                    // Math.Abs means a negative TemplateId and its positive value are passed to
                    // the uploader as the same id, while the stored rows keep the signed
                    // TemplateId.
                    var docfiles = await EmailTemplateFileHandler.uploaderConfig[(FileUploaderEnum)location].UploadFile(tenantName, Math.Abs(TemplateId), HttpContext.Request.Form.Files);
                    result = new HttpResponseMessage(HttpStatusCode.Created)
                    {
                        Content = new StringContent(docfiles.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
                    };
                    // Without setAsAttachment the response lists the uploaded files only. With it,
                    // each file is also inserted as an attachment row, and the response is rebuilt
                    // so it carries the assigned attachmentIds.
                    if (setAsAttachment)
                    {
                        attachments = new List<EmailTemplateAttachments>();
                        foreach (var file in docfiles)
                        {
                            file.templateId = TemplateId;
                            // Inserting before adding to the list means the list holds only rows
                            // that were actually inserted, which is what the rollback in the catch
                            // relies on.
                            AddTemplatAttachments(file);
                            attachments.Add(file);
                        }
                        result = new HttpResponseMessage(HttpStatusCode.Created)
                        {
                            Content = new StringContent(attachments.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
                        };
                    }
                }
                else
                    result = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest) { Content = new StringContent("Files Upload Location is not configured") };
            }
            else if(urlPath != null){
                // Segments are not trimmed; "a,b" gives two attachments, "a" and "b".
                string[] dynamicAttachments = urlPath.Split(',');
                attachments = new List<EmailTemplateAttachments>();
                foreach (string attachment in dynamicAttachments) {
                    EmailTemplateAttachments emailTemplateAttachments = new EmailTemplateAttachments();
                    emailTemplateAttachments.templateId = TemplateId;
                    emailTemplateAttachments.urlPath = attachment;
                    emailTemplateAttachments.fileName = attachment;
                    // type 0 marks a path containing the macro separator, 1 a rooted local path,
                    // and 2 anything else, which is parsed as an absolute URI.
                    if (attachment.Contains(EmailTemplateHandler.MACRO_SEPARATOR))
                    {
                        emailTemplateAttachments.type = 0;
                    }
                    else if (Path.IsPathRooted(attachment))
                    {
                        emailTemplateAttachments.type = 1;
                    }
                    else
                    {
                        emailTemplateAttachments.type = 2;
                        // For example, a URI whose path ends in /files/report.pdf stores fileName
                        // report.pdf. A relative string makes the Uri constructor throw, which
                        // sends control to the catch.
                        emailTemplateAttachments.fileName = Path.GetFileName(new Uri(attachment).LocalPath);
                    }

                    AddTemplatAttachments(emailTemplateAttachments);
                    attachments.Add(emailTemplateAttachments);
                }
                result = new HttpResponseMessage(HttpStatusCode.Created)
                {
                    Content = new StringContent(attachments.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
                };
            }
            else
                result = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest) { Content = new StringContent("No Files are Found to Upload") };
        }
        catch (Exception e)
        {
            Log.Exception(e);
            // Attachments inserted before the failure are removed again.
            attachments?.ForEach(x => DeleteTemplateAttachments(x.attachmentId, TemplateId));
            // Any failure, including a failed rollback step, ends with a 500 and a fixed message.
            result = new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("Files Upload failed") };
        }

        // Wraps the HttpResponseMessage so the framework can write it as the action result.
        return new HttpResponseMessageResult(result);
    }

    [AcceptVerbs("GET")]
    [Route("ApplyMacro/Invite")]
    public string ApplyMacroForInvite(int accountId, int templateId)
    {
        // The logged-in user fills the "sender" entry and accountId fills the Account entry. These
        // keys match the persistentModelName values that GetClassObjectsProperties produces.
        var techId = AppAuthenticator.GetLoggedInUserId();
        Account? technician = AccountManager.GetTechnicianById(techId);
        Account? accountChangeTech = AccountManager.GetTechnicianById(accountId);
        Dictionary<string, object>? values = new Dictionary<string, object>();

        values.Add(typeof(Account).FullName, accountChangeTech);
        values.Add("sender", technician);
        ProductGeneralProperties generalProperties = new ProductGeneralProperties();
        // A new ProductGeneralProperties is always supplied, since GetCustomObjectProperties
        // always offers its macros.
        values.Add(typeof(ProductGeneralProperties).FullName, generalProperties);

        var emailTemplateInfo = EmailTemplateHandler.GetById(templateId);
        string content = EmailTemplateHandler.DynamicContentChange(emailTemplateInfo.content, values);
        return content;
    }

    [AcceptVerbs("POST")]
    [Route("getFormattedTemplate")]
    public string GetFormattedTemplate(string templateContent, [FromBody] Dictionary<string, object> templateValues)
    {      
        // Values are passed as the request body deserialized them, without conversion to
        // persistent model types, unlike ConvertTemplateMacrovalues.
        string content = EmailTemplateHandler.DynamicContentChange(templateContent, templateValues);
        return content;
    }

    [AcceptVerbs("POST")]
    [Route("mailsend")]
    public string SampleMailSend(dynamic data)
    {
        try
        {
            // data is bound dynamically; obj is itself a JSON string whose top-level property
            // names are persistent model keys.
            string to = data.to;
            string subject = data.subject;
            string mailcontent = data.mailcontent;
            string obj = data.obj;
            Dictionary<string, object> mapOfObjs = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(obj))
            {
                JObject? jObject = JObject.Parse(obj);
                foreach (var p in jObject.Properties())
                {
                    string className = p.Name;
                    // Keys that are not persistent models are dropped silently, and each kept
                    // value is rebuilt as its model type.
                    if (PersistentModelInfo.Items.ContainsKey(className))
                    {
                        Type type = PersistentModelInfo.Items[className].PersistentTypeAsType;
                        mapOfObjs.Add(p.Name, p.Value.ToJsonString().DeserializeFromJsonUsingType(type, true));
                    }
                }
            }
            // Passes true in the same argument position where ConvertTemplateMacrovalues passes
            // ignoreNullMacros.
            mailcontent = EmailTemplateHandler.DynamicContentChange(mailcontent, mapOfObjs, true);
            EmailTemplateHandler.SendTextMail(MailType.None, to, subject, mailcontent);
            return "success";
        }
        catch (Exception)
        {
            throw;
        }
    }

    [AcceptVerbs("GET")]
    [Route("check")]
    public string Check()
    {
        // Runs a fixed report for the logged-in user, takes page 1 with up to 20 rows, logs the
        // selected column list and returns the first row as JSON.
        ReportDetails reportDetails = new();
        long technicianId = AppAuthenticator.GetLoggedInUserId();
        int reportId = 20161;
        long count = 20;
        int page = 1;
        ResultCountSettings resultCountSettings = new ResultCountSettings() { getCount = false, sendCountInResponse = false };
        ResultFormatSettings resultFormatSettings = new ResultFormatSettings() { transform = true, returnPagedListAlone = false };
        // page - 1 turns the 1-based page into the 0-based index GetReport takes; count is passed
        // by ref.
        ReportsResult reportresult = ReportHelper.GetReport(page - 1, ref count, reportId, null, technicianId, reportDetails, resultFormatSettings, resultCountSettings) as ReportsResult;
        // CompactItems is read by reflection because the static type of pagedList does not expose
        // it. lists[0] throws when the report returns no rows.
        List<Dictionary<int, object>> lists = reportresult.pagedList.GetType().GetProperty("CompactItems").GetValue(reportresult.pagedList) as List<Dictionary<int, object>>;
        Dictionary<int, object> firstRow = lists[0];
        Dictionary<string, object> attributes = ProfiledReportAttributesCache.GetProfiledAttributesWithLockedStatus(technicianId, 1, reportId);
        object selectedProps = attributes["selectedColumnList"];
        Log.Info("selectedProps---------"+selectedProps.ToJsonString());
        return firstRow.ToJsonString(true);
    }

    [AcceptVerbs("POST")]
    [Route("mailcheck")]
    public void SampleMailCheck(int templateId, string toAddress, string objectIds)
    {
        // objectIds is JSON that maps full type names to record ids, for example an Account full
        // name mapped to 5.
        Dictionary<string, int> persistents = objectIds.DeserializeFromJson<Dictionary<string, int>>();
        try
        {
            ICriterion cr = Restrictions.Eq("id", templateId);
            var templateInfo = DBService.FetchDatabaseFirstItem<EmailTemplateInfo>(cr);
            // The template's type field is a comma-separated list of display names, and each one
            // selects which model object to load.
            string[] types = templateInfo.type.Split(',');
            Dictionary<string, object> mapOfObjs = new Dictionary<string, object>();
            Dictionary<string, List<List<object>>> mapOfCondObjs = new();
            Dictionary<string, List<List<object>>> mapOfCheckObjs = new();
            string accountObject = (typeof(Account)).FullName;
            string reportConfigObject = (typeof(ReportConfig)).FullName;
            string emailtestingObject = (typeof(EmailTesting)).FullName;
            string scheduledReportObject = (typeof(Reporting.Scheduler.ScheduledReportInfo)).FullName;
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i].Equals(PersistentModelInfo.Items[accountObject].displayName))
                {
                    // The persistents indexer throws KeyNotFoundException when the needed type has
                    // no id in objectIds.
                    ICriterion cr2 = Restrictions.Eq("id", (long)persistents[accountObject]);
                    Account? technician = DBService.FetchDatabaseFirstItem<Account>(cr2);
                    mapOfObjs.Add(PersistentModelInfo.Items[accountObject].name, technician);
                }
                else if (types[i].Equals(PersistentModelInfo.Items[reportConfigObject].displayName))
                {
                    // Report configs are not looked up by id; the first entry under key 0 in
                    // reportsById is used.
                    ReportConfig? reportConfig = ReportConfigCache.reportsById[0L].Values.ElementAt(0);
                    mapOfObjs.Add(PersistentModelInfo.Items[reportConfigObject].name, reportConfig);
                }
                else if (types[i].Equals(PersistentModelInfo.Items[emailtestingObject].displayName))
                {
                    List<List<object?>>? result = new();
                    // Up to 1000 accounts are fetched and converted with a limit of 250. They are
                    // stored under the Account model name inside an EmailTesting object.
                    IEnumerable<Account> accounts = DBService.FetchDatabaseItems<Account>(null, null, 1000);
                    result = EmailTemplateHandler.convertObjToListingObject<Account>(accounts, null, 250);
                    mapOfCondObjs.Add(PersistentModelInfo.Items[accountObject].name, result);
                    EmailTesting emailTesting = new();
                    emailTesting.listOfaccounts = mapOfCondObjs;
                    mapOfObjs.Add(PersistentModelInfo.Items[emailtestingObject].name, emailTesting);
                }
                else if (types[i].Equals(PersistentModelInfo.Items[scheduledReportObject].displayName))
                {
                    ICriterion cr3 = Restrictions.Eq("id", persistents[scheduledReportObject]);
                    Reporting.Scheduler.ScheduledReportInfo? schedule = DBService.FetchDatabaseFirstItem<Reporting.Scheduler.ScheduledReportInfo?>(cr3);
                    mapOfObjs.Add(PersistentModelInfo.Items[scheduledReportObject].name, schedule);
                }
            }
            mapOfObjs.Add("0|0365.user:upn", "test.user@mail.example");
            // mapOfCheckObjs is always passed empty from here.
            EmailTemplateHandler.SendMail(MailType.None, toAddress, templateId, mapOfObjs, mapOfCheckObjs);
        }
        catch (Exception)
        {
            throw;
        }
    }

    [AcceptVerbs("POST")]
    [Route("AddReportDetails")]
    public ApiResponse AddReportDetails(int templateId, ReportDetails reportDetails)
    {
        ExtendedReportDetails extendedReportDetails = new ExtendedReportDetails();
        // The new report id comes back in response.data. Convert.ToInt32 turns it into the
        // reportId of a relation row that links the template to that report.
        ApiResponse response=extendedReportDetails.AddReportDetails(reportDetails);
        EmailTemplateAndReportRelation relation = new();
        relation.reportId = Convert.ToInt32(response.data);
        relation.templateId = templateId;
        DBService.Insert(relation);
        return ApiResponse.Success("OK", response.data);
    }

    [AcceptVerbs("POST")]
    [Route("AddConditionRules")]
    public ApiResponse AddConditionRules(EmailTemplateConditionRules templateConditionRules)
    {
        // The id is always assigned on the server, so any conditionId sent by the client is
        // replaced.
        templateConditionRules.conditionId = EmailTemplateConditionRules.GetNextConditionId();
        DBService.Insert(templateConditionRules);
        return ApiResponse.Success("OK", templateConditionRules.conditionId);
    }

    [AcceptVerbs("POST")]
    [Route("GetConditionRules")]
    public List<EmailTemplateConditionRules> GetConditionRules(int templateId)
    {
        return EmailTemplateHandler.GetConditionRules(templateId);
    }

    [AcceptVerbs("POST")]
    [Route("UpdateConditionRules")]
    public ApiResponse UpdateConditionRules(EmailTemplateConditionRules templateConditionRules)
    {
        // Updates the row, or inserts it when the update fails, and echoes the conditionId from
        // the request.
        DBService.InsertIfUpdateFails(templateConditionRules);
        return ApiResponse.Success("OK",templateConditionRules.conditionId);
    }

    [AcceptVerbs("POST")]
    [Route("DeleteConditionRules")]
    public ApiResponse DeleteConditionRules(int conditionId, int TemplateId)
    {
        // Only a row matching both the condition id and the template id is deleted.
        var criteria = Restrictions.And(Restrictions.Eq("conditionId", conditionId),
    Restrictions.Eq("TemplateId", TemplateId));
        DBService.DeleteDatabaseItems<EmailTemplateConditionRules>(criteria);
        return ApiResponse.Success("OK");
    }

    [AcceptVerbs("GET")]
    [Route("test/MailDefaultTemplate")]
    public string TestDefaultTemplate(int templateId,string toAddress)
    {
        try
        {
            // For templateId 7 this reads
            // configDirectory/MailTemplates/Management/DefaultTemplates/7/sampledata.json. A
            // missing file gives empty content and an empty value map.
            string dataPath = Path.Combine(
                Plugin.Essentials.configDirectory,
                "MailTemplates", "Management",
                "DefaultTemplates", templateId.ToString(), "sampledata.json");
            string content = System.IO.File.Exists(dataPath) ? System.IO.File.ReadAllText(dataPath) : "";
            Dictionary<string, object>? mapOfObjs = new();
            if (!string.IsNullOrEmpty(content))
            {
                JObject? jObject = JObject.Parse(content);
                foreach (var p in jObject.Properties())
                {
                    string className = p.Name;
                    if (className == "sender")
                    {
                        className = (typeof(Account)).FullName;
                    }
                    if (PersistentModelInfo.Items.ContainsKey(className))
                    {
                        Type type = PersistentModelInfo.Items[className].PersistentTypeAsType;
                        mapOfObjs.Add(p.Name, p.Value.ToJsonString().DeserializeFromJsonUsingType(type, true));
                    }
                    else
                    {
                        // Keys that are not persistent models are kept as raw JSON tokens under
                        // their original name.
                        mapOfObjs.Add(className, p.Value);
                    }
                }
            }
            mapOfObjs = !string.IsNullOrEmpty(content) ? mapOfObjs : new Dictionary<string, object>();
            EmailTemplateHandler.SendMail(MailType.User, toAddress, templateId, mapOfObjs);
        }
        catch(Exception e)
        {
            // The reply text does not depend on whether sending succeeded; failures show up only
            // in the log.
            Log.Exception(e);
        }   
        return "Mail sent.";
    }

    [AcceptVerbs("POST")]
    [Route("AddTemplatAttachments")]
    public ApiResponse AddTemplatAttachments(EmailTemplateAttachments emailTemplateAttachments)
    {
        // Any client-supplied id is overwritten by GetNextAttachmentId. UploadFiles depends on
        // this to return ids and to delete rows when it rolls back.
        emailTemplateAttachments.attachmentId = EmailTemplateAttachments.GetNextAttachmentId();
        DBService.Insert(emailTemplateAttachments);
        return ApiResponse.Success("OK", emailTemplateAttachments.attachmentId);
    }

    [AcceptVerbs("POST")]
    [Route("DeleteTemplateAttachments")]
    public ApiResponse DeleteTemplateAttachments(int attachmentId, int templateId)
    {
        // Only a row whose attachmentId and templateId both match is deleted.
        var criteria = Restrictions.And(Restrictions.Eq("attachmentId", attachmentId),
    Restrictions.Eq("templateId", templateId));
        DBService.DeleteDatabaseItems<EmailTemplateAttachments>(criteria);
        return ApiResponse.Success("OK");
    }

    [AcceptVerbs("POST")]
    [Route("GetTemplateAttachments")]
    public List<EmailTemplateAttachments> GetTemplateAttachments(int templateId)
    {
        return EmailTemplateHandler.GetTemplateAttachments(templateId);
    }
    [AcceptVerbs("POST")]
    [Route("EditTemplateAttachments")]
    public ApiResponse EditTemplateAttachments(EmailTemplateAttachments emailTemplateAttachments)
    {
        //check for , presence in urlpath then delete the row and add new attachments
        if (emailTemplateAttachments.urlPath.Contains(','))
        {
            // The original row is deleted first. Each comma-separated segment then becomes a new
            // row with its own new id, copying type, fileName, fileSize and templateId; "a,b"
            // gives two rows.
            DBService.Delete(emailTemplateAttachments);
            string[] attachments = emailTemplateAttachments.urlPath.Split(',');
            List<EmailTemplateAttachments> emailTemplateAttachmentsList = new();
            foreach (string attachment in attachments)
            {
                EmailTemplateAttachments emailTemplateAttachments1 = new EmailTemplateAttachments
                {
                    urlPath = attachment,
                    type = emailTemplateAttachments.type,
                    fileName = emailTemplateAttachments.fileName,
                    fileSize = emailTemplateAttachments.fileSize,
                    templateId = emailTemplateAttachments.templateId
                };
                AddTemplatAttachments(emailTemplateAttachments1);
                emailTemplateAttachmentsList.Add(emailTemplateAttachments1);
            }
            return ApiResponse.Success("OK", emailTemplateAttachmentsList);
        }
        else
        {
            // Without a comma the row is updated in place, or inserted if the update fails, and is
            // returned unchanged.
            DBService.InsertIfUpdateFails(emailTemplateAttachments);
            return ApiResponse.Success("OK", emailTemplateAttachments);
        }
    }

    [AcceptVerbs("GET")]
    [Route("GetAllTemplateWithContents")]
    public IEnumerable<EmailTemplateInfo> GetTemplatesWithContents()
    {
        return EmailTemplateHandler.GetAllTemplatesWithContents();
    }

    [AcceptVerbs("POST")]
    [Route("UpdateTemplateName")]
    public ApiResponse UpdateTemplateName(string customName,int TemplateId)
    {
        return EmailTemplateHandler.UpdateTemplateName(customName,TemplateId);
    }

    [AcceptVerbs("GET")]
    [Route("ConvertTemplateMacrovalues")]
    public string ConvertTemplateMacrovalues(int templateId, string macroObj, bool ignoreNullMacros)
    {
        EmailTemplateInfo emailTemplateInfo = EmailTemplateHandler.GetById(templateId);
        // macroObj is JSON keyed by persistent model name. The Items indexer throws for an unknown
        // key, whereas SampleMailSend skips such keys.
        Dictionary<string, object> mapOfObjs = JsonConvert.DeserializeObject<Dictionary<string, object>>(macroObj);
        Dictionary<string, object> mapOfObjsTyped = new();
        foreach (KeyValuePair<string, object> entry in mapOfObjs)
        {
            string className = entry.Key;
            object json = entry.Value;
            Type type = PersistentModelInfo.Items[className].PersistentTypeAsType;
            // Each value is re-serialized and then deserialized as its model type, so
            // DynamicContentChange gets typed objects instead of JSON tokens.
            mapOfObjsTyped.Add(className, json.ToJsonString().DeserializeFromJsonUsingType(type, true));
        }
        return EmailTemplateHandler.DynamicContentChange(emailTemplateInfo.content, mapOfObjsTyped, ignoreNullMacros);
    }
}
