/*
 * Exposes configuration profile operations over HTTP under api/config, one action per operation.
 * Most actions turn the class name in classTypeInfo into a profile type through ResolveProfileType
 * and deserialize any JSON payload into that type. They then close the public static generic
 * method of the same operation on ConfigurationProfileInfo over that type, or on VersionManager
 * for draft deletion, invoke it by reflection and return its result. The controller keeps no state
 * between requests. A few actions pass classTypeInfo on as a plain string to other static helpers
 * without resolving it.
 */
using System;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Microsoft.AspNetCore.Mvc;

using Zalmevan.ProductCore.Essentials.Caching;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Tracking;

using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

[Route("api/config")]
[ApiController]
public class ConfigurationProfileController:ControllerBase
{
    #region Operations

    /// <summary>
    /// Under [ApiController] the object parameter sourceData binds from the request body, and
    /// classTypeInfo binds from the query string. The body is rendered back to JSON text and
    /// deserialized again into the resolved type, so the generic method receives a typed instance.
    /// </summary>
    [AcceptVerbs("POST")]
    [Route("submit")]
    public object Submit(string classTypeInfo, object sourceData)
    {

        var dataTypeName = sourceData.GetType().ToString();
        Type currentType = ResolveProfileType(classTypeInfo);
       var sourceObject = JsonConvert.DeserializeObject(sourceData.ToJsonString(), currentType);

        // GetMethod returns null when no public static method has this name, and MakeGenericMethod
        // then throws NullReferenceException. It throws AmbiguousMatchException if overloads share
        // the name, and MakeGenericMethod throws ArgumentException when currentType breaks the
        // method's generic constraints.
        var method = typeof(ConfigurationProfileInfo).GetMethod("PreserveObject", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);

        // The target is null because the method is static. The array must match the parameter list
        // in count, order and type, or Invoke throws. An exception raised inside the method
        // arrives wrapped in TargetInvocationException.
        var result = method.Invoke(null, new object[] { sourceObject});

        return result;
    }

    [AcceptVerbs("POST")]
    [Route("createDraft")]
    public object CreateDraft(string classTypeInfo, object sourceData)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        // Here the body is rendered with ToString rather than ToJsonString. JsonConvert throws if
        // that text is not JSON that fits currentType.
        var sourceObject = JsonConvert.DeserializeObject(sourceData.ToString(), currentType);

        var method = typeof(ConfigurationProfileInfo).GetMethod("CreateDraft", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);

        var result = method.Invoke(null, new object[] { sourceObject });

