/*
 * Queues token-allocation requests for one tracking profile, picked by module id, scope type and
 * scope id, and runs them later. Each AllocateTokens call stores the count under one shared key
 * and enqueues a new action id. Execute drains the queue in first-in, first-out order and asks the
 * licenser to allocate for each action. It reports each outcome to the current management task
 * context under that action name's sequence ids. The result of Execute is true only if every
 * dequeued action succeeded.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Entity.Management
{

    public class EntityCostManagement : IManagementFunction<object>
    {
        int _moduleId;
        int _scopeType;
        int _scopeId;

        public object objectToUpdate { get; set; }
        public object targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; } = new Dictionary<string, object>();
        Queue<int> _actionsToBeExecuted { get; set; } = new Queue<int>();
        Dictionary<int, string> _actions { get; set; } = new Dictionary<int, string>();
        Dictionary<string, List<string>> _actionsSequenceIds { get; set; } = new Dictionary<string, List<string>>();
        Dictionary<int, bool> _actionsExecutionResult { get; set; } = new Dictionary<int, bool>();

        int _lastActionId = 0;
        bool _finalExecutionStatus = false;

        public EntityCostManagement(int moduleId, int scopeType, int scopeId)
        {
            this._moduleId = moduleId;
            this._scopeType = scopeType;
            this._scopeId = scopeId;
        }

        /// <summary>
        /// Every read pre-increments the counter, so ids are handed out as 1, 2, 3 in the order
        /// AddAction runs.
        /// </summary>
        private int _newActionId
        {
            get
            {
                return ++_lastActionId;
            }
        }

        /// <summary>
        /// Besides queuing the id, this links the action name to its sequence ids, which Execute
        /// looks up by name when it reports success or error.
        /// </summary>
        protected int AddAction(string actionName)
        {
            var actionId = _newActionId;
            _actions[actionId] = actionName;
            _actionsToBeExecuted.Enqueue(actionId);
            GeneralHelpers.FormActionSequenceIdLink(actionName, _actionsSequenceIds);
            return actionId;
        }

        public void AllocateTokens(int tokensToBeAllocated)
        {
            // The count sits under one key, so two calls before Execute queue two actions that
            // both allocate the second count.
            propertiesToBeUpdated["AllocateTokens"] = tokensToBeAllocated;
            AddAction(nameof(AllocateTokens));
        }

        public bool Execute()
        {
            // Reset on each call, so an earlier run's failure does not carry over; with an empty
            // queue the method returns true.
            _finalExecutionStatus = true;
            while (_actionsToBeExecuted.Count > 0)
            {
                var action = _actionsToBeExecuted.Dequeue();
                var status = false;
                var message = "";
                try
                {
                    switch (_actions[action])
                    {
                        case nameof(AllocateTokens):
                            {
                                var tokensToBeAllocated = (int)propertiesToBeUpdated[nameof(AllocateTokens)];
                                // Selects the first tracking profile matching this instance's
                                // module, scope type and scope id; that profile is passed to the
                                // licenser together with the stored count.
                                var entityTrackingProfileInfo = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(Restrictions.Where<EntityTrackingProfileInfo>(etpi => etpi.monitoringEntityConfigId == _moduleId && etpi.ScopeType == _scopeType && etpi.ScopeId == _scopeId));

                                (status, message) = CostableEntityLicenser.AllocateTokens(entityTrackingProfileInfo, tokensToBeAllocated);
                                // Clients are refreshed only after the licenser reports a
                                // successful allocation.
                                if (status)
                                    EntityTrackingStatistics.UpdateClients(false);
                                break;
                            }
                    }
                    // An action name with no matching case leaves status false, so it is reported
                    // as an error with an empty message.
                    if (status == true)
                    {
                        ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage(message);
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(_actionsSequenceIds[_actions[action]]);
                        _actionsExecutionResult[action] = true;
                    }
                    else
                    {
                        ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(_actionsSequenceIds[_actions[action]], message);
                        _actionsExecutionResult[action] = false;
                        _finalExecutionStatus = false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    // Any action that fails or throws makes Execute return false.
                    _finalExecutionStatus = false;
                    // Unlike the non-throwing failure path, this path records nothing in
                    // _actionsExecutionResult for the action.
                    ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(_actionsSequenceIds[_actions[action]], ex.Message);
                }
            }
            return _finalExecutionStatus;
        }

        public object Get()
        {
            return objectToUpdate;
        }
    }
}
