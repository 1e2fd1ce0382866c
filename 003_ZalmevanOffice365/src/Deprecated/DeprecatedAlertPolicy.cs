/*
 * Holds, in public fields set once by the constructor, a deprecated alert policy's name, its
 * replacement status code and its old and new report names.
 */
namespace Zalmevan.Office365.Deprecated
{
    public class DeprecatedAlertPolicy
    {
        public string name;
        public int replacementStatus;
        public string oldReportName;
        public string newReportName;

        public DeprecatedAlertPolicy(string name, int replacementStatus, string oldReportName, string newReportName) 
        {
            this.name = name;
            this.replacementStatus = replacementStatus;
            this.oldReportName = oldReportName;
            this.newReportName = newReportName;
        }
    }
}