        return result;

    }

    [AcceptVerbs("POST")]
    [Route("createBlankDraft")]
    public object CreateBlankDraft(string classTypeInfo, int profileType)
    {
        Type currentType = ResolveProfileType(classTypeInfo);

        var method = typeof(ConfigurationProfileInfo).GetMethod("CreateBlankDraft", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);

        var result = method.Invoke(null, new object[] { profileType });

        return result;

    }


    [AcceptVerbs("POST")]
    [Route("saveDraft")]
    public bool SaveDraft(string classTypeInfo, object sourceData)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var sourceObject = JsonConvert.DeserializeObject(sourceData.ToString(), currentType);

        var method = typeof(ConfigurationProfileInfo).GetMethod("SaveDraft", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);

        var result = method.Invoke(null, new object[] { sourceObject });

        // The unboxing cast throws NullReferenceException when the invoked method returns null,
        // and InvalidCastException when it returns anything but a bool.
        return (bool)result;

    }

    /// <summary>
    /// The path is api/config/getClone because the route attribute decides it, not the action name.
    /// </summary>
    [AcceptVerbs("POST")]
    [Route("getClone")]
    public object Clone(string classTypeInfo, int profileId)
    {
        Type currentType = ResolveProfileType(classTypeInfo);

        var method = typeof(ConfigurationProfileInfo).GetMethod("GetClone", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);

        var result = method.Invoke(null, new object[] { profileId });

        return result;
    }

    [AcceptVerbs("GET")]
    [Route("getSelected")]
    public object GetSelected(string classTypeInfo,int profileId, int version, int draftId)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var method = typeof(ConfigurationProfileInfo).GetMethod("GetSelected", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        var result = method.Invoke(null, new object[] { profileId, version, draftId });

        return result;
    }

    [AcceptVerbs("GET")]
    [Route("getLatest")]
    public object GetLastest(string classTypeInfo, int profileId,int version)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var method = typeof(ConfigurationProfileInfo).GetMethod("GetLatest", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        var result = method.Invoke(null, new object[] {profileId, version });

        return result;
    }


    [AcceptVerbs("GET")]
    [Route("get")]
    public object Get(string classTypeInfo, int profileId)
    {
        Type currentType = ResolveProfileType(classTypeInfo);

        var method = typeof(ConfigurationProfileInfo).GetMethod("Get", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        // Only profileId comes from the client; the two further arguments are fixed at false and 0
        // for every call through this endpoint.
        var result = method.Invoke(null, new object[] { profileId, false, 0 });

        return result;
    }
    [AcceptVerbs("GET")]
    [Route("getByVersion")]
    public object GetByVersion(string classTypeInfo, int profileId, int version)
    {
        Type currentType = ResolveProfileType(classTypeInfo);

        var method = typeof(ConfigurationProfileInfo).GetMethod("GetByVersion", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        var result = method.Invoke(null, new object[] { profileId, version });

        return result;
    }


    [AcceptVerbs("GET")]
    [Route("getUnsavedDraft")]
    public object GetUnsavedDraft(string classTypeInfo)
    {
        // classTypeInfo goes to VersionManagerCache as a raw string and skips the type check in
        // ResolveProfileType.
        return VersionManagerCache.GetUnsavedDraft(classTypeInfo);
    }

    [AcceptVerbs("GET")]
    [Route("getDraftHistory")]
    public object GetDraftHistory(string classTypeInfo, int profileId, int version)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var method = typeof(ConfigurationProfileInfo).GetMethod("GetDraftHistory", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        var result = method.Invoke(null, new object[] { profileId, version, false });

        return result;
    }

    
    [AcceptVerbs("GET")]
    [Route("getRecentlyCreated")]
    public object GetRecentlyCreated(string classTypeInfo, long createdBy = 0)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var method = typeof(ConfigurationProfileInfo).GetMethod("GetRecentlyCreated", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        // createdBy is 0 when the query omits it and is passed on unchanged.
        var result = method.Invoke(null, new object[] { createdBy });

        return result;
    }
    
    [AcceptVerbs("GET")]
    [Route("isGivenNameExist")]
    public bool IsGivenNameExist(string classTypeInfo, string givenName, int profileId = 0, int profileType = 0)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var method = typeof(ConfigurationProfileInfo).GetMethod("IsGivenNameExist", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        var result = method.Invoke(null, new object[] { givenName, profileId, profileType });

        return (bool)result;
    }

    
    [AcceptVerbs("GET")]
    [Route("getIntraSourceRoles")]
    public object GetIntraSourceRoles(int profileId,int profileType)
    {
        return ConfigurationProfileInfo.GetIntraSourceRoles(profileId,profileType);
    }

    [AcceptVerbs("POST")]
    [Route("updateUsedModulesData")]
    public bool UpdateUsedModulesData(string classTypeInfo, int profileId, SubModulesEnum subModulesEnum, int moduleObjectId,bool isAddition)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var method = typeof(ConfigurationProfileInfo).GetMethod("UpdateUsedModulesData", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        // subModulesEnum binds from the query string and accepts either a member name or its
        // numeric value.
        var result = method.Invoke(null, new object[] { profileId, subModulesEnum, moduleObjectId, isAddition });

        return (bool)result;
    }
    [AcceptVerbs("POST")]
    [Route("deleteDrafts")]
    public object DeleteDraft(string classTypeInfo, object sourceData)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var sourceObject = JsonConvert.DeserializeObject(sourceData.ToString(), currentType);

        // This action closes VersionManager.DeleteTempDraft rather than a ConfigurationProfileInfo
        // method and passes true as its second argument.
        var method = typeof(VersionManager).GetMethod("DeleteTempDraft", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);

        var result = method.Invoke(null, new object[] { sourceObject, true });
        return result;
    }

    [AcceptVerbs("POST")]
    [Route("delete")]
    public object Delete(string classTypeInfo, int sourceProfileId)
    {
        Type currentType = ResolveProfileType(classTypeInfo);
        var method = typeof(ConfigurationProfileInfo).GetMethod("Delete", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(currentType);
        // The audit entry is written before the delete runs, so it stays recorded even if the
        // invoked Delete then throws. Enum.Parse needs the type's simple name to be a
        // ConfigurationProfileType member. If it is not, Enum.Parse throws ArgumentException and
        // neither the audit entry nor the deletion happens. For id 42 the message reads "Deleted
        // <TypeName> - 42".
        ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack((ConfigurationProfileType)Enum.Parse(typeof(ConfigurationProfileType), currentType.Name), ActionName.DELETE, sourceProfileId.ToString(), sourceProfileId, $"Deleted {currentType.Name} - {sourceProfileId}");
        var result = method.Invoke(null, new object[] { sourceProfileId, false });

        return result;
    }

    [AcceptVerbs("GET")]
    [Route("getAccessRule")]
    public object GetAccessRule(string classTypeInfo, int profileId)
    {
        // classTypeInfo is passed as a raw string and is not resolved.
        return ConfigurationProfileInfo.GetAccessRule(profileId, classTypeInfo);
    }


    [AcceptVerbs("GET")]
    [Route("checkResourceLimit")]
    public object CheckResourceLimit(string classTypeInfo, int resourceType = 0)
    {
        // The product id comes from the current MicroserviceContext, not from the request.
        // resourceType is 0 when omitted.
        return CpiLicenseInfo.CheckResourceLimit(classTypeInfo, resourceType, MicroserviceContext.GetCurrentContext().GetCurrentProductId());
    }

    #endregion

    /// <summary>
    /// Accepts only configuration profile types (ConfigurationProfileInfo and its subclasses; the simple
    /// names of some, such as the roles' ManagementProfileInfo, differ from their ConfigurationProfileType
    /// member). Type.GetType needs a namespace-qualified name, and an assembly-qualified one for types outside
    /// the calling or core assembly, otherwise it returns null and this throws ArgumentException.
    /// </summary>
    private static Type ResolveProfileType(string classTypeInfo)
    {
        Type currentType = System.Type.GetType(classTypeInfo);
        // A name that resolves to a type outside the ConfigurationProfileInfo hierarchy, such as
        // System.String, is rejected here. No JSON is then deserialized into it and no generic
        // method is built over it.
        if (currentType == null || !typeof(ConfigurationProfileInfo).IsAssignableFrom(currentType))
            throw new ArgumentException("Unsupported configuration profile type.", nameof(classTypeInfo));
        return currentType;
    }
}
