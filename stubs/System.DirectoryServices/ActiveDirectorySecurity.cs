// Part of the in-process stand-in for System.DirectoryServices (see DomainDirectory.cs): the security descriptor of a
// directory object (DirectoryEntry.ObjectSecurity) with its access and audit rules, in the object's
// nTSecurityDescriptor, its self-relative binary form read and written here (.NET's DirectoryObjectSecurity and
// SecurityIdentifier throw PlatformNotSupportedException off Windows; the rule and SID types are stubs/System.Security.*).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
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

    /// <summary>
    /// A directory object's security descriptor in its self-relative binary form (nTSecurityDescriptor): owner, group,
    /// DACL and SACL, their ACEs plain or object ACEs (with the object type and inherited object type GUIDs), read and
    /// written as Windows lays them out.
    /// </summary>
    public class ActiveDirectorySecurity
    {
        SecurityIdentifier owner;
        SecurityIdentifier group;
        readonly List<ActiveDirectoryAccessRule> access = new List<ActiveDirectoryAccessRule>();
        readonly List<ActiveDirectoryAuditRule> audit = new List<ActiveDirectoryAuditRule>();
        bool saclPresent;

        /// <summary>Changed since it was read: DirectoryEntry.CommitChanges then writes it.</summary>
        internal bool Modified;

        public ActiveDirectorySecurity() { }

        public Type AccessRightType => typeof(ActiveDirectoryRights);
        public Type AccessRuleType => typeof(ActiveDirectoryAccessRule);
        public Type AuditRuleType => typeof(ActiveDirectoryAuditRule);

        public IdentityReference GetOwner(Type targetType) => owner?.Translate(targetType);
        public void SetOwner(IdentityReference identity) { owner = (SecurityIdentifier)identity.Translate(typeof(SecurityIdentifier)); Modified = true; }
        public IdentityReference GetGroup(Type targetType) => group?.Translate(targetType);
        public void SetGroup(IdentityReference identity) { group = (SecurityIdentifier)identity.Translate(typeof(SecurityIdentifier)); Modified = true; }

        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType) => Rules(access, includeExplicit, includeInherited, targetType);
        public AuthorizationRuleCollection GetAuditRules(bool includeExplicit, bool includeInherited, Type targetType) => Rules(audit, includeExplicit, includeInherited, targetType);

        /// <summary>The rules asked for, their trustees translated to the target type (SecurityIdentifier or NTAccount).</summary>
        static AuthorizationRuleCollection Rules<T>(List<T> rules, bool includeExplicit, bool includeInherited, Type targetType) where T : AuthorizationRule
        {
            var collection = new AuthorizationRuleCollection();
            foreach (var rule in rules)
            {
                if (rule.IsInherited ? !includeInherited : !includeExplicit) continue;
                var identity = rule.IdentityReference.Translate(targetType);
                if (rule is ActiveDirectoryAccessRule a)
                    collection.AddRule(new ActiveDirectoryAccessRule(identity, (int)a.ActiveDirectoryRights, a.AccessControlType, a.ObjectType, a.IsInherited, a.InheritanceFlags, a.PropagationFlags, a.InheritedObjectType));
                else if (rule is ActiveDirectoryAuditRule u)
                    collection.AddRule(new ActiveDirectoryAuditRule(identity, (int)u.ActiveDirectoryRights, u.AuditFlags, u.ObjectType, u.IsInherited, u.InheritanceFlags, u.PropagationFlags, u.InheritedObjectType));
            }
            return collection;
        }

        static ActiveDirectoryAccessRule BySid(ActiveDirectoryAccessRule r) =>
            new ActiveDirectoryAccessRule(r.IdentityReference.Translate(typeof(SecurityIdentifier)), (int)r.ActiveDirectoryRights, r.AccessControlType, r.ObjectType, r.IsInherited, r.InheritanceFlags, r.PropagationFlags, r.InheritedObjectType);

        static ActiveDirectoryAuditRule BySid(ActiveDirectoryAuditRule r) =>
            new ActiveDirectoryAuditRule(r.IdentityReference.Translate(typeof(SecurityIdentifier)), (int)r.ActiveDirectoryRights, r.AuditFlags, r.ObjectType, r.IsInherited, r.InheritanceFlags, r.PropagationFlags, r.InheritedObjectType);

        static bool SameAce(AuthorizationRule a, AuthorizationRule b) =>
            a.IdentityReference.Equals(b.IdentityReference) && a.InheritanceFlags == b.InheritanceFlags && a.PropagationFlags == b.PropagationFlags && a.IsInherited == b.IsInherited
            && (a is ObjectAccessRule oa && b is ObjectAccessRule ob ? oa.ObjectType == ob.ObjectType && oa.InheritedObjectType == ob.InheritedObjectType && oa.AccessControlType == ob.AccessControlType
                : a is ObjectAuditRule ua && b is ObjectAuditRule ub && ua.ObjectType == ub.ObjectType && ua.InheritedObjectType == ub.InheritedObjectType && ua.AuditFlags == ub.AuditFlags);

        /// <summary>Adds the rule's rights to an explicit ACE of the same trustee, type and objects, or a new ACE.</summary>
        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            rule = BySid(rule);
            Modified = true;
            var i = access.FindIndex(a => SameAce(a, rule));
            if (i >= 0) access[i] = new ActiveDirectoryAccessRule(rule.IdentityReference, (int)(access[i].ActiveDirectoryRights | rule.ActiveDirectoryRights), rule.AccessControlType, rule.ObjectType, false, rule.InheritanceFlags, rule.PropagationFlags, rule.InheritedObjectType);
            else access.Insert(rule.AccessControlType == AccessControlType.Deny ? 0 : access.Count, rule);
        }

        public void SetAccessRule(ActiveDirectoryAccessRule rule)
        {
            rule = BySid(rule);
            access.RemoveAll(a => !a.IsInherited && a.IdentityReference.Equals(rule.IdentityReference) && a.AccessControlType == rule.AccessControlType);
            AddAccessRule(rule);
        }

        public void ResetAccessRule(ActiveDirectoryAccessRule rule)
        {
            rule = BySid(rule);
            access.RemoveAll(a => !a.IsInherited && a.IdentityReference.Equals(rule.IdentityReference));
            AddAccessRule(rule);
        }

        /// <summary>Takes the rule's rights from the matching explicit ACE; an ACE left with no rights goes.</summary>
        public bool RemoveAccessRule(ActiveDirectoryAccessRule rule)
        {
            rule = BySid(rule);
            var i = access.FindIndex(a => SameAce(a, rule));
            if (i < 0) return false;
            Modified = true;
            var left = access[i].ActiveDirectoryRights & ~rule.ActiveDirectoryRights;
            if (left == 0) access.RemoveAt(i);
            else access[i] = new ActiveDirectoryAccessRule(rule.IdentityReference, (int)left, rule.AccessControlType, rule.ObjectType, false, rule.InheritanceFlags, rule.PropagationFlags, rule.InheritedObjectType);
            return true;
        }

        public void RemoveAccessRuleSpecific(ActiveDirectoryAccessRule rule)
        {
            rule = BySid(rule);
            Modified |= access.RemoveAll(a => SameAce(a, rule) && a.ActiveDirectoryRights == rule.ActiveDirectoryRights) > 0;
        }

        public void AddAuditRule(ActiveDirectoryAuditRule rule)
        {
            rule = BySid(rule);
            saclPresent = true;
            Modified = true;
            var i = audit.FindIndex(a => SameAce(a, rule));
            if (i >= 0) audit[i] = new ActiveDirectoryAuditRule(rule.IdentityReference, (int)(audit[i].ActiveDirectoryRights | rule.ActiveDirectoryRights), rule.AuditFlags, rule.ObjectType, false, rule.InheritanceFlags, rule.PropagationFlags, rule.InheritedObjectType);
            else audit.Add(rule);
        }

        public void SetAuditRule(ActiveDirectoryAuditRule rule)
        {
            rule = BySid(rule);
            audit.RemoveAll(a => !a.IsInherited && a.IdentityReference.Equals(rule.IdentityReference));
            AddAuditRule(rule);
        }

        public bool RemoveAuditRule(ActiveDirectoryAuditRule rule)
        {
            rule = BySid(rule);
            var removed = audit.RemoveAll(a => SameAce(a, rule)) > 0;
            Modified |= removed;
            return removed;
        }

        /// <summary>Reads a self-relative security descriptor.</summary>
        public void SetSecurityDescriptorBinaryForm(byte[] binaryForm)
        {
            access.Clear();
            audit.Clear();
            Modified = false;
            var control = BitConverter.ToUInt16(binaryForm, 2);
            int Offset(int at) => BitConverter.ToInt32(binaryForm, at);
            owner = Offset(4) == 0 ? null : new SecurityIdentifier(binaryForm, Offset(4));
            group = Offset(8) == 0 ? null : new SecurityIdentifier(binaryForm, Offset(8));
            saclPresent = (control & 0x10) != 0 && Offset(12) != 0;
            if (saclPresent) ReadAcl(binaryForm, Offset(12));
            if ((control & 0x4) != 0 && Offset(16) != 0) ReadAcl(binaryForm, Offset(16));
        }

        void ReadAcl(byte[] b, int at)
        {
            var count = BitConverter.ToUInt16(b, at + 4);
            var pos = at + 8;
            for (var n = 0; n < count; n++)
            {
                var type = b[pos];
                var flags = b[pos + 1];
                var size = BitConverter.ToUInt16(b, pos + 2);
                var mask = BitConverter.ToInt32(b, pos + 4);
                var p = pos + 8;
                Guid objectType = Guid.Empty, inherited = Guid.Empty;
                if (type == 5 || type == 6 || type == 7)
                {
                    var objectFlags = BitConverter.ToInt32(b, p);
                    p += 4;
                    if ((objectFlags & 1) != 0) { objectType = new Guid(b.AsSpan(p, 16)); p += 16; }
                    if ((objectFlags & 2) != 0) { inherited = new Guid(b.AsSpan(p, 16)); p += 16; }
                }
                var sid = new SecurityIdentifier(b, p);
                var inheritance = (InheritanceFlags)(flags & 3);
                var propagation = (PropagationFlags)((flags >> 2) & 3);
                var isInherited = (flags & 0x10) != 0;
                if (type == 2 || type == 7)
                    audit.Add(new ActiveDirectoryAuditRule(sid, mask, (AuditFlags)((flags >> 6) & 3), objectType, isInherited, inheritance, propagation, inherited));
                else if (type <= 1 || type == 5 || type == 6)
                    access.Add(new ActiveDirectoryAccessRule(sid, mask, type == 1 || type == 6 ? AccessControlType.Deny : AccessControlType.Allow, objectType, isInherited, inheritance, propagation, inherited));
                pos += size;
            }
        }

        /// <summary>Writes the descriptor self-relative: header, owner, group, SACL, DACL.</summary>
        public byte[] GetSecurityDescriptorBinaryForm()
        {
            var body = new List<byte>();
            var header = new byte[20];
            header[0] = 1;
            ushort control = 0x8000 | 0x4;
            int Put(byte[] part) { var at = 20 + body.Count; body.AddRange(part); return at; }
            if (owner != null) BitConverter.GetBytes(Put(SidBytes(owner))).CopyTo(header, 4);
            if (group != null) BitConverter.GetBytes(Put(SidBytes(group))).CopyTo(header, 8);
            if (saclPresent) { control |= 0x10; BitConverter.GetBytes(Put(Acl(audit.Cast<AuthorizationRule>()))).CopyTo(header, 12); }
            BitConverter.GetBytes(Put(Acl(access.Cast<AuthorizationRule>()))).CopyTo(header, 16);
            BitConverter.GetBytes(control).CopyTo(header, 2);
            return header.Concat(body).ToArray();
        }

        static byte[] SidBytes(SecurityIdentifier sid)
        {
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            return bytes;
        }

        static byte[] Acl(IEnumerable<AuthorizationRule> rules)
        {
            var aces = new List<byte>();
            var count = 0;
            var revision = (byte)2;
            foreach (var rule in rules)
            {
                Guid objectType = Guid.Empty, inherited = Guid.Empty;
                byte type;
                var flags = (byte)((int)rule.InheritanceFlags | ((int)rule.PropagationFlags << 2) | (rule.IsInherited ? 0x10 : 0));
                int mask;
                if (rule is ActiveDirectoryAccessRule a)
                {
                    objectType = a.ObjectType; inherited = a.InheritedObjectType; mask = (int)a.ActiveDirectoryRights;
                    type = (byte)(a.AccessControlType == AccessControlType.Deny ? 1 : 0);
                }
                else
                {
                    var u = (ActiveDirectoryAuditRule)rule;
                    objectType = u.ObjectType; inherited = u.InheritedObjectType; mask = (int)u.ActiveDirectoryRights;
                    type = 2;
                    flags |= (byte)((int)u.AuditFlags << 6);
                }
                var objectAce = objectType != Guid.Empty || inherited != Guid.Empty;
                if (objectAce) { type += 5; revision = 4; }
                var ace = new List<byte> { type, flags, 0, 0 };
                ace.AddRange(BitConverter.GetBytes(mask));
                if (objectAce)
                {
                    ace.AddRange(BitConverter.GetBytes((objectType != Guid.Empty ? 1 : 0) | (inherited != Guid.Empty ? 2 : 0)));
                    if (objectType != Guid.Empty) ace.AddRange(objectType.ToByteArray());
                    if (inherited != Guid.Empty) ace.AddRange(inherited.ToByteArray());
                }
                ace.AddRange(SidBytes((SecurityIdentifier)rule.IdentityReference.Translate(typeof(SecurityIdentifier))));
                var bytes = ace.ToArray();
                BitConverter.GetBytes((ushort)bytes.Length).CopyTo(bytes, 2);
                aces.AddRange(bytes);
                count++;
            }
            var acl = new List<byte> { revision, 0 };
            acl.AddRange(BitConverter.GetBytes((ushort)(8 + aces.Count)));
            acl.AddRange(BitConverter.GetBytes((ushort)count));
            acl.AddRange(new byte[] { 0, 0 });
            acl.AddRange(aces);
            return acl.ToArray();
        }
    }
}
