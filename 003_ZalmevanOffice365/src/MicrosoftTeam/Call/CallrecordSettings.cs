/*
 * Per-tenant call-record settings, kept in the tenant profile store under one key built from the
 * shared prefix. Get returns null when nothing is stored, and Put writes the given object. Persist
 * saves these settings and registers the subscription id in the Azure function info map, then asks
 * change-notification management to create call-record subscriptions. Persist reads the nullable
 * fields through .Value, so validate should pass before it is called.
 */
using System.Collections.Generic;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.ChangeNotificationInstance;
using Zalmevan.Office365.ChangeNotificationInstance.SubscriptionList;
using Zalmevan.Office365.Webhook.AzureFunction;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Newtonsoft.Json;
using Zalmevan.Common.Utils;


namespace Zalmevan.Office365.MicrosoftTeam.Call
{
    public class CallrecordSettings
    {
        public int? tenantId;

        public int? azureFunctionTenantId;
        public string? azureFunctionSubscriptionId;
        public int? sharepointListTenantId;

        public CallrecordSettings(int tenantId)
        {
            this.tenantId = tenantId;
        }

        public void updateSpInfo()
        {
        }



        //construct the cache key.
        public static string getKey()
        {
            // Every tenant gets the same key; separation comes from the tenantId passed to the
            // profile manager.
            return CallRecorInfoHelper.prefixForCallRecordPersistentCache + "CallrecordSettings";
        }


        //get setting field
        public static CallrecordSettings? Get(int tenantId)
        {

            string key = CallrecordSettings.getKey();




            // Checks HasKey first, so a tenant with no stored settings yields null without calling
            // Get.
            bool flag = ProfileTypeTenantManager.HasKey(key, ModulesEnum.ADProvision, tenantId);
            if (!flag)
                return null;



            return ProfileTypeTenantManager.Get<CallrecordSettings>(key, ModulesEnum.ADProvision, tenantId);

        }

        public static void Put(int tenantId, object data)
        {

            string key = CallrecordSettings.getKey();




            ProfileTypeTenantManager.Put(key, ModulesEnum.ADProvision, data, tenantId, true);
        }


        public bool validate()
        {
            // All four fields must be set; an empty subscription id still passes.
            if (tenantId == null || azureFunctionTenantId == null || sharepointListTenantId == null || azureFunctionSubscriptionId == null) return false;

            return true;
        }

        internal void Persist()
        {
            // .Value on a null tenantId throws InvalidOperationException before anything is
            // written.
            CallrecordSettings.Put(tenantId.Value, this);

            // A missing map for the function tenant is replaced by an empty one, so the new entry
            // can be added and saved.
            Dictionary<string, AzureFuncInfo> subscriptionDictionary = AzureFuncInfo.GetSubcriptionIdWithAzureFunctionInfo(azureFunctionTenantId.Value) ?? (new Dictionary<string, AzureFuncInfo>());

            // An entry that already exists for this subscription id is left as it is.
            if (subscriptionDictionary.NotContainsKey(azureFunctionSubscriptionId!))
            {
                AzureFuncInfo azureFuncInfo = new AzureFuncInfo(azureFunctionTenantId.Value);
                azureFuncInfo.AzureSubscriptionId = azureFunctionSubscriptionId!;
                subscriptionDictionary.Add(azureFunctionSubscriptionId!, azureFuncInfo);
            }

            AzureFuncInfo.Put(subscriptionDictionary);


            Log.Info("try creating environments :");

            ChangeNotificationManagement<CallRecordSubscription> changeNotificationManagement = ChangeNotificationManagement<CallRecordSubscription>.GetManagementObject(tenantId.Value);
            // The null-conditional call means no subscription is created when no management object
            // is returned for the tenant.
            changeNotificationManagement?.CreateSubscription(true);
        }
    }
}
