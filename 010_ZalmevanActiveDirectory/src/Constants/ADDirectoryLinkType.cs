/*
 * Describes the kinds of directory link between objects: Unknown, Member and Manager. Each has a
 * numeric id, a name and the forward and back link property names. Parse turns a link name or id
 * back into one of these shared instances.
 */
using System;

namespace Zalmevan.ActiveDirectory.Constants
{
    public class ADDirectoryLinkType
    {
        public String linkName;
        public String backLinkProperty;
        public String forwardLinkProperty;
        public int id;

        public static ADDirectoryLinkType Unknown = new ADDirectoryLinkType(0, "Unknown", "Unknown", "Unknown");
        public static ADDirectoryLinkType Member = new ADDirectoryLinkType(1, "Member", "members", "memberOf");
        public static ADDirectoryLinkType Manager = new ADDirectoryLinkType(2, "Manager", "manager", "directReports");


        /// <summary>
        /// The forward property comes before the back property. For example, Member's forward
        /// property is "members" and its back property is "memberOf".
        /// </summary>
        public ADDirectoryLinkType(int id, String linkName, String forwardLinkProperty, String backLinkPropery)
        {
            this.linkName = linkName;
            this.backLinkProperty = backLinkPropery;
            this.forwardLinkProperty = forwardLinkProperty;
            this.id = id;
        }

        /// <summary>
        /// Compares with ==, so the match is exact and case-sensitive. Any other text, including
        /// null, gives Unknown.
        /// </summary>
        public static ADDirectoryLinkType Parse(string associationType)
        {
            if (associationType == Member.linkName)
                return Member;
            else if (associationType == Manager.linkName)
                return Manager;
            else
                return Unknown;
        }

        /// <summary>
        /// Any id other than 1 or 2, including 0, gives Unknown.
        /// </summary>
        public static ADDirectoryLinkType Parse(int associationId)
        {
            if (associationId == Member.id)
                return Member;
            else if (associationId == Manager.id)
                return Manager;
            else
                return Unknown;
        }

    } //class
}
