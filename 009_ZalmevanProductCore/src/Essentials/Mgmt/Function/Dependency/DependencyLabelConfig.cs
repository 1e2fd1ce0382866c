/*
 * Holds the verification settings for a dependency label: the name of the verify function and how
 * many minutes to wait before verifying.
 */
using Zalmevan.Common.Utils;
using Newtonsoft.Json.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency
{
    public class DependencyLabelConfig
    {
        public string labelName { get; set; }
        public string verifyFunction { get; set; }
        public int timeToVerify { get; set; }
        /// <summary>
        /// Indicates dependency will be auto verified.
        /// True only if timeToVerify is zero
        /// </summary>
        public bool autoVerify { get; set; }

        /// <summary>
        /// autoVerify is left false here unless it is set directly, since only the other
        /// constructor derives it from timeToVerify.
        /// </summary>
        public DependencyLabelConfig()
        {

        }
        public DependencyLabelConfig(string labelName, string verifyFunction, int timeToVerify)
        {
            this.labelName = labelName;
            this.verifyFunction = verifyFunction;
            this.timeToVerify = timeToVerify;
            autoVerify = timeToVerify == 0;
        }
    }
}
