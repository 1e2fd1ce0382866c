// Stand-in for the access and audit rule types of System.Security.AccessControl, which throw
// PlatformNotSupportedException off Windows while the product's Active Directory code reads and writes directory objects'
// security descriptors through them (DirectoryEntry.ObjectSecurity, stubs/System.DirectoryServices). Called members only:
// a rule's trustee, rights, type, inheritance and object types, and the collection GetAccessRules answers. The flag enums
// (AccessControlType, InheritanceFlags, PropagationFlags, AuditFlags, ObjectAceFlags) are .NET's own.
using System;
using System.Collections;
using System.Security.Principal;

namespace System.Security.AccessControl
{
    public abstract class AuthorizationRule
    {
        protected internal AuthorizationRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
        {
            IdentityReference = identity ?? throw new ArgumentNullException(nameof(identity));
            AccessMask = accessMask;
            IsInherited = isInherited;
            InheritanceFlags = inheritanceFlags;
            PropagationFlags = inheritanceFlags == InheritanceFlags.None ? PropagationFlags.None : propagationFlags;
        }

        public IdentityReference IdentityReference { get; }
        protected internal int AccessMask { get; }
        public bool IsInherited { get; }
        public InheritanceFlags InheritanceFlags { get; }
        public PropagationFlags PropagationFlags { get; }
    }

    public abstract class AccessRule : AuthorizationRule
    {
        protected AccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags) { AccessControlType = type; }

        public AccessControlType AccessControlType { get; }
    }

    public abstract class ObjectAccessRule : AccessRule
    {
        protected ObjectAccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid objectType, Guid inheritedObjectType, AccessControlType type)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, type)
        {
            ObjectType = objectType;
            InheritedObjectType = inheritedObjectType;
        }

        public Guid ObjectType { get; }
        public Guid InheritedObjectType { get; }
        public ObjectAceFlags ObjectFlags =>
            (ObjectType != Guid.Empty ? ObjectAceFlags.ObjectAceTypePresent : 0) | (InheritedObjectType != Guid.Empty ? ObjectAceFlags.InheritedObjectAceTypePresent : 0);
    }

    public abstract class AuditRule : AuthorizationRule
    {
        protected AuditRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags auditFlags)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags) { AuditFlags = auditFlags; }

        public AuditFlags AuditFlags { get; }
    }

    public abstract class ObjectAuditRule : AuditRule
    {
        protected ObjectAuditRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid objectType, Guid inheritedObjectType, AuditFlags auditFlags)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, auditFlags)
        {
            ObjectType = objectType;
            InheritedObjectType = inheritedObjectType;
        }

        public Guid ObjectType { get; }
        public Guid InheritedObjectType { get; }
        public ObjectAceFlags ObjectFlags =>
            (ObjectType != Guid.Empty ? ObjectAceFlags.ObjectAceTypePresent : 0) | (InheritedObjectType != Guid.Empty ? ObjectAceFlags.InheritedObjectAceTypePresent : 0);
    }

    public sealed class AuthorizationRuleCollection : ReadOnlyCollectionBase
    {
        public AuthorizationRuleCollection() { }
        public AuthorizationRule this[int index] => (AuthorizationRule)InnerList[index];
        public void AddRule(AuthorizationRule rule) => InnerList.Add(rule);
        public void CopyTo(AuthorizationRule[] rules, int index) => InnerList.CopyTo(rules, index);
    }
}
