/*
 * Keeps a static registry of service application types: each instance made by the full constructor
 * stores its display name, reply URLs, required resource access and certificate options, then
 * registers itself in Items under its appName. The static constructor runs Initialize, so Items is
 * filled the first time the class is touched, and Get looks instances up by the integer form of
 * the key. Dependency supplies the shared lists and Graph access subclasses that add an Enabled
 * flag, which DisableAll, EnableOrDisable and the Enable overloads toggle in place.
 * SimpleJsonConverter writes those subclasses to JSON through reflection.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using usage = Zalmevan.Office365.PersistentObjects.ServiceApplicationName;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config
{
    public class ServiceApplicationType
    {
        /// <summary>
        /// Key under which the full constructor registers this instance in Items, and the type Get
        /// casts its integer argument to.
        /// </summary>
        public usage appName;

        /// <summary>
        /// Initialize assigns only ZalmevanServiceApplication and ZalmeVanDelegatedService of these
        /// six static fields.
        /// </summary>
        public static ServiceApplicationType ZalmevanServiceApplication;
        public static ServiceApplicationType ZalmeVanTeamsAdvancedAnalytics;
        public static ServiceApplicationType ZalmeVanDelegatedService;
        public static ServiceApplicationType CSPServiceApplicationRegistrar;
        public static ServiceApplicationType ZalmeVanAzureFunctionHookDeploymentApp;
        public static ServiceApplicationType ZalmeVanMailApp;
        /// <summary>
        /// C# runs static field initializers before the static constructor body, so this dictionary
        /// already exists when Initialize registers instances. Registering an appName a second time
        /// replaces the earlier instance rather than throwing.
        /// </summary>
        public static Dictionary<usage, ServiceApplicationType> Items = new Dictionary<usage, ServiceApplicationType>();
        public static readonly string version = "5.1";
        [Obsolete("should remove in production build")]
        static string test = "https://zalmevan-auth-dev.azurewebsites.net/auth/handler";
        /// <summary>
        /// Keeps "appcert" only for instances made with the parameterless constructor; the full
        /// constructor overwrites it with certName, which is null when that argument is left out.
        /// </summary>
        public string CertName = "appcert";
        public string appDisplayName;
        /// <summary>
        /// Holds the caller's list by reference. Both instances built in Initialize get the same
        /// list object, because zalmeVanDelegatedServiceReplyUrls returns
        /// zalmeVanServiceAppRelyUrls, so changing one app's reply URLs changes the other's.
        /// </summary>
        public List<string> replyUrls;
        public string homePageUrl = "https://zalmevan.com/";
        /// <summary>
        /// Refers to the list passed to the constructor rather than a copy, so Enabled flags
        /// toggled on that list through DisableAll or EnableOrDisable show up through this field.
        /// </summary>
        public IEnumerable<RequiredResourceAccess> requiredResourceAccess;
        public bool allowCertificateCreation;
        /// <summary>
        /// Defaults to "AzureADMyOrg" in the constructor; both instances built in Initialize keep
        /// that value.
        /// </summary>
        public string applicationType;
        public bool canMultiTenantAppForMspTenant;
        public List<string> appRoleTemplateIds;
        /// <summary>
        /// Null unless an object initializer sets it. Initialize sets it on
        /// ZalmevanServiceApplication after the constructor has already registered that object, and
        /// Items holds the same object, so the value is visible there too.
        /// </summary>
        public string oldName = null;

        /// <summary>
        /// Leaves every field at its initializer or default and, unlike the full constructor, does
        /// not add the instance to Items.
        /// </summary>
        public ServiceApplicationType()
        {
        }

        /// <summary>
        /// Copies the arguments into fields and, as its last step, registers this instance in Items
        /// under appName. Merely calling this overload therefore changes the global lookup that Get
        /// reads.
        /// </summary>
        public ServiceApplicationType(string displayName, usage appName, List<string> replyurls, IEnumerable<Dependency.RequiredResourceAccessWithName> reqResAccess, bool allowCertificateCreation = false, string certName = null, string applicationType = "AzureADMyOrg", bool canMultiTenantAppForMspTenant = false, List<string> appRoleTemplateIds = null)
        {
            appDisplayName = displayName;
            this.appName = appName;
            this.replyUrls = replyurls;

            // With the useServiceAppBeta setting the display name becomes, for example, "ZalmeVan
            // Agent Beta". The name matching against the directory then differs from the plain
            // name.
            if (ProductCore.AppEnvironment.AppConfig.HasConfig("useServiceAppBeta")) 
            {
                appDisplayName += " Beta";
            }

            this.requiredResourceAccess = reqResAccess;
            this.allowCertificateCreation = allowCertificateCreation;
            this.CertName = certName;
            this.applicationType = applicationType;
            this.canMultiTenantAppForMspTenant = canMultiTenantAppForMspTenant;
            this.appRoleTemplateIds = appRoleTemplateIds;
            Items[this.appName] = this;
        }

        /// <summary>
        /// Builds the two instances in order, and each registers itself, so Items holds two entries
        /// after the first run. Calling it again creates fresh objects that replace the earlier
        /// ones in Items and in the static fields; code still holding an old reference keeps the
        /// old object.
        /// </summary>
        public static void Initialize()
        {
            // Passes true for allowCertificateCreation and "appcert" as certName, so this instance
            // keeps that certificate name.
            ZalmevanServiceApplication = new ServiceApplicationType("ZalmeVan Agent", usage.ZalmeVanServiceApplication,
                                                                            Dependency.zalmeVanServiceAppRelyUrls,
                                                                            Dependency.zalmevanServiceAppReqResourceAccess,
                                                                            true,
                                                                            "appcert",
                                                                            appRoleTemplateIds: Dependency.zalmevanServiceAppRoles)
            {
                oldName = "ZalmeVan Service Application"
            };

            // Leaves out certName, so CertName ends up null, and sets
            // canMultiTenantAppForMspTenant; its reply URLs are the same list object as the first
            // instance's.
            ZalmeVanDelegatedService = new ServiceApplicationType("ZalmeVan App", usage.ZalmeVanDelegatedService,
                                                                Dependency.zalmeVanDelegatedServiceReplyUrls,
                                                                Dependency.admindDroidDelegatedServiceRequiredResourceAccess,
                                                                applicationType: "AzureADMyOrg",
                                                                canMultiTenantAppForMspTenant: true);
        }

        /// <summary>
        /// Runs once, before the first static member access or instance creation, so Items and the
        /// static fields are populated before Get can read them.
        /// </summary>
        static ServiceApplicationType()
        {
            Initialize();
        }

        /// <summary>
        /// Static data fed to the constructor in Initialize, plus subclasses of the Graph access
        /// types that carry a Name and an Enabled flag.
        /// </summary>
        public class Dependency
        {
            /// <summary>
            /// Built from AzureAppSettings.authHandlerUrl when Dependency's static fields are
            /// initialized.
            /// </summary>
            public static List<string> zalmeVanServiceAppRelyUrls = new List<string>() { AzureAppSettings.authHandlerUrl };
            /// <summary>
            /// Returns the same list instance on every read rather than a copy.
            /// </summary>
            public static List<string> zalmeVanDelegatedServiceReplyUrls => zalmeVanServiceAppRelyUrls;
            static string MicrosoftGraph = "00000003-0000-0000-c000-000000000000";
            static string SharePointOnline = "00000003-0000-0ff1-ce00-000000000000";
            static string MicrosoftPartnerCenter = "fa3d9a0c-3fb0-42cc-9193-47c7ecd2edbd";
            static string ExchangeOnline = "00000002-0000-0ff1-ce00-000000000000";
            public static string AzureServiceManagement = "797f4846-ba00-4fd7-ba43-dac1f8f63013";

            public static List<RequiredResourceAccessWithName> admindDroidDelegatedServiceRequiredResourceAccess = new List<RequiredResourceAccessWithName>();


            public static List<string> zalmevanServiceAppRoles = new List<string>() { "29232cdf-9323-42fd-ade2-1d097af3e4de" };


            public static List<RequiredResourceAccessWithName> zalmevanServiceAppReqResourceAccess = new List<RequiredResourceAccessWithName>();

            /// <summary>
            /// Adds a name and an Enabled flag for the whole resource to the Graph type. The
            /// toggling methods cast its ResourceAccess entries to ResourceAccessWithName, so that
            /// list must hold only that subclass.
            /// </summary>
            [Serializable]
            public class RequiredResourceAccessWithName : RequiredResourceAccess
            {
                public string Name { get; set; }
                public bool Enabled { get; set; }

                /// <summary>
                /// A new entry starts enabled unless it is built with the bool overload.
                /// </summary>
                public RequiredResourceAccessWithName()
                {
                    Enabled = true;
                }

                public RequiredResourceAccessWithName(bool enabled)
                {
                    Enabled = enabled;
                }
            }


            /// <summary>
            /// One permission under a resource, identified by Type and Id, with a display Name and
            /// its own Enabled flag.
            /// </summary>
            [Serializable]
            public class ResourceAccessWithName : ResourceAccess
            {
                public string Name { get; set; }
                public bool Enabled { get; set; }
                public ResourceAccessWithName(string type, Guid id, string name, bool enabled = true)
                {
                    Type = type;
                    Id = id;
                    Name = name;
                    Enabled = enabled;
                }

                public ResourceAccessWithName()
                {

                }

                /// <summary>
                /// Hashes the joined text of Name, Type and Id: Name "N", Type "T" and Id g hash
                /// the text "N|T|g", and a null Name is joined as empty text, giving "|T|g".
                /// Enabled is left out, in line with Equals.
                /// </summary>
                public override int GetHashCode()
                {
                    var items = new List<object> { Name, Type, Id };
                    return String.Join("|", items).GetHashCode();
                }

                /// <summary>
                /// Equal only to another object of exactly this type, not a subclass, with the same
                /// Name, Type and Id. Two copies that differ only in Enabled are equal, so a hash
                /// set keeps just one of them.
                /// </summary>
                public override bool Equals(object obj)
                {
                    if (obj != null && obj.GetType() == typeof(ResourceAccessWithName))
                    {
                        var otherObj = (ResourceAccessWithName)obj;

                        if (otherObj?.Name == Name && otherObj?.Type == Type && otherObj?.Id == Id) return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Json.NET converter for the four exact types listed in CanConvert; subclasses of them and
        /// other list types are not matched.
        /// </summary>
        public class SimpleJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                if (objectType == typeof(List<Dependency.RequiredResourceAccessWithName>) ||
                    objectType == typeof(List<Dependency.ResourceAccessWithName>) ||
                    objectType == typeof(Dependency.RequiredResourceAccessWithName) ||
                    objectType == typeof(Dependency.ResourceAccessWithName)) return true; else return false;
            }

            /// <summary>
            /// With CanRead false, Json.NET deserializes these types by its default path and never
            /// calls ReadJson.
            /// </summary>
            public override bool CanRead => false;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return null;
            }

            /// <summary>
            /// Chooses the writer by the runtime type of value: either list goes through the array
            /// writer, a single RequiredResourceAccessWithName becomes one JSON object, and a
            /// single ResourceAccessWithName is written as an array holding one object.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value.GetType() == typeof(List<Dependency.RequiredResourceAccessWithName>))
                {
                    listOfRequiredResourceAccessWIthNAmeWriter(writer, value);
                }
                else if (value is List<Dependency.ResourceAccessWithName>)
                {
                    listOfRequiredResourceAccessWIthNAmeWriter(writer, value);
                }
                else if (value is Dependency.RequiredResourceAccessWithName)
                {
                    var item = new JObject();
                    Write(value, item);
                    item.WriteTo(writer);
                }
                else if (value is Dependency.ResourceAccessWithName)
                {
                    var item = new JArray();
                    Write(value, item);
                    item.WriteTo(writer);
                }
            }

            /// <summary>
            /// Adds every public property, inherited ones included, under its C# property name; a
            /// null value becomes JSON null and any other value goes through JToken.FromObject.
            /// </summary>
            private void Write(object value,JObject result)
            {
                var properties = value.GetType().GetProperties();

                foreach (var property in properties)
                {
                    var propValue = property.GetValue(value);
                    result.Add(property.Name, propValue == null ? null : JToken.FromObject(propValue));
                }
            }

            /// <summary>
            /// Writes one object per element into a single JSON array. The cast to
            /// IEnumerable&lt;object&gt; works for both list types because IEnumerable&lt;T&gt; is
            /// covariant for reference types.
            /// </summary>
            private void listOfRequiredResourceAccessWIthNAmeWriter(JsonWriter writer, object value)
            {
                var result = new JArray();

                var items = (IEnumerable<object>)value;
                foreach (var item in items)
                {
                    Write(item, result);
                }

                result.WriteTo(writer);
            }


            /// <summary>
            /// Builds one JObject for item and appends it to result. A property whose value is an
            /// IEnumerable&lt;ResourceAccessWithName&gt; is expanded element by element into a
            /// nested array, using the ResourceAccessWithName property list; any other property is
            /// written whole through JToken.FromObject, or as null.
            /// </summary>
            private void Write(object item, JArray result)
            {
                var jObj = new JObject();
                var properties = item.GetType().GetProperties();
                foreach (var property in properties)
                {
                    var propValue = property.GetValue(item);

                    if(propValue is IEnumerable<Dependency.ResourceAccessWithName>)
                    {
                        var collection = property.GetValue(item);

                        var subResult = new JArray();
                        foreach (var res in (IEnumerable<object>)collection)
                        {
                            var obj = new JObject();
                            var props = typeof(Dependency.ResourceAccessWithName).GetProperties();
                            foreach (var prop in props)
                            {
                                var value = prop.GetValue(res);
                                obj.Add(prop.Name, value == null ? null : JToken.FromObject(value));
                            }

                            subResult.Add(obj);
                        }

                        jObj.Add(property.Name, subResult);
                    }
                    else jObj.Add(property.Name, propValue != null ? JToken.FromObject(propValue) : null);
                }
                result.Add(jObj);
            }
        }


        /// <summary>
        /// Casts the integer to the key type, which succeeds for any value, then reads Items. A key
        /// with no registered instance makes the indexer throw KeyNotFoundException, which is
        /// logged and turned into a null result, so callers must check for null; with only the two
        /// instances from Initialize registered, any other key gives null.
        /// </summary>
        public static ServiceApplicationType Get(int appNameInt)
        {
            ServiceApplicationType appInstance = null;

            try
            {
                appInstance = Items[(usage)appNameInt];
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }

            return appInstance;
        }

        /// <summary>
        /// Clears Enabled on every resource and every permission in place. The foreach with an
        /// explicit element type casts each ResourceAccess entry, so a plain Graph ResourceAccess
        /// entry throws InvalidCastException.
        /// </summary>
        public static void DisableAll(List<Dependency.RequiredResourceAccessWithName> resourceAccess)
        {
            foreach (var eachResource in resourceAccess)
            {
                eachResource.Enabled = false;
                foreach (Dependency.ResourceAccessWithName eachResourceAccess in eachResource.ResourceAccess)
                {
                    eachResourceAccess.Enabled = false;
                }
            };
        }


        /// <summary>
        /// Thin wrappers that fix the direction of the toggle for EnableOrDisable.
        /// </summary>
        internal static void Enable(List<Dependency.RequiredResourceAccessWithName> totalRequiredResourceAccess, Dictionary<string, List<string>> reqResAccess) => EnableOrDisable(totalRequiredResourceAccess, reqResAccess, true);
        internal static void Disable(List<Dependency.RequiredResourceAccessWithName> totalRequiredResourceAccess, Dictionary<string, List<string>> reqResAccess) => EnableOrDisable(totalRequiredResourceAccess, reqResAccess, false);
        /// <summary>
        /// Sets each permission named in reqResAccess to toEnable; the keys are resource app ids
        /// and the values are permission ids as strings. Ids are compared as Guid.ToString() text,
        /// which is lowercase with hyphens, so an uppercase or braced id in the list never matches.
        /// Keys absent from totalRequiredResourceAccess are skipped. The resource flag is raised
        /// when any of its permissions ends up enabled but is never lowered, so disabling every
        /// permission of an enabled resource leaves that resource Enabled.
        /// </summary>
        public static void EnableOrDisable(List<Dependency.RequiredResourceAccessWithName> totalRequiredResourceAccess, Dictionary<string, List<string>> reqResAccess, bool toEnable)
        {
            // ToDictionary throws on a duplicate or null ResourceAppId, so the list needs unique,
            // non-null app ids.
            var totalRequiredResourceAccessDictionary = totalRequiredResourceAccess.ToDictionary(x => x.ResourceAppId);

            foreach (var reqResId in reqResAccess)
            {
                if (!totalRequiredResourceAccessDictionary.ContainsKey(reqResId.Key))
                {
                    continue;
                }

                foreach (var item in totalRequiredResourceAccessDictionary[reqResId.Key].ResourceAccess)
                {
                    if (reqResId.Value.Contains(item.Id?.ToString())) ((Dependency.ResourceAccessWithName)item).Enabled = toEnable;
                }

                if (totalRequiredResourceAccessDictionary[reqResId.Key].ResourceAccess.Any(x => ((Dependency.ResourceAccessWithName)x).Enabled)) totalRequiredResourceAccessDictionary[reqResId.Key].Enabled = true;
            }
        }

        /// <summary>
        /// Merges enabled permissions from requiredResourceAccess into target. For each source
        /// resource that target also holds and that is not disabled, each source permission that is
        /// not disabled turns on the target permission with the same Id. A disabled flag can come
        /// from the typed Enabled property or from an "Enabled" entry equal to false in
        /// AdditionalData, so plain Graph objects can carry it too. Nothing is disabled here, and
        /// source permissions with no match in target are ignored.
        /// </summary>
        internal static void Enable(IEnumerable<Dependency.RequiredResourceAccessWithName> target, IEnumerable<RequiredResourceAccess> requiredResourceAccess)
        {
            // Needs the same unique, non-null ResourceAppId values as EnableOrDisable.
            var targetdict = target.ToDictionary(x => x.ResourceAppId);

            foreach (var each in requiredResourceAccess)
            {
                // The (bool?) cast unboxes the AdditionalData value, so it must be a boxed bool or
                // null; any other stored type, such as a string, throws InvalidCastException. A
                // null entry does not count as disabled, because null == false is false.
                if (targetdict.NotContainsKey(each.ResourceAppId) || (each.AdditionalData != null && each.AdditionalData.ContainsKey("Enabled") && (bool?)each.AdditionalData["Enabled"] == false) || (each is Dependency.RequiredResourceAccessWithName && ((Dependency.RequiredResourceAccessWithName)each).Enabled == false)) continue;

                foreach (var targetAccess in each.ResourceAccess)
                {
                    if (((targetAccess is Dependency.ResourceAccessWithName && !((Dependency.ResourceAccessWithName)targetAccess).Enabled) || (targetAccess.AdditionalData != null && targetAccess.AdditionalData.ContainsKey("Enabled") && (bool?)targetAccess.AdditionalData["Enabled"] == false))) continue;

                    // Takes the first target permission with the same Id; the cast below requires
                    // it to be a ResourceAccessWithName.
                    var targetPermission = targetdict[each.ResourceAppId].ResourceAccess.Where(x => x.Id == targetAccess.Id).FirstOrDefault();
                    if (targetPermission != null) ((Dependency.ResourceAccessWithName)targetPermission).Enabled = true;
                }

                // Checks every target permission, including ones enabled before this call, so a
                // resource that already holds an enabled permission is switched on even if nothing
                // matched here.
                if (targetdict[each.ResourceAppId].ResourceAccess.Any(x => ((Dependency.ResourceAccessWithName)x).Enabled)) targetdict[each.ResourceAppId].Enabled = true;
            }
        }
    }
}
