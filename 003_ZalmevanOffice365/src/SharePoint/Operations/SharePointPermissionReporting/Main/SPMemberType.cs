using System;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// https://learn.microsoft.com/en-us/graph/api/resources/sharepoint-identity-set?view=graph-rest-1.0
/// 
/// identity, user, siteUser, siteGroup, group;
/// However, for casting, we use only user, siteUser, siteGroup, group. 
///     In descendent casting order. ie. siteGroup -> siteUser -> user ->....
///     
/// spGroup=2,
/// group
/// 
///   siteUser provides properties with site role mappings. 
///   while siteGroup is group with role mapping also
///   
///     whereas User and Group has no stable for this.
///     to which we can convert the siteUser and siteGroup because site roles are compalsorry not stable
///     while converting to Group, we cannot map which is the spGroup, group
///  
/// User - user + siteuser		- we can cast from siteUser to user
/// Group - group2+group			- we can cast from siteGroup to group
/// SpGroup - siteroles			- we can represent this from siteGroup
/// 
/// Display - site role
///           group
///           
///           
///  decreasing order while casting
///  to cast into the previous one
/// siteGroup -> siteUser -> Group -> user
/// </summary>
[Flags]
public enum SPMemberType
{
    /// <summary>
    /// Each type is one bit, so a member can carry several.
    /// </summary>
    None,
    User,
    SharepointGroup = 2,
    Group = 4,
    SecurityGroup = 8
}
