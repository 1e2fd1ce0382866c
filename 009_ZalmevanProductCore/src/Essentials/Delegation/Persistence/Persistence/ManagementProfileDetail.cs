/*
 * Describes one rule of a management profile: its identity fields, a JSON filter of ReportRule
 * objects, and settings such as the include flag and priority. Matches lazily calls Parse, which
 * deserializes the filter and resolves the persistent model type the rules target. That type comes
 * from filterPersistentModel or from an ObjectClassToFilter row found by filterId. The rules are
 * then evaluated against the object, or against related data supplied by type. GetMatchedProfiles
 * applies Matches to each included profile in a list. Extra data is held both as a JSON string and
 * as a dictionary, and each form is derived from the other on demand.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence
{
    public class ManagementProfileDetail
    {
        public virtual int profileType
        {
            get; set;
        }
        public virtual int profileId
        {
            get; set;
        }
        public virtual int version
        {
            get; set;
        }
        public virtual int draftId
        {
            get; set;
        }
        public virtual int delegationId
        {
            get; set;
        }
        public virtual int itemId
        {
            get; set;
        }
        public virtual string name
        {
            get; set;
        }
        public virtual string description
        {
            get; set;
        }
        public virtual int filterId
        {
            get; set;
        }
        public virtual int templateId
        {
            get; set;
        }
        public virtual string filter
        {
            get; set;
        }
        public virtual string filterPersistentModel
        {
            get; set;
        }
        /// <summary>
        /// Holds the parsed rules, and null means they have not been parsed yet, so Matches calls
        /// Parse whenever this is null.
        /// </summary>
        public virtual List<ReportRule> _filterObj
        {
            get; set;
        }

        /// <summary>
        /// Holds the persistent model type the rules target, which Matches compares with the
        /// runtime type of the object being tested.
        /// </summary>
        public virtual Type _filterClassType
        {
            get; set;
        }

        public virtual bool toInclude
        {
            get; set;
        }
        public virtual int categoryId
        {
            get; set;
        }

        public virtual int tabId
        {
            get; set;
        }
        public virtual int moduleCategoryId
        {
            get; set;
        }

        public virtual Guid refId
        {
            get; set;
        }

        public virtual bool isPickerMode
        {
            get; set;
        }
        public virtual bool isSubDelegation
        {
            get; set;
        }
        
        public virtual int subDelegationId
        {
            get; set;
        }

        public virtual int priority
        {
            get; set;
        }


        public virtual DateTime? createdTime { get; set; }
        public virtual long accessRule { get; set; }

        public virtual int filterType { get; set; }

        private string _additionalDataString { get; set; }
        /// <summary>
        /// The getter serializes the current dictionary instead of returning the stored string. The
        /// setter keeps the string and deserializes it at once, and a null string clears the
        /// dictionary.
        /// </summary>
        public virtual string additionalDataString
        {
            get
            {
                return _additionalData.ToJsonString(false);
            }
            set
            {
                _additionalDataString = value;
                _additionalData = value == null ? null : value.DeserializeFromJson<Dictionary<string, object>>();
            }
        }
        private Dictionary<string, object> _additionalData { get; set; }
        /// <summary>
        /// When the dictionary is null, the getter builds it from the stored string. The setter
        /// updates both forms together.
        /// </summary>
        public virtual Dictionary<string, object> additionalData
        {
            get
            {
                //lazy loading;
                if (_additionalData == null)
                    _additionalData = _additionalDataString == null ? null : _additionalDataString.DeserializeFromJson<Dictionary<string, object>>();
                return _additionalData;
            }
            set
            {
                _additionalData = value;
                _additionalDataString = value.ToJsonString(false);
            }
        }


        /// <summary>
        /// Identity is profileType, profileId, itemId, version and draftId; fields such as
        /// delegationId and filter are ignored. The is check makes null or any other type return
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ManagementProfileDetail))
            {
                return false;
            }
            ManagementProfileDetail mpd = (ManagementProfileDetail)obj;
            return mpd?.profileType == profileType &&
                mpd?.profileId == profileId &&
                mpd?.itemId == itemId &&
                mpd?.version == version &&
                mpd?.draftId == draftId;
        }

        public override int GetHashCode()
        {
            // The hash joins the same five values as Equals with "|". For example, 1, 7, 42, 3 and
            // 0 give "1|7|42|3|0".
            return String.Join("|", new List<object>() { profileType, profileId, itemId, version, draftId }).GetHashCode();
        }


        /// <summary>
        /// Rules and filterPersistentModel are read only when filter is non-empty, so an empty
        /// filter leaves _filterObj null. A nonzero filterId then triggers a database lookup, and a
        /// found row's objectClass replaces any type set from filterPersistentModel.
        /// </summary>
        public virtual void Parse(PropertyDescriptorCollection userProps = null, object user = null)
        {
            if (!filter.IsNullOrEmpty())
            {
                _filterObj = ParseAndUpdateValueMask(filter, userProps, user);
                if (!filterPersistentModel.IsNullOrEmpty())
                    _filterClassType = ReportConfigCache.GetPersistentModelType(filterPersistentModel);
            }
            if (filterId != 0)
            {
                SimpleExpression whereClause = Restrictions.Eq("filterId", filterId);
                var objectClassToFilter = DBService.FetchDatabaseFirstItem<ObjectClassToFilter>(whereClause);
                if (objectClassToFilter != null)
                {
                    _filterClassType = ReportConfigCache.GetPersistentModelType(objectClassToFilter.objectClass);
                }
            }
        }

        /// <summary>
        /// Deserializes the rule list. When obj is given, each rule's value is updated by mask from
        /// obj and its property descriptors. With a null obj, the rules are returned as stored.
        /// </summary>
        public static List<ReportRule> ParseAndUpdateValueMask(string filterRule, PropertyDescriptorCollection objectProps, object obj)
        {
            var rules = filterRule.DeserializeFromJson<List<ReportRule>>();
            if (obj != null)
            {
                foreach (var rule in rules) rule.UpdateValueByMask(obj, objectProps);
            }
            return rules;
        }
        /// <summary>
        /// Only profiles with toInclude set are tested, and matches keep their input order. An
        /// empty input list yields an empty result.
        /// </summary>
        public static List<ManagementProfileDetail> GetMatchedProfiles(object obj, Dictionary<Type, object> dataFromOtherTables, List<ManagementProfileDetail> givenProfiles, PropertyDescriptorCollection userProps = null, object user = null)
        {
            var filteredProfile = new List<ManagementProfileDetail>();

            foreach (ManagementProfileDetail mpd in givenProfiles.Where(mpd => mpd.toInclude))
                if (mpd.Matches(obj, dataFromOtherTables, userProps, user))
                    filteredProfile.Add(mpd);
            return filteredProfile;
        }

        /// <summary>
        /// Checks run in order: an excluded profile gives false, and the rules are parsed if
        /// needed. With no rules after parsing, value stays true, so the profile matches. Any
        /// exception is logged and gives false.
        /// </summary>
        public virtual bool Matches(object obj, Dictionary<Type, object> dataFromOtherTables, PropertyDescriptorCollection userProps = null, object user = null)
        {
            bool value = true;
            try
            {
                if (!this.toInclude) return false;
                // When filter is empty, _filterObj stays null, so Parse and its filterId lookup
                // run again on every call.
                if (this._filterObj == null) this.Parse(userProps, user);
                if (this._filterObj != null)
                {
                    Type type = obj.GetType();
                    // Data supplied for the filter's type takes precedence: the rules are checked
                    // against it and obj's own type is not examined.
                    if (dataFromOtherTables != null && dataFromOtherTables.ContainsKey(this._filterClassType)) return ReportRule.Satisfies(this._filterObj, dataFromOtherTables[this._filterClassType]);
                    // The types must be exactly equal, so an instance of a derived type does not
                    // match.
                    if (this._filterClassType != type) return false;
                    // An empty rule list sets no conditions, so any object of the target type
                    // matches.
                    if (_filterObj.Count == 0) return true;
                    return ReportRule.Satisfies(this._filterObj, obj);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                value = false;
            }
            return value;
        }
    }
}
