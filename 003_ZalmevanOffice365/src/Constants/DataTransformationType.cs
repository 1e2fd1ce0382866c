/*
 * Maps a transformation name to one of seven shared static instances, each pairing an id from 1 to
 * 7 with its name, and falls back to Default for any name it does not match. The Obsolete
 * attribute has its error flag set, so any reference to this type from other code is a compile
 * error rather than a warning.
 */
using System;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

namespace Zalmevan.Office365.Constants
{
    [Obsolete("This is moved to Zalmevan ProductCore Essentials class", true)]
    public class DataTransformationType
    {
        public int id;
        public string name;

        public static DataTransformationType Parse(string name)
        {
            // Comparison ignores case, so "datetime" and "DATETIME" both return DateTime; inside
            // this class Guid and DateTime refer to the static fields, not to the System types.
            if (string.Compare(name, Default.name, true) == 0) return Default;
            else if (string.Compare(name, MultiValueString.name, true) == 0) return MultiValueString;
            else if (string.Compare(name, Guid.name, true) == 0) return Guid;
            else if (string.Compare(name, DirectoryLinkType.name, true) == 0) return DirectoryLinkType;
            else if (string.Compare(name, DirectoryObjectType.name, true) == 0) return DirectoryObjectType;
            else if (string.Compare(name, DateTime.name, true) == 0) return DateTime;
            else if (string.Compare(name, UTCDateTime.name, true) == 0) return UTCDateTime;

            // A null, empty or unmatched name ends here and yields Default rather than an
            // exception.
            return Default;
        }

        /// <summary>
        /// Each field is one shared instance, so comparing a Parse result with these fields by
        /// reference works.
        /// </summary>
        public static DataTransformationType Default = new DataTransformationType(1, "default");

        public static DataTransformationType MultiValueString = new DataTransformationType(2, "MultiValueString");

        public static DataTransformationType DirectoryLinkType = new DataTransformationType(3, "DirectoryLinkType");

        public static DataTransformationType DirectoryObjectType = new DataTransformationType(4, "DirectoryObjectType");

        public static DataTransformationType Guid = new DataTransformationType(5, "Guid");

        public static DataTransformationType DateTime = new DataTransformationType(6, "DateTime");

        public static DataTransformationType UTCDateTime = new DataTransformationType(7, "UTCDateTime");

        public DataTransformationType(int id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }
}
