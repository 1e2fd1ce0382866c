/*
 * Manages one ExchangeMailboxEntity by queuing named actions and costable property changes for the
 * base class to perform. The guid constructor loads the mailbox row matching scope type, scope id
 * and guid, and the callback sets a supplied entity. Either way, that entity becomes both
 * objectToUpdate and targetObject. Adding mailboxes and changing settings both queue an
 * UpdateCostableProperty action with the new Settings value.
 */
using System;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.MonitoringEntities.Management;

public class MailboxEntityManagement : MonitoringEntityManagement<ExchangeMailboxEntity>
{
    public MailboxEntityManagement() : base() { }

    public MailboxEntityManagement(int scopeType, int scopeId)
    {
        ScopeType = scopeType;
        ScopeId = scopeId;
    }

    public MailboxEntityManagement(int scopeType, int scopeId, Guid guid) : base()
    {
        objectToUpdate = DBService.FetchDatabaseFirstItem<ExchangeMailboxEntity>(Restrictions.Where<ExchangeMailboxEntity>(eme => eme.ScopeType == scopeType && eme.ScopeId == scopeId && eme.Guid == guid), null);
        targetObject = objectToUpdate;
    }

    protected override void ConstructorCallBack(ExchangeMailboxEntity exchangeMailboxEntity)
        => targetObject = objectToUpdate = exchangeMailboxEntity;

    public void AddMailboxes(string mailboxesToBeAdded, int settings)
    {
        PrepareDataForAddEntitiesAndAddAction("AddMailboxes", mailboxesToBeAdded);
        // Zero or negative settings leave Settings alone, so only the add action is queued.
        if (settings > 0)
        {
            costablePropertiesToBeUpdated["Settings"] = settings;
            actionsToBePerformedAfterTracking.Add(("UpdateCostableProperty", default, default));
        }
    }

    public void UpdateSettings(int setting)
    {
        // Only the collectDistributionList bit is compared, so BeforeFullSync runs when that bit
        // is switched on or off, and changes to other bits skip it.
        if((targetObject.Settings & (int)ExchangeMailboxEntitySettings.collectDistributionList) != (setting & (int)ExchangeMailboxEntitySettings.collectDistributionList))
        {
            targetObject.BeforeFullSync();

            ExchAnalyticsLogger.ExchLog.Info($"Email DI tracking - collect settings altered for mailbox: {targetObject.Id}");
        }
        costablePropertiesToBeUpdated["Settings"] = setting;
        AddAction(nameof(UpdateCostableProperty));
    }
}
