/*
 * An AuditRecord subtype whose deserialized list properties are flattened for storage by
 * Transform. Transform writes each list as a JSON string into its T_ counterpart, derives
 * IsBasicAuth, Application, Device, OS and DevicePlatform from those values, and then clears four
 * of the raw lists. Equality and hashing rest only on the TenantId and Id pair, so instances with
 * the same pair match whatever their other fields hold.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Activity.Schema;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.Common.Constants;
using System.Linq.Expressions;
using System.Text.Json;


namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AzureActiveDirectoryStsLogon : AuditRecord
    {

        public virtual int AzureActiveDirectoryEventType { get; set; }
        public virtual System.Collections.Generic.List<object> ExtendedProperties { get; set; }
        public virtual string T_ExtendedProperties { get; set; }
        public virtual System.Collections.Generic.List<object> ModifiedProperties { get; set; }
        public virtual string T_ModifiedProperties { get; set; }
        public virtual System.Collections.Generic.List<object> Actor { get; set; }
        public virtual string T_Actor { get; set; }
        public virtual string ActorContextId { get; set; }
        public virtual string ActorIpAddress { get; set; }
        public virtual string InterSystemsId { get; set; }
        public virtual string IntraSystemId { get; set; }
        public virtual string SupportTicketId { get; set; }
        public virtual System.Collections.Generic.List<object> Target { get; set; }
        public virtual string T_Target { get; set; }
        public virtual string TargetContextId { get; set; }
        public virtual string ApplicationId { get; set; }
        public virtual string Client { get; set; }
        public virtual string LogonError { get; set; }
        public virtual string Application { get; set; }
        public virtual string LoginStatus { get; set; }
        public virtual string UserDomain { get; set; }
        public virtual bool IsBasicAuth { get; set; }
        public virtual System.Collections.Generic.List<object> DeviceProperties { get; set; }
        public virtual string T_DeviceProperties { get; set; }
        public virtual int ErrorNumber { get; set; }
        public virtual Dictionary<String, String> UserAgentInfo { get; set; }
        public virtual string Device { get; set; }
        public virtual string OS { get; set; }
        public virtual string DevicePlatform { get; set; }

        public virtual ArrayList AssociatedAdminUnits { get; set; }

        public virtual string T_associatedAdminUnits { get; set; }
       
        public override bool Equals(Object obj)
        {
            // Only TenantId and Id are compared, the same two values GetHashCode joins, so equal
            // records also share a hash code.
            var other = (AzureActiveDirectoryStsLogon)obj;
            return other?.TenantId==TenantId
                                  &&other.Id==Id;
        }
        
        /// <summary>
        ///Overridden to Identify the grpdate and its grpdate columns belongs to the same row
        /// </summary>
        public override int GetHashCode() 
        { 
            // For a TenantId and Id that print as t1 and 5, the joined text is "t1|5", and its
            // string hash becomes the record's hash.
            var hashNameString = string.Join("|", new List<object> { TenantId, Id });
            return hashNameString.GetHashCode();
        } 

        protected override string ResolveSessionIdFallback()
        {
            // The base class's session id fallback gets the SessionId entry of DeviceProperties
            // for this type.
            return GetNameValuePairValue(DeviceProperties, "SessionId");
        }

        public override void Transform()
        {
            try
            {
                base.Transform();
                T_ExtendedProperties = ExtendedProperties.ToJsonString(); 
                T_ModifiedProperties = ModifiedProperties.ToJsonString();
                // T_ExtendedProperties must already be filled at this point, because the marker
                // check below and the user-agent parsing both read this serialized text and not
                // the list.
                T_DeviceProperties = DeviceProperties.ToJsonString();
                // IsBasicAuth is only ever set to true here; without the marker text it keeps its
                // earlier value.
                if (T_ExtendedProperties.Contains("CBAInPROD"))
                    IsBasicAuth = true;
                T_Actor = Actor.ToJsonString();
                T_Target = Target.ToJsonString();
                T_associatedAdminUnits= AssociatedAdminUnits.ToJsonString();
                try
                {
                    if (!ApplicationId.IsNullOrEmpty())
                    {
                        // A value that is not a GUID makes this constructor throw FormatException,
                        // and the handler then uses the raw ApplicationId as Application; a valid
                        // GUID missing from AppIdName leaves Application unchanged.
                        Guid appId = new Guid(ApplicationId);
                        if ((object)ApplicationId != null && ApplicationNameCollection.AppIdName.ContainsKey(appId))
                            Application = ApplicationNameCollection.AppIdName[appId].ToString();
                    }
                }
                catch (FormatException)
                {
                    Application = ApplicationId;
                }
                catch (Exception ex)
                {
                    // Any other failure in the lookup is logged and ignored, and Transform goes on
                    // to the user-agent step.
                    Log.Info("Exception Occured in AzureActiveDirectorySTSLogon : " + ApplicationId + " ");
                    Log.Warn($"Warning in AzureActiveDirectoryStsLogon : {ex.GetBaseException()}");
                }


                if (ExtendedProperties != null)
                {
                    // A non-null result must hold Device, OS and Platform keys, because a missing
                    // key makes the dictionary indexer throw into the outer handler.
                    UserAgentInfo = HandleExtendedPropertiesAndUserAgent(T_ExtendedProperties);
                    if (UserAgentInfo != null)
                    {
                        Device = UserAgentInfo["Device"];
                        OS = UserAgentInfo["OS"];
                        DevicePlatform = UserAgentInfo["Platform"];
                    }
                }
                // Only these four lists are cleared, once their T_ strings exist; DeviceProperties
                // and AssociatedAdminUnits stay set.
                ExtendedProperties = null;
                ModifiedProperties = null;
                Actor = null;
                Target = null;

            }
            catch(Exception ex)
            {
                // The exception is logged and not rethrown, so fields set before the failure keep
                // their values and the raw lists stay uncleared.
                Log.Exception(ex);
            }
        }
    }
}
