// Stands in for Microsoft.SharePoint.Client (SharePoint Online CSOM principals and permissions: User, Group,
// RoleDefinition, RoleAssignment, SecurableObject), which is not served. Only the members the callers use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    [Flags]
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    [Flags]
    public enum PrincipalSource { None = 0, UserInfoList = 1, Windows = 2, MembershipProvider = 4, RoleProvider = 8, All = 15 }

    public class BasePermissions
    {
    }

    public class Principal : ClientObject
    {
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string Title { get; set; }
        public bool IsHiddenInUI { get; set; }
        public PrincipalType PrincipalType { get; set; }
    }

    public class UserIdInfo : ClientObject
    {
        public string NameId { get; set; }
        public string NameIdIssuer { get; set; }
        public string TypeId => "{" + typeof(UserIdInfo).GUID + "}";
    }

    public class User : Principal
    {
        public User()
        {
            PrincipalType = PrincipalType.User;
        }

        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
        public bool IsShareByEmailGuestUser { get; set; }
        public string UserPrincipalName { get; set; }
        public UserIdInfo UserId { get; set; } = new UserIdInfo();
        public string ObjectVersion { get; set; } = "1";
        /// <summary>When a guest's access ends (ISO 8601), empty when it does not.</summary>
        public string Expiration { get; set; }

        /// <summary>Ends the guest's access now.</summary>
        public void Expire() => Context?.Enqueue(() => Expiration = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));

        /// <summary>The SharePoint groups of the site whose members include this user.</summary>
        public GroupCollection Groups
        {
            get
            {
                var groups = new GroupCollection { Context = Context };
                var web = SharePointOnlineFarm.FindWeb(Context?.Url ?? "");
                if (web != null)
                    foreach (var g in web.Site.RootWeb.SiteGroups.Items.Where(g => g.Users.Items.Contains(this)))
                        groups.AddItem(g);
                return groups;
            }
        }

        public void Update() { }
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        internal Web ParentWeb { get; set; }

        internal int NextId() => (ParentWeb?.Site?.RootWeb ?? ParentWeb)?.NextPrincipalId() ?? Items.Count + 1;

        internal User Find(string loginOrEmail) => Items.FirstOrDefault(u =>
            string.Equals(u.LoginName, loginOrEmail, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(u.Email, loginOrEmail, StringComparison.OrdinalIgnoreCase) ||
            (u.LoginName ?? "").EndsWith("|" + loginOrEmail, StringComparison.OrdinalIgnoreCase));

        public User AddUser(User user)
        {
            ThrowIfMissing();
            if (!Items.Contains(user))
                AddItem(user);
            return user;
        }

        public User GetByEmail(string emailAddress) => Bind(Items.FirstOrDefault(u => string.Equals(u.Email, emailAddress, StringComparison.OrdinalIgnoreCase)))
            ?? throw new ServerException("User cannot be found.", -2146232832);

        public User GetById(int id) => Bind(Items.FirstOrDefault(u => u.Id == id)) ?? throw new ServerException("User cannot be found.", -2146232832);

        public void Remove(User user) => Context?.Enqueue(() => RemoveItem(user));

        public void RemoveByLoginName(string loginName) => Context?.Enqueue(() => Items.RemoveAll(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)));
    }

    public class Group : Principal
    {
        public Group()
        {
            PrincipalType = PrincipalType.SharePointGroup;
        }

        public string Description { get; set; }
        public Principal Owner { get; set; }
        public string OwnerTitle => Owner?.Title;
        public UserCollection Users { get; } = new UserCollection();
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool AutoAcceptRequestToJoinLeave { get; set; }
        public bool CanCurrentUserEditMembership { get; set; } = true;
        public bool CanCurrentUserManageGroup { get; set; } = true;
        public bool CanCurrentUserViewMembership { get; set; } = true;
        public bool OnlyAllowMembersViewMembership { get; set; }
        public string RequestToJoinLeaveEmailSetting { get; set; }

        public void Update() => Context?.Enqueue(ThrowIfMissing);
    }

    public class GroupCreationInformation
    {
        public string Description { get; set; }
        public string Title { get; set; }
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal Web ParentWeb { get; set; }

        public Group Add(GroupCreationInformation parameters)
        {
            if (Items.Any(g => string.Equals(g.Title, parameters.Title, StringComparison.OrdinalIgnoreCase)))
            {
                // Refused when the query is sent, as the server refuses it.
                var refused = new ServerException($"The specified name is already in use.", -2130575293);
                if (Context == null)
                    throw refused;
                Context.Enqueue(() => throw refused);
                return new Group { Title = parameters.Title, Context = Context };
            }
            var web = ParentWeb?.Site?.RootWeb ?? ParentWeb;
            return AddItem(new Group { Id = web?.NextPrincipalId() ?? Items.Count + 1, Title = parameters.Title, LoginName = parameters.Title, Description = parameters.Description });
        }

        /// <summary>A group the site lacks is refused when a query loads or changes it (or its users), as the server refuses it.</summary>
        public Group GetByName(string name)
        {
            var group = Bind(Items.FirstOrDefault(g => string.Equals(g.Title, name, StringComparison.OrdinalIgnoreCase)));
            if (group != null)
                return group;
            group = Lacking(new Group { Title = name }, new ServerException("Group cannot be found.", -2146232832));
            group.Users.Missing = group.Missing;
            return group;
        }

        public Group GetById(int id) => Bind(Items.FirstOrDefault(g => g.Id == id)) ?? throw new ServerException("Group cannot be found.", -2146232832);

        public void Remove(Group group) => Context?.Enqueue(() => RemoveItem(group));

    }

    public class RoleDefinition : ClientObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public BasePermissions BasePermissions { get; set; } = new BasePermissions();
        public int RoleTypeKind { get; set; }
        public bool Hidden { get; set; }

        public void DeleteObject() => Context?.Enqueue(() => (Tag as RoleDefinitionCollection)?.RemoveItem(this));
    }

    public class RoleDefinitionCreationInformation
    {
        public BasePermissions BasePermissions { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        /// <summary>The permission levels every new site starts with.</summary>
        internal static RoleDefinitionCollection Defaults()
        {
            var c = new RoleDefinitionCollection();
            var id = 1073741825;
            foreach (var name in new[] { "Limited Access", "Read", "Contribute", "Design", "Full Control", "Edit" })
                c.AddItem(new RoleDefinition { Id = id++, Name = name, Tag = c });
            return c;
        }

        public RoleDefinition Add(RoleDefinitionCreationInformation parameters)
        {
            if (Items.Any(r => string.Equals(r.Name, parameters.Name, StringComparison.OrdinalIgnoreCase)))
                throw new ServerException("A role definition with that name already exists.");
            return AddItem(new RoleDefinition { Id = Items.Max(r => r.Id) + 1, Name = parameters.Name, Description = parameters.Description, BasePermissions = parameters.BasePermissions ?? new BasePermissions(), Tag = this });
        }

        public RoleDefinition GetByName(string name) => Bind(Items.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            ?? throw new ServerException("Permission level cannot be found.", -2146232832);

        public RoleDefinition GetById(int id) => Bind(Items.FirstOrDefault(r => r.Id == id)) ?? throw new ServerException("Permission level cannot be found.", -2146232832);
    }

    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        public RoleDefinitionBindingCollection() { }

        public RoleDefinitionBindingCollection(ClientRuntimeContext context)
        {
            Context = context;
        }

        public void Add(RoleDefinition roleDefinition)
        {
            if (!Items.Contains(roleDefinition))
                AddItem(roleDefinition);
        }

        public void Remove(RoleDefinition roleDefinition) => RemoveItem(roleDefinition);

        public void RemoveAll() => Items.Clear();
    }

    public class RoleAssignment : ClientObject
    {
        public Principal Member { get; internal set; }
        public int PrincipalId => Member?.Id ?? 0;
        public RoleDefinitionBindingCollection RoleDefinitionBindings { get; } = new RoleDefinitionBindingCollection();

        internal RoleAssignmentCollection Owner { get; set; }

        public void DeleteObject() => Context?.Enqueue(() =>
        {
            ThrowIfMissing();
            Owner?.RemoveItem(this);
        });

        public void Update() => Context?.Enqueue(ThrowIfMissing);
    }

    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        /// <summary>Set on the assignments an object inherits: they are read through it and changed only on its parent.</summary>
        internal bool Inherited { get; set; }

        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            if (Inherited)
            {
                // Refused when the query is sent, as the server refuses it.
                var refused = new ServerException("This operation is not allowed on an object that inherits permissions.", -2147024891, "System.UnauthorizedAccessException");
                if (Context == null)
                    throw refused;
                Context.Enqueue(() => throw refused);
                return new RoleAssignment { Member = principal, Owner = this };
            }
            var assignment = Items.FirstOrDefault(a => a.Member == principal);
            if (assignment == null)
                assignment = AddItem(new RoleAssignment { Member = principal, Owner = this });
            foreach (var role in roleBindings.Items)
                assignment.RoleDefinitionBindings.Add(role);
            return assignment;
        }

        /// <summary>A principal without an assignment here is refused when a query changes or deletes its assignment.</summary>
        public RoleAssignment GetByPrincipal(Principal principalToFind) => Bind(Items.FirstOrDefault(a => a.Member == principalToFind))
            ?? Lacking(new RoleAssignment { Member = principalToFind, Owner = this }, new ServerException("Can not find the principal with id: " + principalToFind?.Id, -2146232832));

    }

    /// <summary>An object with its own role assignments or the ones it inherits from its parent.</summary>
    public abstract class SecurableObject : ClientObject
    {
        RoleAssignmentCollection own;
        int lastPrincipalId;

        public bool HasUniqueRoleAssignments { get; set; }

        protected abstract SecurableObject ParentSecurable { get; }

        internal abstract Web OwnerWeb { get; }

        public RoleAssignmentCollection RoleAssignments
        {
            get
            {
                if (HasUniqueRoleAssignments || ParentSecurable == null)
                    return Bind(own ??= new RoleAssignmentCollection());
                var inherited = new RoleAssignmentCollection { Inherited = true, Context = Context };
                inherited.Items.AddRange(ParentSecurable.RoleAssignments.Items);
                return inherited;
            }
        }

        internal int NextPrincipalId() => ++lastPrincipalId;

        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            if (HasUniqueRoleAssignments)
                return;
            own = new RoleAssignmentCollection();
            if (copyRoleAssignments && ParentSecurable != null)
                foreach (var a in ParentSecurable.RoleAssignments.Items)
                    own.Add(a.Member, a.RoleDefinitionBindings);
            HasUniqueRoleAssignments = true;
        }

        public void ResetRoleInheritance()
        {
            own = null;
            HasUniqueRoleAssignments = false;
        }
    }
}
