/*
 * Records one report attribute's column configuration for a profile, module and config type, such
 * as its priority, sort, width, transformer, custom name and settings. One constructor copies from
 * a ReportsAttributes, and another takes every stored value. A blank clientTransformer is
 * normalized to null on both set and get. Equals compares all twelve stored values, while
 * GetHashCode uses only the five identifying ones.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class ProfiledReportAttributes: ITenant, IApp
    {
        /// <summary>
        /// Backing field for clientTransformer, which never ends up holding an empty or
        /// whitespace-only string.
        /// </summary>
        private string _clientTransformer;

        public virtual long profileId { get; set; }

        public virtual int moduleId { get; set; }

        public virtual int configType { get; set; }

        public virtual int configTypeId { get; set; }

        public virtual long attributeId { get; set; }

        public virtual int priority { get; set; }

        public virtual int sortBy { get; set; }

        public virtual int width { get; set; }

        public virtual int sortByPriority { get; set; }

        /// <summary>
        /// Normalizing through the setter makes "", "   " and null all read as null, so records
        /// that differ only in that way compare equal.
        /// </summary>
        public virtual string clientTransformer
        {
            get
            {
                return string.IsNullOrWhiteSpace(_clientTransformer) ? null : _clientTransformer;
            }
            set
            {
                _clientTransformer = string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        public virtual string customAttributeName { get; set; }
        public virtual string columnSettings { get; set; }

        /// <summary>
        /// Leaves every value at its default: numbers are 0 and strings are null.
        /// </summary>
        public ProfiledReportAttributes()
        {

        }

        /// <summary>
        /// Copies from a ReportsAttributes; width and columnSettings are not copied and so stay 0
        /// and null. The int profileId is widened to long, and configType is stored as its enum's
        /// int value.
        /// </summary>
        public ProfiledReportAttributes(int profileId, int moduleId, ProfiledAttributesConfigTypes configType, ReportsAttributes reportAttributes)
        {
            this.profileId = profileId;
            this.moduleId = moduleId;
            this.configType = (int)configType;
            this.configTypeId = reportAttributes.configTypeId;
            this.attributeId = reportAttributes.attributeId;
            this.priority = reportAttributes.priority;
            this.sortBy = reportAttributes.sortby;
            this.sortByPriority = reportAttributes.sortByPriority;
            this.clientTransformer = reportAttributes.clientTransformer;
            this.customAttributeName = reportAttributes.customAttributeName;
        }

        /// <summary>
        /// Sets every value, passing clientTransformer through the normalizing setter.
        /// </summary>
        public ProfiledReportAttributes(long profileId, int moduleId, int configType, int configTypeId, long attributeId, int priority, int sortBy, int width, int sortByPriority, string clientTransformer, string customAttributeName, string columnSettings)
        {
            this.profileId = profileId;
            this.moduleId = moduleId;
            this.configType = configType;
            this.configTypeId = configTypeId;
            this.attributeId = attributeId;
            this.priority = priority;
            this.sortBy = sortBy;
            this.width = width;
            this.sortByPriority = sortByPriority;
            this.clientTransformer = clientTransformer;
            this.customAttributeName = customAttributeName;
            this.columnSettings = columnSettings;
        }

        /// <summary>
        /// All twelve stored values must match, with strings compared by value, so two records that
        /// differ only in width are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            ProfiledReportAttributes profiledReport = (ProfiledReportAttributes)obj;
            if (profiledReport.profileId == this.profileId && profiledReport.moduleId == this.moduleId && profiledReport.configType == this.configType
            && profiledReport.configTypeId == this.configTypeId && profiledReport.attributeId == this.attributeId && profiledReport.priority == this.priority
            && profiledReport.sortBy == this.sortBy && profiledReport.width == this.width && profiledReport.sortByPriority == this.sortByPriority
            && profiledReport.clientTransformer == this.clientTransformer && profiledReport.customAttributeName == this.customAttributeName && profiledReport.columnSettings == this.columnSettings)
                return true;
            return false;

        }
        /// <summary>
        /// Joins profileId, moduleId, configType, configTypeId and attributeId with "|", for
        /// example "7|2|1|10|55". Records that are equal under Equals therefore always share a
        /// hash, while records that differ only in priority or width also share a hash but stay
        /// unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.profileId.ToString() + "|" + this.moduleId.ToString() + "|" + this.configType.ToString() + "|"
                + this.configTypeId.ToString() + "|" + this.attributeId).GetHashCode();
        }
    }
}
