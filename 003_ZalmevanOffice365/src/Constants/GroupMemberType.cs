/*
 * Kinds of group member; Unknown is first, so it is the default.
 */
using System.Text.Json.Serialization;

namespace Zalmevan.Office365.Constants
{
    public enum GroupMemberType
    {
        Unknown,
        User,
        Contact,
        Group,
        Device,
        ServicePrincipal
    }
}
