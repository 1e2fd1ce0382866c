// Part of the in-process stand-in for System.DirectoryServices (see DomainDirectory.cs): the security descriptor of a
// directory object (DirectoryEntry.ObjectSecurity) with its access and audit rules, over .NET's own
// DirectoryObjectSecurity, which keeps the descriptor and its object ACEs; the descriptor is the object's
// nTSecurityDescriptor in the directory.
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
    [Flags]
    public enum ActiveDirectoryRights
    {
        CreateChild = 1, DeleteChild = 2, ListChildren = 4, Self = 8, ReadProperty = 16, WriteProperty = 32, DeleteTree = 64,
        ListObject = 128, ExtendedRight = 256, Delete = 65536, ReadControl = 131072, GenericExecute = 131076,
        GenericWrite = 131112, GenericRead = 131220, WriteDacl = 262144, WriteOwner = 524288, GenericAll = 983551,
        Synchronize = 1048576, AccessSystemSecurity = 16777216,
    }

    public enum ActiveDirectorySecurityInheritance { None = 0, All = 1, Descendents = 2, SelfAndChildren = 3, Children = 4 }

    internal static class Inheritance
    {
        public static InheritanceFlags Flags(ActiveDirectorySecurityInheritance i) =>
            i == ActiveDirectorySecurityInheritance.None ? InheritanceFlags.None : InheritanceFlags.ContainerInherit;

        public static ActiveDirectorySecurityInheritance Of(InheritanceFlags flags, PropagationFlags propagation)
        {
            if ((flags & InheritanceFlags.ContainerInherit) == 0) return ActiveDirectorySecurityInheritance.None;
            var inheritOnly = (propagation & PropagationFlags.InheritOnly) != 0;
            var noPropagate = (propagation & PropagationFlags.NoPropagateInherit) != 0;
            return inheritOnly && noPropagate ? ActiveDirectorySecurityInheritance.Children : inheritOnly ? ActiveDirectorySecurityInheritance.Descendents
                : noPropagate ? ActiveDirectorySecurityInheritance.SelfAndChildren : ActiveDirectorySecurityInheritance.All;
        }

        public static PropagationFlags Propagation(ActiveDirectorySecurityInheritance i)
        {
            switch (i)
            {
                case ActiveDirectorySecurityInheritance.Descendents: return PropagationFlags.InheritOnly;
                case ActiveDirectorySecurityInheritance.SelfAndChildren: return PropagationFlags.NoPropagateInherit;
                case ActiveDirectorySecurityInheritance.Children: return PropagationFlags.InheritOnly | PropagationFlags.NoPropagateInherit;
                default: return PropagationFlags.None;
            }
        }
    }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type)
            : this(identity, adRights, type, Guid.Empty, ActiveDirectorySecurityInheritance.None, Guid.Empty) { }
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType)
            : this(identity, adRights, type, objectType, ActiveDirectorySecurityInheritance.None, Guid.Empty) { }
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, ActiveDirectorySecurityInheritance inheritanceType)
            : this(identity, adRights, type, Guid.Empty, inheritanceType, Guid.Empty) { }
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType)
            : this(identity, adRights, type, objectType, inheritanceType, Guid.Empty) { }
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
            : this(identity, adRights, type, Guid.Empty, inheritanceType, inheritedObjectType) { }
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
            : base(identity, (int)adRights, false, Inheritance.Flags(inheritanceType), Inheritance.Propagation(inheritanceType), objectType, inheritedObjectType, type) { }
        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type) { }

        public ActiveDirectoryRights ActiveDirectoryRights => (ActiveDirectoryRights)AccessMask;
        public ActiveDirectorySecurityInheritance InheritanceType => Inheritance.Of(InheritanceFlags, PropagationFlags);
    }

    public class ActiveDirectoryAuditRule : ObjectAuditRule
    {
        public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags)
            : this(identity, adRights, auditFlags, Guid.Empty, ActiveDirectorySecurityInheritance.None, Guid.Empty) { }
        public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, Guid objectType)
            : this(identity, adRights, auditFlags, objectType, ActiveDirectorySecurityInheritance.None, Guid.Empty) { }
        public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, ActiveDirectorySecurityInheritance inheritanceType)
            : this(identity, adRights, auditFlags, Guid.Empty, inheritanceType, Guid.Empty) { }
        public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType)
            : this(identity, adRights, auditFlags, objectType, inheritanceType, Guid.Empty) { }
        public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
            : this(identity, adRights, auditFlags, Guid.Empty, inheritanceType, inheritedObjectType) { }
        public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
            : base(identity, (int)adRights, false, Inheritance.Flags(inheritanceType), Inheritance.Propagation(inheritanceType), objectType, inheritedObjectType, auditFlags) { }
        internal ActiveDirectoryAuditRule(IdentityReference identity, int accessMask, AuditFlags flags, Guid objectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, flags) { }

        public ActiveDirectoryRights ActiveDirectoryRights => (ActiveDirectoryRights)AccessMask;
        public ActiveDirectorySecurityInheritance InheritanceType => Inheritance.Of(InheritanceFlags, PropagationFlags);
    }

    public class ActiveDirectorySecurity : DirectoryObjectSecurity
    {
        public ActiveDirectorySecurity() { }

        public override Type AccessRightType => typeof(ActiveDirectoryRights);
        public override Type AccessRuleType => typeof(ActiveDirectoryAccessRule);
        public override Type AuditRuleType => typeof(ActiveDirectoryAuditRule);

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type) =>
            new ActiveDirectoryAccessRule(identityReference, accessMask, type, Guid.Empty, isInherited, inheritanceFlags, propagationFlags, Guid.Empty);

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type, Guid objectGuid, Guid inheritedObjectGuid) =>
            new ActiveDirectoryAccessRule(identityReference, accessMask, type, objectGuid, isInherited, inheritanceFlags, propagationFlags, inheritedObjectGuid);

        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags) =>
            new ActiveDirectoryAuditRule(identityReference, accessMask, flags, Guid.Empty, isInherited, inheritanceFlags, propagationFlags, Guid.Empty);

        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags, Guid objectGuid, Guid inheritedObjectGuid) =>
            new ActiveDirectoryAuditRule(identityReference, accessMask, flags, objectGuid, isInherited, inheritanceFlags, propagationFlags, inheritedObjectGuid);

        public void AddAccessRule(ActiveDirectoryAccessRule rule) => base.AddAccessRule(rule);
        public void SetAccessRule(ActiveDirectoryAccessRule rule) => base.SetAccessRule(rule);
        public void ResetAccessRule(ActiveDirectoryAccessRule rule) => base.ResetAccessRule(rule);
        public bool RemoveAccessRule(ActiveDirectoryAccessRule rule) => base.RemoveAccessRule(rule);
        public void RemoveAccessRuleSpecific(ActiveDirectoryAccessRule rule) => base.RemoveAccessRuleSpecific(rule);
        public void AddAuditRule(ActiveDirectoryAuditRule rule) => base.AddAuditRule(rule);
        public void SetAuditRule(ActiveDirectoryAuditRule rule) => base.SetAuditRule(rule);
        public bool RemoveAuditRule(ActiveDirectoryAuditRule rule) => base.RemoveAuditRule(rule);
    }
}
