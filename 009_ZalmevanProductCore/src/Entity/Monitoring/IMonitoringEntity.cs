/*
 * Contract for an entity that can be tracked: it records who added and updated it and when, how it
 * was filtered, and whether it is tracked or removable, plus methods for preparing, checking write
 * access, adding, tracking and removing it.
 */
using Zalmevan.Configurations.Entities;
using System;

namespace Zalmevan.ProductCore.Entity.Monitoring;

public interface IMonitoringEntity : IEntity, Persistence.Extensions.DynamicUpdate.IDynamicUpdatable
{
    long AddedBy { get; set; }
    long UpdatedBy { get; set; }
    System.DateTime AddedDate { get; set; }
    System.DateTime RecentlyTrackedDateTime { get; set; }
    System.DateTime UpdatedDate { get; set; }
    string FilteredVia { get; set; }
    bool IsUnderTracking { get; set; }
    bool CanRemove { get; set; }
    void Prepare();
    bool VerifyWriteAccess();
    void OnAdd();
    void PostAdd();
    void OnTrack();
    void OnRemove();
}
