/*
 * Runs one notification profile across each channel type it names and records how each one turned
 * out. Construction takes a Notify profile, either directly or loaded by id and version. It then
 * builds one info object for every registered NotifyType, from the profile's stored settings or as
 * a default instance, and merges base-profile recipients into those objects by reflection. Execute
 * runs once: for each type in SendNotifyOn it fills recipient emails from ProductUser records,
 * calls the info object's Execute, stores the response and writes an InternalTaskExecutionLog. The
 * getters read the dictionaries filled along the way.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Notification.Execution;

public class NotifyExecutor
{
    private Notify notify;
    /// <summary>
    /// Keyed by the info Type from NotifyTypeRegister rather than by NotifyType, so
    /// GetNotifyObject&lt;T&gt; can look up by typeof(T); after Initialize it holds an entry for
    /// every registered type.
    /// </summary>
    private Dictionary<Type, object> notifyInfos = new Dictionary<Type, object>();
    /// <summary>
    /// Filled only by Execute, keyed by the output response type registered for each NotifyType.
    /// </summary>
    private Dictionary<Type, object> outputResponses = new Dictionary<Type, object>();
    private Dictionary<NotifyType, bool> notifyEnabledStatus = new Dictionary<NotifyType, bool>();
    /// <summary>
    /// Written only through UpdateExecutionStatus; a type whose info object is disabled gets no
    /// entry.
    /// </summary>
    private Dictionary<NotifyType, bool> executionStatus = new Dictionary<NotifyType, bool>();
    private bool isExecuted = false;
    /// <summary>
    /// Starts true and is AND-ed with each per-type status, so a single failure makes the overall
    /// result false.
    /// </summary>
    private bool isExecutedSuccessfull = true;
    /// <summary>
    /// Used when the caller passes no log info; Execute splits its TaskPercentageQuota across the
    /// types.
    /// </summary>
    private InternalTaskExecutionLogInfo taskExecutionLogInfo = new InternalTaskExecutionLogInfo();

    public NotifyExecutor(Notify notify, InternalTaskExecutionLogInfo? taskExecutionLogInfo = null)
    {
        this.notify = notify;
        InitializeExecutor(taskExecutionLogInfo);
    }
    /// <summary>
    /// Loads the profile by the module's NotifyId and NotifyVersion instead of receiving it.
    /// </summary>
    public NotifyExecutor(INotify moduleObject, InternalTaskExecutionLogInfo? taskExecutionLogInfo = null)
    {
        notify = Notify.Get(moduleObject.NotifyId, moduleObject.NotifyVersion);
        InitializeExecutor(taskExecutionLogInfo);
    }

    private void InitializeExecutor(InternalTaskExecutionLogInfo? taskExecutionLogInfo)
    {
        // A null argument keeps the default instance created by the field initializer.
        if(taskExecutionLogInfo != null)
            this.taskExecutionLogInfo = taskExecutionLogInfo;
        Initialize();
    }

    private void Initialize()
    {
        foreach (NotifyType notifyType in NotifyTypeRegister.GetNotifyTypes())
        {
            Type notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyType);
            // A configured type is converted by serializing the stored value to JSON and
            // deserializing it into the registered info type, giving a typed object.
            if (notify.Notifies.ContainsKey(notifyType))
            {
                notifyInfos.Add(notifyInfoType, notify.Notifies[notifyType].ToJsonString().DeserializeFromJsonUsingType(notifyInfoType));
            }
            else
            {
                // An unconfigured type gets a parameterless-constructed default, so later indexing
                // into notifyInfos finds an entry for every registered type.
                object notifyObject = Activator.CreateInstance(notifyInfoType);
                notifyInfos.Add(notifyInfoType, notifyObject);
            }
            // Enabled status reflects only membership in SendNotifyOn, not the info object's
            // IsEnabled.
            notifyEnabledStatus.Add(notifyType, notify.SendNotifyOn.Contains(notifyType));
        }
        InitializeBaseProfileNotifies();
    }

    /// <summary>
    /// For each base profile, every configured type's recipients are read with GetRecipients and
    /// added to this executor's info object of the same type with AddRecipients. DummyNotifyInfo
    /// only supplies the method names, and the call is made on the runtime info type. This relies
    /// on Initialize having created an entry for every registered type.
    /// </summary>
    private void InitializeBaseProfileNotifies()
    {
        foreach (int notifyId in notify.BaseProfileIds)
        {
            var baseProfile = Notify.Get(notifyId);
            foreach (NotifyType notifyType in NotifyTypeRegister.GetNotifyTypes())
            {
                Type notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyType);
                if (baseProfile.Notifies.ContainsKey(notifyType))
                {
                    var profile = baseProfile.Notifies[notifyType].ToJsonString().DeserializeFromJsonUsingType(notifyInfoType);
                    var profileRecipients = GenericUtil.InvokeMethod(nameof(DummyNotifyInfo.GetRecipients), notifyInfoType, profile);
                    GenericUtil.InvokeMethod(nameof(DummyNotifyInfo.AddRecipients), notifyInfoType, notifyInfos[notifyInfoType], profileRecipients);
                }
            }
        }
    }

    /// <summary>
    /// Returns null when T is not a registered info type.
    /// </summary>
    public T? GetNotifyObject<T>() where T : class
    {
        if (notifyInfos.ContainsKey(typeof(T)))
            return (T)notifyInfos[typeof(T)];
            
        return null;
    }

    public object? GetNotifyObject(NotifyType notifyType)
    {
        Type notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyType);
        if (notifyInfos.ContainsKey(notifyInfoType))
            return notifyInfos[notifyInfoType];
        
        return null;
    }

    public T? GetOutputResponse<T>() where T : class
    {
        if (outputResponses.ContainsKey(typeof(T)))
            return (T)outputResponses[typeof(T)];

        return null;
    }

    /// <summary>
    /// Null means no status was recorded: the type is not in SendNotifyOn, its info object was
    /// disabled, or Execute has not run.
    /// </summary>
    public bool? GetExecutionStatus(NotifyType notifyType)
    {
        if (executionStatus.ContainsKey(notifyType))
            return executionStatus[notifyType];
        return null;
    }

    public bool? GetNotifyEnabledStatus(NotifyType notifyType)
    {
        if (notifyEnabledStatus.ContainsKey(notifyType))
            return notifyEnabledStatus[notifyType];
        return null;
    }
    /// <summary>
    /// False until Execute has run; afterwards the AND of all recorded per-type statuses.
    /// </summary>
    public bool GetExecutionStatus() => isExecuted ? isExecutedSuccessfull : false;

    public bool Execute()
    {
        int percentPerNotify;
        if (isExecuted)
        {
            Log.Error("Executed Already");
            return false;
        }
        // Set before the SendNotication check, so a run rejected there also blocks any later call.
        isExecuted = true;
        if (!notify.SendNotication)
        {
            Log.Error("All notify types are disabled");
            return false;
        }
            
        // Integer division: a quota of 100 over 3 types gives 33 per type, and the remainder is
        // dropped.
        percentPerNotify = taskExecutionLogInfo.TaskPercentageQuota / notify.SendNotifyOn.Count;
        foreach (NotifyType notifyType in notify.SendNotifyOn)
        {
            try
            {
                // A type listed in SendNotifyOn but absent from the profile's Notifies counts as a
                // failure.
                if (!notify.Notifies.ContainsKey(notifyType))
                {
                    Log.Error($"Notify object not found for {notifyType}");
                    UpdateExecutionStatus(notifyType, false);
                    continue;
                }
                    
                if (!NotifyTypeRegister.IsNotifyTypeImplemented(notifyType))
                {
                    Log.Error($"Notify implementation not done yet for {notifyType}");
                    UpdateExecutionStatus(notifyType, false);
                    continue; 
                }
                    
                Type notiyInfoType = NotifyTypeRegister.GetNotifyInfoType(notifyType);
                Type outputResponseType = NotifyTypeRegister.GetOutputResponseType(notifyType);
                object notifyInfoObject = notifyInfos[notiyInfoType];
                // IsEnabled is read by reflection; a disabled info object records no status and no
                // log, so it leaves the overall result unchanged.
                if ((bool)notifyInfoObject.GetType().GetProperty(nameof(DummyNotifyInfo.IsEnabled)).GetValue(notifyInfoObject))
                {
                    int totalRecipients = (int)GenericUtil.InvokeMethod(nameof(DummyNotifyInfo.TotalRecipients), notiyInfoType, notifyInfoObject, null);
                    // When progress is shown to the client, the sub-log gets this type's
                    // percentage share and the recipient count; otherwise it carries only the two
                    // visibility flags.
                    InternalTaskExecutionLogInfo subTaskExecutionLogInfo = taskExecutionLogInfo.ShowExecutionProgressToClient ?
                                                                                new InternalTaskExecutionLogInfo(percentPerNotify, totalRecipients): 
                                                                                new InternalTaskExecutionLogInfo(taskExecutionLogInfo.ShowExecutionProgressToClient, taskExecutionLogInfo.ShowStatusMessageToClient);
                    InternalTaskExecutionLog executionLog = new InternalTaskExecutionLog(ExecutionLogType.Notify,subTaskExecutionLogInfo,(int) notifyType);
                    executionLog.Start();
                    executionLog.Update($"Processing {notifyType} notify");
                    notifyInfoObject.GetType().GetProperty(nameof(DummyNotifyInfo.NotifyId)).SetValue(notifyInfoObject,notify.profileId);
                    INotifyRecipients recipients = (INotifyRecipients) notifyInfoObject.GetType().GetProperty(nameof(DummyNotifyInfo.Recipients)).GetValue(notifyInfoObject);
                    if(recipients != null)
                    {
                        // Fetches all matching ProductUsers in one query, then copies Mail onto
                        // the first recipient identity with the same DroidId; recipients with no
                        // matching user keep their current Email.
                        foreach (var recipient in DBService.FetchDatabaseItems<ProductUser>(Restrictions.In(nameof(ProductUser.DroidId), recipients.RecipientsDroidIds)))
                        {
                            var recipientIdentity = recipients.RecipientsWithIdentity.FirstOrDefault(x => x.DroidId == recipient.DroidId);
                            if(recipientIdentity != null)
                            {
                                recipientIdentity.Email = recipient.Mail;
                            }
                        }
                    }
                    // The response must implement INotifyExecutionResponse for the cast below; its
                    // StatusMessage and the info object's metadata close the log.
                    var outputResponse = GenericUtil.InvokeMethod(nameof(DummyNotifyInfo.Execute), notiyInfoType, notifyInfoObject, null);
                    outputResponses.Add(outputResponseType,outputResponse);
                    bool status = ((INotifyExecutionResponse)outputResponse).IsSuccessfullExecution;
                    UpdateExecutionStatus(notifyType, status);
                    object executionLogMetaData = GenericUtil.InvokeMethod(nameof(DummyNotifyInfo.GetMetaData), notiyInfoType, notifyInfoObject, null);
                    executionLog.End((string)outputResponse.GetType().GetProperty(nameof(INotifyExecutionResponse.StatusMessage)).GetValue(outputResponse), executionLogMetaData);
                    Log.Info($"{notifyType} notify execution completed.");
                }
                else
                    Log.Info($"{notifyType} notify execution disabled.");
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                UpdateExecutionStatus(notifyType, false);
            }
        }
        return isExecutedSuccessfull;
    }

    /// <summary>
    /// Records one status per type and folds it into the overall flag.
    /// </summary>
    private void UpdateExecutionStatus(NotifyType notifyType, bool status)
    {
        isExecutedSuccessfull &= status;
        executionStatus.Add(notifyType, status);
    }
        
}
