/*
 * Describes one action step of a workflow and builds it from a loosely typed property map. Parse
 * requires an actionId. It turns the optional inputParams and contextParams values into typed
 * objects by writing them to JSON and reading them back, then calls Format so both parameter maps
 * use lower-case keys. Parse does not fill the condition and outputParams members.
 * GetTimeToBeSaved reports a fixed 30 whatever the parameters are.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    public class ActionUnit : IWorkflowUnit
     {
        public static readonly int timeSaved = 30;
        public class ContextParam
        {
            public virtual string nodeId { get; set; }
            public virtual string uniqueId { get; set; }
            public virtual string name { get; set; }
            public virtual string contextColor { get; set; }
            public virtual string className { get; set; }
            public virtual Dictionary<string, object> paramsList { get; set; }
            public virtual string selectedObjectIds { get; set; }
            public virtual int functionType { get; set; }
            public virtual int functionId { get; set; }
            public virtual int scopeValue { get; set; }
            public virtual int selectedOption { get; set; }
            public virtual string icon { get; set; }
        }
        public virtual int actionId { get; set; }
        public virtual ContextParam contextParams { get; set; }

        public virtual Dictionary<string, InputFieldInfo> inputParams { get; set; }

        public virtual List<ReportRule> condition { get; set; }
        public virtual List<string> outputParams { get; set; }

        public void Format()
        { 
            if (contextParams?.paramsList != null)
            {
                // Keys that differ only by case collapse to one key here, and ToDictionary then
                // throws ArgumentException; for example, both "Name" and "name" in the map make
                // Format fail.
                contextParams.paramsList = contextParams.paramsList.ToDictionary(k => k.Key.ToLower(), k => k.Value);
            }
            
            if (inputParams != null)
            {
                inputParams = inputParams.ToDictionary(k => k.Key.ToLower(), k => k.Value);
            } 
        }

        public static ActionUnit Parse(Dictionary<string, object> props)
        {
            ActionUnit actionDefinition = new ActionUnit();
            // A missing actionId key throws KeyNotFoundException and a non-numeric value throws
            // FormatException, so actionId is the one property Parse cannot do without.
            actionDefinition.actionId = int.Parse(props["actionId"].ToString());
            if (props.ContainsKey("inputParams"))
                actionDefinition.inputParams = props["inputParams"]?.ToJsonString().DeserializeFromJson<Dictionary<string, InputFieldInfo>>();
            if(props.ContainsKey("contextParams"))
                actionDefinition.contextParams = props["contextParams"]?.ToJsonString().DeserializeFromJson<ContextParam>();
            // Must run after both maps are assigned, otherwise their keys keep the case they
            // arrived with.
            actionDefinition.Format();
            return actionDefinition;
        }

        public virtual int GetTimeToBeSaved()
        {
            return timeSaved;
        }
    }
}
