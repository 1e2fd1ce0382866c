/*
 * Declares shared contracts: a scope record with identity, display names, deletion scheduling,
 * sync status and a last-login time; a scope-typed entity with an Ids string; a self-transforming
 * record hook; and enums for payment gateways and license activation kinds.
 */
using System;

namespace Zalmevan.Configurations.Entities
{
    public interface IScope
    {
        int ScopeId { get; set; }
        Guid ScopeGuid { get; set; }
        string Name { get; set; }
        string FriendlyName { get; set; }
        bool IsDeleteScheduled { get; set; }
        long DeleteInitiatedBy { get; set; }
        int SyncStatus { get; set; }
        DateTime SuperAdminLastLoginTime { get; set; }
    }

    public interface IEntity
    {
        int ScopeType { get; set; }
        int ScopeId { get; set; }
        string Ids { get; set; }
        string Name { get; set; }
    }

    public interface ITransformRecord
    {
        void Transform();
    }

    public enum PaymentGateWays {Paypal, Stripe};
    
    public enum LicenseActivationTypes { FreshActivate, ReActivate, Renew };
}
