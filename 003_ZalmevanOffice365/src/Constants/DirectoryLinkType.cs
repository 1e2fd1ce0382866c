/*
 * Describes the kinds of link between directory objects as shared static instances, each holding
 * an id, a link name and the property names used to follow the link from either end. The two Parse
 * overloads map a link name or an id back to one of these instances and return Unknown when
 * nothing matches.
 */
namespace Zalmevan.Office365.Constants
{
    public class DirectoryLinkType
    {
        public static DirectoryLinkType Unknown = new DirectoryLinkType(0, "Unknown", "Unknown", "Unknown");
        /// <summary>
        /// Constructor order is forward property, then back property, so for Manager "manager" is
        /// forwardLinkProperty and "directReports" is backLinkProperty.
        /// </summary>
        public static DirectoryLinkType Member = new DirectoryLinkType(1, "Member", "members", "memberOf");
        public static DirectoryLinkType Manager = new DirectoryLinkType(2, "Manager", "manager", "directReports");
        public static DirectoryLinkType Owner = new DirectoryLinkType(3, "Owner", "ownersCount", "ownerOf");
        public static DirectoryLinkType Sponsor = new DirectoryLinkType(4, "Sponsor", "sponsors", "Sponsor");
        public static DirectoryLinkType RegisteredUser = new DirectoryLinkType(5, "RegisteredUser", "registeredUsers", "registeredDeviceOf");

        /// <summary>
        /// These member names are lowercase, while Parse compares against linkName ("Member",
        /// "Manager"), so an enum name passed as a string does not match.
        /// </summary>
        public enum AssociationType
        {
            Unknown, member, manager, owner, sponsor, registeredUsers
        }

        public string linkName;
        public string backLinkProperty;
        public string forwardLinkProperty;

        public int id;

        public DirectoryLinkType(int id, string linkName, string forwardLinkProperty, string backLinkPropery)
        {
            this.linkName = linkName;
            // The fourth constructor argument goes to backLinkProperty and the third to
            // forwardLinkProperty; swapping them swaps the direction for every link.
            this.backLinkProperty = backLinkPropery;
            this.forwardLinkProperty = forwardLinkProperty;
            this.id = id;
        }

        public static DirectoryLinkType Parse(string associationType)
        {
            // Matching uses string ==, which is ordinal and case-sensitive: "Member" matches, but
            // "member", null and "Unknown" all fall through to Unknown.
            if (associationType == Member.linkName) return DirectoryLinkType.Member;
            else if (associationType == Manager.linkName) return DirectoryLinkType.Manager;
            else if (associationType == Owner.linkName) return DirectoryLinkType.Owner;
            else if (associationType == Sponsor.linkName) return DirectoryLinkType.Sponsor;
            else if (associationType == RegisteredUser.linkName) return DirectoryLinkType.RegisteredUser;

            return DirectoryLinkType.Unknown;
        }

        public static DirectoryLinkType Parse(int associationId)
        {
            // Id 0 and any id outside 1 to 5 end with Unknown.
            if (associationId == Member.id) return DirectoryLinkType.Member;
            else if (associationId == Manager.id) return DirectoryLinkType.Manager;
            else if (associationId == Owner.id) return DirectoryLinkType.Owner;
            else if (associationId == Sponsor.id) return DirectoryLinkType.Sponsor;
            else if (associationId == RegisteredUser.id) return DirectoryLinkType.RegisteredUser;

            return DirectoryLinkType.Unknown;
        }

    }
}
