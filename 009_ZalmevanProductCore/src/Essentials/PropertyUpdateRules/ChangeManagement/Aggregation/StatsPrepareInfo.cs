using Zalmevan.Common.Extensions;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    /// <summary>
    /// Settings carried through statistics preparation; the copy constructor lets each derived run
    /// change its own collections.
    /// </summary>
    public class StatsPrepareInfo
    {
        /// <summary>
        /// derived class for source class name
        /// </summary>
        public string sourceClassName { get; set; }

        /// <summary>
        /// derived class for destination class name
        /// </summary>
        public string destinationClassName { get; set; }

        /// <summary>
        /// derived class hbm or bikc source view
        /// </summary>
        public string sourceView { get; set; }

        /// <summary>
        /// derived class hbm or bikc multi value property name
        /// </summary>
        public string multiValuePropertyName { get; set; }

        /// <summary>
        /// derived class hbm or bikc multi value property object
        /// </summary>
        public List<Object> multiValueProperty { get; set; }

        /// <summary>
        /// will be update with category data grouping algo
        /// </summary>
        public Dictionary<string, object> groupInfo { get; set; }

        /// <summary>
        /// will be update with AggregationStatRequirement.csv file content
        /// </summary>
        public HashSet<int> sourceMappingInfo { get; set; }

        /// <summary>
        /// will be update with AggregationStatFunctionParameters.csv file 
        /// content
        /// </summary>
        public HashSet<int> paramsInfo { get; set; }

        /// <summary>
        /// Callback type for current calculation logic. eg: (Call back) weigted count
        /// </summary>
        public string callBackType { get; set; }

        /// <summary>
        /// Call back method name
        /// </summary>
        public string methodName { get; set; }

        /// <summary>
        /// Contains Multivalue properties like binded groups{groupids, groupvalue} and direct_manager <userid, email, useracess, department, level, elevation, expiryendtime,user.> 
        /// </summary>
        public Dictionary<string, object> MultiValueProperties { get; set; }

        /// <summary>
        /// All collections start empty so callers can add to them without null checks.
        /// </summary>
        public StatsPrepareInfo()
        {
            multiValueProperty = new List<Object>();
            groupInfo = new Dictionary<string, object>();
            sourceMappingInfo = new HashSet<int>();
            paramsInfo = new HashSet<int>();
            MultiValueProperties = new Dictionary<string, object>();
        }

        /// <summary>
        /// Copy constructor: each collection is a new container, so adding or removing entries on
        /// the copy leaves the source unchanged, but the object values inside are shared.
        /// </summary>
        public StatsPrepareInfo(StatsPrepareInfo statsPrepareInfo)
        {
            sourceClassName = statsPrepareInfo.sourceClassName;
            sourceView = statsPrepareInfo.sourceView;
            destinationClassName = statsPrepareInfo.destinationClassName;
            multiValueProperty = new List<object>(statsPrepareInfo.multiValueProperty);
            multiValuePropertyName = statsPrepareInfo.multiValuePropertyName;
            Dictionary<string, object> newGroupInfo = new Dictionary<string, object>();
            // The source entries are added into a fresh dictionary rather than reusing the source
            // dictionary.
            newGroupInfo.Add(statsPrepareInfo.groupInfo);
            groupInfo = newGroupInfo;
            sourceMappingInfo = new HashSet<int>(statsPrepareInfo.sourceMappingInfo);
            Dictionary<string, object> newMultiValueProperties = new Dictionary<string, object>();
            // Built fresh the same way, so the copy's key set is independent of the source.
            newMultiValueProperties.Add(statsPrepareInfo.MultiValueProperties);
            MultiValueProperties = newMultiValueProperties;
            paramsInfo = new HashSet<int>(statsPrepareInfo.paramsInfo);
            callBackType = statsPrepareInfo.callBackType;
            methodName = statsPrepareInfo.methodName;
        }
    }
}
