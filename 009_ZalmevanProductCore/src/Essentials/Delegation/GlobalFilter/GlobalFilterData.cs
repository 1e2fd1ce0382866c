/*
 * Reads the global filter from the "global-filter" request header, which holds URL-encoded JSON.
 * It produces a map from delegation id to management profile details, plus any configuration
 * profiles the filter refers to. When userId is non-zero, the user's account-source object and
 * properties are loaded first and passed to every detail's Parse. Details named directly and those
 * loaded from the referenced profiles are merged into one delegation map, and isSet marks that a
 * filter is present. Failures are logged, and whatever object was built by then is returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using static System.Net.Mime.MediaTypeNames;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Essentials.Delegation.GlobalFilter
{
    public class GlobalFilterData
    {
        private static string HeaderName = "global-filter";
        /// <summary>
        /// Details grouped by delegation id, filled from the JSON and then from the referenced
        /// profiles.
        /// </summary>
        public Dictionary<int,List<ManagementProfileDetail>>? delegation;
        
        public Dictionary<ConfigurationProfile.ConfigurationProfileType,int>? configurationProfiles;
        /// <summary>
        /// False means no global filter applies to the request.
        /// </summary>
        public bool isSet = false;

        public GlobalFilterData(){}
        public GlobalFilterData(bool isSet)
        {
            this.isSet = isSet;
        }
        /// <summary>
        /// An empty or missing header gives an unset filter.
        /// </summary>
        public static GlobalFilterData GetData(long userId)
        {
            string? filterData =
                ExceptionUtil.JustTry(() => HttpContextAccessorProxy.GetCurrentContext().Request.Headers[HeaderName].ToString());
            if (!string.IsNullOrEmpty(filterData))
            {
                return GlobalFilterData.Parse(filterData, userId);
            }
            return new GlobalFilterData(false);
        }

        /// <summary>
        /// The deserialized object replaces the empty default. If deserialization throws, the unset
        /// default with isSet false is returned.
        /// </summary>
        public static GlobalFilterData Parse(string data, long userId)
        { 
            GlobalFilterData globalFilter = new GlobalFilterData();
            try
            {
                object? invokedBy = null;
                PropertyDescriptorCollection? props = null;
                if (userId != 0)
                {
                    // The account source is read in the App delegation context with feature
                    // validation skipped, so the caller's own scope does not limit the lookup.
                    using (FeatureContext.CanSkipFeatureValidation())
                    {
                        using (DelegationContext.App)
                        {
                            var accountSource = AccountManager.GetAccountSourceObject(userId);
                            props = AccountManager.GetAccountSourceProps(userId);
                            invokedBy = accountSource;
                        }
                    }
                }
                else
                {
                    ExceptionUtil.JustTry(() => { });
                }
                
                if (data != null)
                {
                    // The header value is URL-encoded, so it is decoded before JSON parsing.
                    data = System.Web.HttpUtility.UrlDecode(data);
                    globalFilter = data.DeserializeFromJson<GlobalFilterData>(true);
                     
                    if (globalFilter.delegation != null)
                    {
                        foreach (KeyValuePair<int, List<ManagementProfileDetail>> pair in globalFilter.delegation)
                        {
                            foreach (ManagementProfileDetail detail in pair.Value)
                            {
                                detail.Parse(props, invokedBy);
                            }
                        }
                        globalFilter.isSet = true;
                    }
                }
                if (globalFilter.configurationProfiles != null)
                {
                    if (globalFilter.configurationProfiles.Count > 0)
                    {
                        globalFilter.delegation = globalFilter.delegation ?? new();
                        List<ManagementProfileDetail> details = new();
                        // Entity tracking profiles are read from the database by profile id and
                        // type, while management profiles come from ConfigurationProfileInfo. Each
                        // collected detail is then parsed and appended under its own delegation
                        // id.
                        foreach (var (profileType, profileId) in globalFilter.configurationProfiles)
                        {
                            if (profileType == ConfigurationProfile.ConfigurationProfileType.EntityTrackingProfile)
                            {
                                var temp = DBService.FetchDatabaseItems<ManagementProfileDetail>(Restrictions.Where<ManagementProfileDetail>(x => x.profileId == profileId && x.profileType == (int)profileType)).ToList();
                                if (temp != null)
                                    details.AddRange(temp);
                            }else if (profileType == ConfigurationProfile.ConfigurationProfileType.ManagementProfile)
                            {
                                details.AddRange(ConfigurationProfileInfo
                                    .Get<ManagementProfileInfo>(profileId, false, (int)profileType).managementProfiles);
                            }

                            foreach (ManagementProfileDetail item in details)
                            {
                                item.Parse(props, invokedBy);
                                if (globalFilter.delegation.NotContainsKey(item.delegationId))
                                    globalFilter.delegation[item.delegationId] = new();
                                globalFilter.delegation[item.delegationId].Add(item);
                            }
                        }
                        
                        // Any non-empty configurationProfiles map marks the filter as set, even
                        // when no details were found.
                        globalFilter.isSet = true;
                    }
                }
            }
            catch (Exception e)
            {
                Common.Utils.Log.Exception(e, data);
            }

            return globalFilter;


        }
        
    }
}
